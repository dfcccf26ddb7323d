/*
 * Turns decoded NV12 or BGRA frames into images shown by a WPF D3DImage. A Direct3D 11 device does
 * all uploads and drawing, and a Direct3D 9Ex device only creates the shareable textures that
 * D3DImage accepts. TryInitialize builds both devices, the shaders, the sampler and a GPU event
 * query. Textures are created lazily by EnsureSurfaces on the first frame and rebuilt whenever the
 * frame size changes. Each RenderNv12 or RenderBgra call draws into the buffer not bound to the
 * D3DImage, waits for the GPU, then PresentBackBuffer binds that buffer and flips _bound, so the
 * two shared surfaces alternate. ReadBackBgra and the front-buffer restore handler both work on
 * the currently bound buffer.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Vortice.Direct3D;
using Vortice.Direct3D9;
using Vortice.Direct3D11;
using Vortice.DXGI;
using D3D9 = Vortice.Direct3D9.D3D9;
using Format = Vortice.DXGI.Format;
using MapFlags = Vortice.Direct3D11.MapFlags;
using PresentFlags = Vortice.Direct3D9.PresentFlags;
using PresentParameters = Vortice.Direct3D9.PresentParameters;
using SwapEffect = Vortice.Direct3D9.SwapEffect;
using Usage = Vortice.Direct3D9.Usage;

namespace MelriVan.Services;

/// <summary>
/// GPU 视频渲染：
/// NV12 帧 → D3D11 Y/UV 纹理（含 stride padding 处理）→ NV12→BGRA 着色器转换 → 双缓冲渲染目标 → D3DImage 呈现。
/// 渲染路径零像素回读，仅少量 CPU 拷贝用于纹理上传。
/// TryInitialize 不建窗口——D3DImage 直接包装 D3D9 共享表面，呈现在任意 WPF 控件内。
/// </summary>
public class D3DVideoRenderer : IDisposable
{
    // ---------------------------------------------------------------
    // 着色器源码：全屏三角形顶点着色器 + NV12→BGRA 像素着色器
    // ---------------------------------------------------------------
    private const string ShaderSource = """

struct VSOut {
    float4 Pos : SV_POSITION;
    float2 Uv  : TEXCOORD0;
};
SamplerState LinearClamp : register(s0);
VSOut VSMain(uint id : SV_VertexID) {
    VSOut o;
    o.Uv  = float2((id << 1) & 2, id & 2);
    o.Pos = float4(o.Uv * float2(2, -2) + float2(-1, 1), 0, 1);
    return o;
}
// --- NV12->BGRA, BT.601 limited range -> full range ---
Texture2D<float>  YTex  : register(t0);
Texture2D<float2> UVTex : register(t1);
float4 PSMain(VSOut i) : SV_TARGET {
    float y  = (YTex.Sample(LinearClamp, i.Uv) - 0.062745) * 1.164383; // (Y-16)/255 * 255/219
    float2 uv = UVTex.Sample(LinearClamp, i.Uv) - 0.5;
    float r = saturate(y + 1.596027 * uv.y);
    float g = saturate(y - 0.391762 * uv.x - 0.812968 * uv.y);
    float b = saturate(y + 2.017232 * uv.x);
    return float4(r, g, b, 1.0);
}
""";

    /// <summary>
    /// IsInitialized is based on this field; Dispose releases it after the context.
    /// </summary>
    private ID3D11Device? _d3d11Device;
    /// <summary>
    /// Every upload, copy, draw, flush, map and query goes through this immediate context. It is
    /// null before initialization and after Dispose, and the public methods then return early.
    /// </summary>
    private ID3D11DeviceContext? _ctx;

    /// <summary>
    /// Created per device from the shared bytecode below, because shader objects belong to the
    /// device that made them.
    /// </summary>
    private ID3D11VertexShader? _vs;
    private ID3D11PixelShader? _ps;
    // 编译后的 DXBC 字节码缓存：渲染器可能被释放后重建，编译只需进行一次。
    // 锁保护两个 static 字段的一致性——两个渲染器实例可能并发初始化
    private static readonly object s_shaderLock = new();
    /// <summary>
    /// Both fields are assigned together under s_shaderLock, so s_psBytes is non-null whenever
    /// s_vsBytes is.
    /// </summary>
    private static byte[]? s_vsBytes;
    private static byte[]? s_psBytes;
    /// <summary>
    /// Linear filtering with clamp addressing, so samples at the texture edges do not wrap to the
    /// opposite side.
    /// </summary>
    private ID3D11SamplerState? _sampler;

    // NV12 纹理（Y/UV 各一张 GPU 纹理 + CPU staging；staging Map Write 供上传用）
    private ID3D11Texture2D? _yTex, _yStaging;
    /// <summary>
    /// The UV textures are half width and half height with two 8-bit channels per texel, matching
    /// NV12's interleaved chroma. For example, a 1920x1080 frame gives 960x540.
    /// </summary>
    private ID3D11Texture2D? _uvTex, _uvStaging;
    /// <summary>
    /// Bound to pixel shader slots t0 and t1 in this order, matching YTex and UVTex in the shader.
    /// </summary>
    private ID3D11ShaderResourceView? _srvY, _srvUV;
    private ID3D11Texture2D? _bgraStaging; // RenderBgra 上传与 ReadBackBgra 回读共用的 staging 纹理（Read|Write）

    // 双缓冲：两组 D3D9 共享表面+D3D11 渲染目标；SetBackBuffer/AddDirtyRect 之前 WPF 仍读旧缓冲，消除撕裂
    private const int SurfaceCount = 2;
    private ID3D11Texture2D[]? _renderTargets; // 每个 _surfW×_surfH，每帧先清零再绘制
    /// <summary>
    /// _rtvs[i] views _renderTargets[i], which is the D3D11 opening of _d3d9Tex[i], so one index
    /// names one shared surface in both APIs.
    /// </summary>
    private ID3D11RenderTargetView[]? _rtvs;
    /// <summary>
    /// Starts at 0, so the first frame draws into buffer 1. PresentBackBuffer flips it after each
    /// presented frame.
    /// </summary>
    private int _bound; // 当前绑给 WPF 的缓冲下标（读）；绘制目标 = 1 - _bound

    // D3D9 Ex 设备 + 每缓冲的共享表面
    private IDirect3D9Ex? _d3d9ex;
    /// <summary>
    /// In this class the device only creates the shared textures; nothing is drawn or presented
    /// through D3D9.
    /// </summary>
    private IDirect3DDevice9Ex? _d3d9Dev;
    private IDirect3DTexture9[]? _d3d9Tex; // _surfW×_surfH ARGB8，共享，对应 DXGI_FORMAT_B8G8R8A8_UNORM (=87)
    private D3DImage? _image;

    // 等待 GPU 完工的事件查询：End+Flush 后轮询 GetData，先自旋再 Yield 让出执行
    private ID3D11Query? _frameQuery;

    /// <summary>
    /// The visible frame size last passed to EnsureSurfaces. Together with _texReady it decides
    /// whether a new frame needs new resources.
    /// </summary>
    private int _w, _h;
    // 表面尺寸向上取整 16（H.264/H.265 宏块对齐）
    private int _surfW, _surfH;
    private byte[]? _zeroScratch; // 填零用，表面尺寸变化时按需重新获取

    // 跨实例共享的填零缓冲池（只增不减，长度取 2 的幂），锁保护并发获取
    private static readonly object s_zeroLock = new();
    private static byte[]? s_zeroPool;
    /// <summary>
    /// Rounds the requested size up to a power of two and replaces the pool only when it is too
    /// small. For example, 1920x1088x4 = 8,355,840 bytes becomes 8,388,608. Callers only copy from
    /// the array, so it stays zero and one array serves every instance.
    /// </summary>
    private byte[] RentZeroBuffer(int size)
    {
        lock (s_zeroLock)
        {
            if (s_zeroPool == null || s_zeroPool.Length < size)
            {
                int length = 1;
                while (length < size) length <<= 1;
                s_zeroPool = new byte[length];
            }
        }
        return s_zeroPool!;
    }

    /// <summary>
    /// Set only at the end of a successful EnsureSurfaces and cleared by ReleaseSurfaces.
    /// ReadBackBgra, the rebind and the early return in EnsureSurfaces all check it.
    /// </summary>
    private bool _texReady; // staging/SRV/renderTarget/共享表面是否已按当前 _w×_h 创建
    private bool _disposed;
    /// <summary>
    /// Raised when a lost front buffer becomes available again, after the current surface has been
    /// rebound.
    /// </summary>
    public event Action? FrontBufferRestored;

    public D3DImage? Image => _image;

    public bool IsInitialized => _d3d11Device != null;

    /// <summary>
    /// Counts render calls that threw since the last successful frame; any successful RenderNv12 or
    /// RenderBgra resets it to 0.
    /// </summary>
    public int ConsecutiveErrors { get; private set; }

    [DllImport("user32.dll")]
    private static extern IntPtr GetDesktopWindow();

    /// <summary>
    /// On any failure this logs, calls Dispose and returns false. Dispose leaves the instance
    /// marked disposed, so later render calls return at once and retrying needs a new instance.
    /// </summary>
    public bool TryInitialize()
    {
        try
        {
            // Uses a hardware driver only, with no software fallback, so a creation failure goes
            // straight to the catch below.
            _d3d11Device = D3D11.D3D11CreateDevice(DriverType.Hardware, DeviceCreationFlags.BgraSupport, Array.Empty<FeatureLevel>());
            _ctx = _d3d11Device.ImmediateContext;
            FileLogger.Log(FileLogger.Category.Device, "ions1: bzm shader.immidateContext-created");
            CompileShaders();
            FileLogger.Log(FileLogger.Category.Device, "[bzm][obnevel] shader-compiled");

            _sampler = _d3d11Device.CreateSamplerState(new SamplerDescription
            {
                Filter = Filter.MinMagMipLinear,
                AddressU = TextureAddressMode.Clamp,
                AddressV = TextureAddressMode.Clamp,
                AddressW = TextureAddressMode.Clamp
            });
            FileLogger.Log(FileLogger.Category.Device, "D3D: sampler-created");

            // An event query that WaitForGpu uses to block until all submitted commands have
            // finished.
            _frameQuery = _d3d11Device.CreateQuery(new QueryDescription { QueryType = Vortice.Direct3D11.QueryType.Event });

            // 创建 D3D9 Ex 设备
            _d3d9ex = D3D9.Direct3DCreate9Ex();
            if (_d3d9ex == null)
            {
                FileLogger.Log(FileLogger.Category.Device, "D3D9Ex: Direct3DCreate9Ex failed");
                throw new InvalidOperationException("Failed to create D3D9Ex");
            }
            FileLogger.Log(FileLogger.Category.Device, "D3D9Ex: created");
            // 优先取主窗口的 HWND，取不到则退回桌面窗口
            IntPtr hwnd = IntPtr.Zero;
            // Reading MainWindow from a thread other than the UI thread throws. The empty catch
            // turns that into the desktop-window fallback below.
            try
            {
                if (System.Windows.Application.Current?.MainWindow is { } mainWnd)
                {
                    // The handle is zero while the window has no HWND yet, which also leads to the
                    // fallback.
                    hwnd = new WindowInteropHelper(mainWnd).Handle;
                }
            }
            catch { }
            if (hwnd == IntPtr.Zero)
            {
                hwnd = GetDesktopWindow();
                FileLogger.Log(FileLogger.Category.Device, $"D3D9: using desktop HWND (no window handle yet), e.g, IPC/divert, when the window is created — maybe Lossless wakes up");
            }

            // Minimal windowed parameters with zero back buffers and an unknown format, since this
            // device never presents anything itself.
            var pp = new PresentParameters
            {
                Windowed = true,
                SwapEffect = SwapEffect.Discard,
                DeviceWindowHandle = hwnd,
                BackBufferFormat = Vortice.Direct3D9.Format.Unknown,
                BackBufferCount = 0,
                MultiSampleType = MultisampleType.None,
                MultiSampleQuality = 0,
                PresentFlags = PresentFlags.None,
                EnableAutoDepthStencil = false,
                AutoDepthStencilFormat = Vortice.Direct3D9.Format.Unknown,
                PresentationInterval = PresentInterval.Default,
                FullScreenRefreshRateInHz = 0
            };
            // Multithreaded asks D3D9 to make the device safe to call from more than one thread.
            _d3d9Dev = _d3d9ex.CreateDeviceEx(
                0,              // adapter
                DeviceType.Hardware,
                hwnd,           // hwnd
                CreateFlags.HardwareVertexProcessing | CreateFlags.Multithreaded,
                new[] { pp });

            FileLogger.Log(FileLogger.Category.Device, $"D3D9Ex: device created (HWND={hwnd}, tex lazy)");

            // 96 DPI on both axes, so one surface pixel maps to one device-independent unit at
            // 100% scaling.
            _image = new D3DImage(96, 96);
            // Lets a lost and then restored front buffer trigger a rebind. Dispose removes this
            // handler.
            _image.IsFrontBufferAvailableChanged += OnFrontBufferAvailableChanged;

            // 表面不在此创建，留到 RenderNv12/RenderBgra 入口按真实分辨率创建
            FileLogger.Log(FileLogger.Category.Device, $"[bzm][obnevel] D3DRenderer fully initialized HWND=82=共享资源待确线程4");

            return true;
        }
        catch (Exception ex)
        {
            FileLogger.Log(FileLogger.Category.Device, $"D3D init failed: {ex.Message}");
            // Releases whatever was created before the failure and marks the instance disposed.
            Dispose();
            return false;
        }
    }

    // ---------------------------------------------------------------
    // 着色器编译：首次编译后缓存 DXBC 字节码，再在本设备上创建着色器
    // ---------------------------------------------------------------
    private void CompileShaders()
    {
        // Compiles once per process. The lock stops two instances initializing at the same time
        // from compiling twice or seeing only one of the two arrays. The bytecode is copied into
        // locals under the lock, and the device shaders are created outside it.
        byte[] vsBytes, psBytes;
        lock (s_shaderLock)
        {
            if (s_vsBytes == null)
            {
                s_vsBytes = Vortice.D3DCompiler.Compiler.Compile(ShaderSource, "VSMain", null, "vs_5_0").ToArray();
                s_psBytes = Vortice.D3DCompiler.Compiler.Compile(ShaderSource, "PSMain", null, "ps_5_0").ToArray();
            }
            vsBytes = s_vsBytes;
            psBytes = s_psBytes!;
        }

        _vs = _d3d11Device!.CreateVertexShader(vsBytes);
        _ps = _d3d11Device.CreatePixelShader(psBytes);
    }

    // ---------------------------------------------------------------
    // 纹理/共享表面/双缓冲渲染目标管理
    // ---------------------------------------------------------------
    private static int AlignTo16(int value) { return (value + 15) & ~15; }
    /// <summary>
    /// Returns at once when resources already exist for w×h. Otherwise it builds a complete new
    /// set, installs it, clears both render targets, and releases the previous set. If creation
    /// fails it rethrows with the previous set still in place, and the render method's catch counts
    /// that as an error.
    /// </summary>
    private void EnsureSurfaces(int w, int h)
    {
        if (_texReady && _w == w && _h == h)
        {
            return;
        }

        // Example: 1920x1080 gives a 1920x1088 surface, and 1281x721 gives 1296x736.
        int surfW = AlignTo16(w);
        int surfH = AlignTo16(h);
        uint uw = (uint)w, uh = (uint)h;
        uint su = (uint)surfW, sv = (uint)surfH;
        // Chroma sizes round down for odd dimensions, so 1281x721 gives 640x360.
        uint cw = uw / 2, ch = uh / 2;

        // 新资源先建在局部变量里；创建中途失败时 catch 内全部释放，成功后再替换实例字段
        ID3D11Texture2D? newYTex = null, newYStaging = null;
        ID3D11Texture2D? newUVTex = null, newUVStaging = null;
        ID3D11ShaderResourceView? newSrvY = null;
        ID3D11ShaderResourceView? newSrvUV = null;
        ID3D11Texture2D? newBgraStaging = null;
        var newRenderTargets = new ID3D11Texture2D[SurfaceCount];
        var newRtvs = new ID3D11RenderTargetView[SurfaceCount];
        var newD3d9Tex = new IDirect3DTexture9[SurfaceCount];

        try
        {
            // The Y and UV textures use the visible size, not the aligned size. The shader samples
            // them across a w×h viewport.
            newYTex = _d3d11Device!.CreateTexture2D(new Texture2DDescription
            {
                Width = uw, Height = uh, MipLevels = 1, ArraySize = 1,
                Format = Format.R8_UNorm, SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default, BindFlags = BindFlags.ShaderResource
            });
            // Default-usage textures cannot be mapped by the CPU. The CPU writes into this staging
            // copy, and CopyResource then moves the data to the shader texture.
            newYStaging = _d3d11Device.CreateTexture2D(new Texture2DDescription
            {
                Width = uw, Height = uh, MipLevels = 1, ArraySize = 1,
                Format = Format.R8_UNorm, SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging, BindFlags = BindFlags.None,
                CPUAccessFlags = CpuAccessFlags.Write
            });
            newSrvY = _d3d11Device.CreateShaderResourceView(newYTex, new ShaderResourceViewDescription
            {
                Format = Format.R8_UNorm, ViewDimension = Vortice.Direct3D.ShaderResourceViewDimension.Texture2D,
                Texture2D = new Texture2DShaderResourceView { MostDetailedMip = 0, MipLevels = 1 }
            });

            newUVTex = _d3d11Device.CreateTexture2D(new Texture2DDescription
            {
                Width = cw, Height = ch, MipLevels = 1, ArraySize = 1,
                Format = Format.R8G8_UNorm, SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default, BindFlags = BindFlags.ShaderResource
            });
            newUVStaging = _d3d11Device.CreateTexture2D(new Texture2DDescription
            {
                Width = cw, Height = ch, MipLevels = 1, ArraySize = 1,
                Format = Format.R8G8_UNorm, SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging, BindFlags = BindFlags.None,
                CPUAccessFlags = CpuAccessFlags.Write
            });
            newSrvUV = _d3d11Device.CreateShaderResourceView(newUVTex, new ShaderResourceViewDescription
            {
                Format = Format.R8G8_UNorm, ViewDimension = Vortice.Direct3D.ShaderResourceViewDimension.Texture2D,
                Texture2D = new Texture2DShaderResourceView { MostDetailedMip = 0, MipLevels = 1 }
            });

            newBgraStaging = _d3d11Device.CreateTexture2D(new Texture2DDescription
            {
                // 尺寸与渲染目标一致（surfW×surfH），供与渲染目标之间 CopyResource
                Width = su, Height = sv, MipLevels = 1, ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging, BindFlags = BindFlags.None,
                CPUAccessFlags = CpuAccessFlags.Write | CpuAccessFlags.Read
            });

            for (int i = 0; i < SurfaceCount; i++)
            {
                // Passing a handle variable that starts at zero asks D3D9Ex to make the texture
                // shareable and return its handle in ptr. OpenSharedTexture then opens that handle
                // on the D3D11 device. A8R8G8B8 has the same byte layout as B8G8R8A8_UNorm.
                nint ptr = IntPtr.Zero;
                newD3d9Tex[i] = _d3d9Dev!.CreateTexture(
                    (uint)surfW, (uint)surfH, 1, Usage.RenderTarget,
                    Vortice.Direct3D9.Format.A8R8G8B8, Pool.Default, ref ptr);
                newRenderTargets[i] = OpenSharedTexture(ptr);
                newRtvs[i] = _d3d11Device.CreateRenderTargetView(newRenderTargets[i]);
            }
        }
        catch
        {
            // ReleaseResources accepts nulls and null array entries left by the failed step.
            // Rethrowing leaves the fields and _texReady unchanged.
            ReleaseResources(newYTex, newYStaging, newSrvY, newUVTex, newUVStaging, newSrvUV, newBgraStaging, newD3d9Tex, newRenderTargets, newRtvs);
            throw;
        }

        // 先交换为新资源，再释放旧资源
        var oldYTex = _yTex;
        var oldYStaging = _yStaging;
        var oldSrvY = _srvY;
        var oldUVTex = _uvTex;
        var oldUVStaging = _uvStaging;
        var oldSrvUV = _srvUV;
        var oldBgraStaging = _bgraStaging;
        var oldD3d9Tex = _d3d9Tex;
        var oldRenderTargets = _renderTargets;
        var oldRtvs = _rtvs;

        // The new set is installed before the old one is released, so the fields always point at
        // live resources.
        _yTex = newYTex; _yStaging = newYStaging; _srvY = newSrvY;
        _uvTex = newUVTex; _uvStaging = newUVStaging; _srvUV = newSrvUV;
        _bgraStaging = newBgraStaging; _d3d9Tex = newD3d9Tex;
        _renderTargets = newRenderTargets; _rtvs = newRtvs;
        _w = w; _h = h;
        _surfW = surfW; _surfH = surfH;
        // 填零缓冲随表面尺寸更新
        _zeroScratch = RentZeroBuffer(surfW * surfH * 4);

        // 两个渲染目标先清为黑色
        try
        {
            for (int i = 0; i < SurfaceCount; i++)
            {
                // Both buffers start black, including the aligned area outside the viewport and
                // the buffer WPF may show before the first draw.
                _ctx!.ClearRenderTargetView(_rtvs[i], new Vortice.Mathematics.Color4(0f, 0f, 0f, 1f));
            }
            _ctx!.Flush();
            // The clears must complete before either buffer can be bound to the D3DImage.
            WaitForGpu();
            _texReady = true;
        }
        finally
        {
            // The old set is released in finally, so it is freed even when the clear or the wait
            // throws.
            ReleaseResources(oldYTex, oldYStaging, oldSrvY, oldUVTex, oldUVStaging, oldSrvUV, oldBgraStaging,
                     oldD3d9Tex, oldRenderTargets, oldRtvs);
        }
        FileLogger.Log(FileLogger.Category.Device, $"D3D: surfaces created (16-aligned {surfW}x{surfH}, visible {w}x{h})");
    }

    // 释放一套纹理/共享资源；入参可空（失败清理与释放旧资源共用）
    private static void ReleaseResources(
        ID3D11Texture2D? yTex, ID3D11Texture2D? yStaging, ID3D11ShaderResourceView? srvY,
        ID3D11Texture2D? uvTex, ID3D11Texture2D? uvStaging, ID3D11ShaderResourceView? srvUV,
        ID3D11Texture2D? bgraStaging, IDirect3DTexture9[]? d3d9Tex,
        ID3D11Texture2D[]? renderTargets, ID3D11RenderTargetView[]? rtvs)
    {
        // Views are released before the textures they reference, and the D3D11 openings of shared
        // textures are released before the D3D9 textures that own them.
        srvY?.Dispose();
        srvUV?.Dispose();
        yTex?.Dispose(); yStaging?.Dispose();
        uvTex?.Dispose(); uvStaging?.Dispose();
        bgraStaging?.Dispose();
        if (rtvs != null) foreach (var rtv in rtvs) rtv?.Dispose();
        if (renderTargets != null) foreach (var rt in renderTargets) rt?.Dispose();
        if (d3d9Tex != null) foreach (var tex in d3d9Tex) tex?.Dispose();
    }

    // 释放当前全部表面资源
    private void ReleaseSurfaces()
    {
        // Each field is nulled as it is released, and _texReady is cleared, so the next
        // EnsureSurfaces rebuilds everything.
        _srvY?.Dispose(); _srvY = null;
        _srvUV?.Dispose(); _srvUV = null;
        _yTex?.Dispose(); _yTex = null;
        _yStaging?.Dispose(); _yStaging = null;
        _uvTex?.Dispose(); _uvTex = null;
        _uvStaging?.Dispose(); _uvStaging = null;
        _bgraStaging?.Dispose(); _bgraStaging = null;
        if (_rtvs != null) { foreach (var r in _rtvs) r?.Dispose(); _rtvs = null; }
        if (_renderTargets != null) { foreach (var r in _renderTargets) r?.Dispose(); _renderTargets = null; }
        if (_d3d9Tex != null) { foreach (var t in _d3d9Tex) t?.Dispose(); _d3d9Tex = null; }
        _texReady = false;
    }

    // ---------------------------------------------------------------
    // NV12 渲染主路径
    // ---------------------------------------------------------------
    public void RenderNv12(byte[] nv12, int w, int h)
    {
        // Returns quietly after Dispose or a failed initialization, without counting an error.
        if (_disposed || _ctx == null || _image == null) return;
        try
        {
            EnsureSurfaces(w, h);

            // 上传 Y/UV（staging Map Write，按 RowPitch 逐行拷贝）
            var mapY = _ctx.Map(_yStaging!, 0, MapMode.Write, MapFlags.None);
            // The Y plane is the first w*h bytes, one byte per pixel. When the staging RowPitch is
            // larger than w, CopyPlane copies row by row.
            CopyPlane(nv12, 0, w, mapY.DataPointer, (int)mapY.RowPitch, w, h);
            _ctx.Unmap(_yStaging!, 0);

            var mapUV = _ctx.Map(_uvStaging!, 0, MapMode.Write, MapFlags.None);
            // An NV12 chroma row holds w bytes of interleaved U/V, starting at offset w*h, for h/2
            // rows. Rounding down to an even count fits the cw two-byte texels, so w=1281 copies
            // 1280 bytes per row.
            int chromaW = w / 2 * 2;
            CopyPlane(nv12, w * h, w, mapUV.DataPointer, (int)mapUV.RowPitch, chromaW, h / 2);
            _ctx.Unmap(_uvStaging!, 0);

            // GPU-side copies from staging into the textures the shader samples.
            _ctx.CopyResource(_yTex!, _yStaging!);
            _ctx.CopyResource(_uvTex!, _uvStaging!);

            // Always the buffer that WPF is not reading.
            int drawIdx = 1 - _bound;

            // 绘制到未绑定给 WPF 的缓冲，先清零
            _ctx.OMSetRenderTargets(_rtvs![drawIdx]);
            _ctx.ClearRenderTargetView(_rtvs[drawIdx], new Vortice.Mathematics.Color4(0f, 0f, 0f, 1f));

            _ctx.VSSetShader(_vs!);
            _ctx.PSSetShader(_ps!);
            _ctx.PSSetShaderResources(0, new[] { _srvY!, _srvUV! });
            _ctx.PSSetSamplers(0, new[] { _sampler! });
            // The viewport covers only the visible w×h, so texture coordinates 0..1 stretch over
            // it. The aligned margin keeps the black from the clear.
            _ctx.RSSetViewport(new Vortice.Mathematics.Viewport(0, 0, w, h));
            // Three vertices with no vertex buffer. VSMain derives position and UV from
            // SV_VertexID: ids 0, 1 and 2 give UV (0,0), (2,0) and (0,2), one triangle that covers
            // the viewport.
            _ctx.Draw(3, 0);

            // Submits the draw; PresentBackBuffer then waits on the event query before binding the
            // surface.
            _ctx.Flush();

            PresentBackBuffer();

            ConsecutiveErrors = 0;
        }
        catch (Exception ex)
        {
            // The failure is counted and logged but not rethrown, so a caller can watch
            // ConsecutiveErrors instead.
            ConsecutiveErrors++;
            FileLogger.Log(FileLogger.Category.Device, $"RenderNv12 failed: {ex.Message}");
        }
    }

    // ---------------------------------------------------------------
    // 回退路径：BGRA 输入→staging 纹理→渲染目标，对齐多出的右侧/底部填零
    // ---------------------------------------------------------------
    public void RenderBgra(byte[] bgra, int w, int h)
    {
        if (_disposed || _ctx == null || _image == null) return;
        try
        {
            EnsureSurfaces(w, h);
            // The staging texture is written at full surface size so CopyResource can copy it into
            // a render target of identical size.
            var map = _ctx.Map(_bgraStaging!, 0, MapMode.Write, MapFlags.None);

            // The source is tightly packed at w*4 bytes per row.
            CopyBgraToMapped(bgra, map.DataPointer, (int)map.RowPitch, w, h);
            // 右侧 + 底部填零
            if (_surfW > w)
            {
                // Right-edge padding starts at byte w*4 of each row and covers every surface row.
                // For example, w=1281 and surfW=1296 gives 15 pixels, or 60 bytes, per row.
                IntPtr pad = IntPtr.Add(map.DataPointer, w * 4);
                for (int row = 0; row < _surfH; row++)
                    Marshal.Copy(_zeroScratch!, 0, IntPtr.Add(pad, row * (int)map.RowPitch),
                        (_surfW - w) * 4);
            }
            if (_surfH > h)
            {
                // Bottom padding covers rows h to surfH-1 across the full surface width.
                IntPtr pad = IntPtr.Add(map.DataPointer, h * (int)map.RowPitch);
                for (int row = 0; row < _surfH - h; row++)
                    Marshal.Copy(_zeroScratch!, 0, IntPtr.Add(pad, row * (int)map.RowPitch),
                        _surfW * 4);
            }
            _ctx.Unmap(_bgraStaging!, 0);

            int drawIdx = 1 - _bound;
            _ctx.ClearRenderTargetView(_rtvs![drawIdx], new Vortice.Mathematics.Color4(0f, 0f, 0f, 1f));
            // No shader on this path. The BGRA data is copied straight into the drawing buffer,
            // replacing the cleared contents.
            _ctx.CopyResource(_renderTargets![drawIdx], _bgraStaging!);

            _ctx.Flush();
            PresentBackBuffer();
            ConsecutiveErrors = 0;
        }
        catch (Exception ex)
        {
            ConsecutiveErrors++;
            FileLogger.Log(FileLogger.Category.Device, $"RenderBgra failed: {ex.Message}");
        }
    }

    // ---------------------------------------------------------------
    // 回读当前呈现缓冲的 BGRA 像素（裁掉对齐多出的部分）
    // ---------------------------------------------------------------
    public byte[]? ReadBackBgra()
    {
        // Returns null before the first frame has created surfaces, or after Dispose.
        if (_disposed || !_texReady || _renderTargets == null || _ctx == null)
            return null;
        try
        {
            // Ensures the last draw has finished before its buffer is copied.
            WaitForGpu(); // 先等 GPU 完工
            // Reads the buffer currently bound to WPF, which is the last presented frame. This
            // overwrites the shared staging texture, but RenderBgra refills it completely on each
            // call.
            _ctx.CopyResource(_bgraStaging!, _renderTargets[_bound]);
            var map = _ctx.Map(_bgraStaging!, 0, MapMode.Read, MapFlags.None);
            var result = new byte[_w * _h * 4];
            // Keeps only the first _w*4 bytes of the first _h rows, dropping row pitch and aligned
            // padding.
            CopyMappedToBgra(map.DataPointer, (int)map.RowPitch, result, _surfW, _surfH, _w, _h);
            _ctx.Unmap(_bgraStaging!, 0);
            return result;
        }
        catch (Exception ex)
        {
            FileLogger.Log(FileLogger.Category.Device, $"Lossless: ReadBackBgra failed: {ex.Message}");
            return null;
        }
    }

    // ---------------------------------------------------------------
    // 等 GPU 完工后把绘制好的缓冲交给 D3DImage，并切换 _bound
    // ---------------------------------------------------------------
    private void PresentBackBuffer()
    {
        // Waits so the D3DImage is never handed a surface the GPU is still drawing.
        WaitForGpu();
        // D3DImage requires SetBackBuffer and AddDirtyRect to run between Lock and Unlock.
        _image!.Lock();
        try
        {
            int newBound = 1 - _bound;
            // The new bound index equals the drawIdx the render methods just drew into. Only the
            // wrapper returned by GetSurfaceLevel is disposed after its native pointer is passed
            // on.
            IDirect3DSurface9 surface = _d3d9Tex![newBound].GetSurfaceLevel(0);
            _image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, surface.NativePointer);
            surface.Dispose();
            // _bound flips only after SetBackBuffer succeeds; if it throws, the index stays
            // unchanged.
            _bound = newBound;
            // Marks the whole aligned surface as changed, not just the visible area.
            _image.AddDirtyRect(new Int32Rect(0, 0, _surfW, _surfH));
        }
        finally { _image.Unlock(); }
    }

    // 前缓冲恢复后重新绑定当前共享表面
    private void RebindSharedSurface()
    {
        // Binds the buffer at _bound, the last presented frame, rather than the one being drawn.
        if (_disposed || _image == null || _d3d9Tex == null || !_texReady) return;
        try
        {
            WaitForGpu(); // 先等 GPU 完工
            _image.Lock();
            try
            {
                IDirect3DSurface9 surface = _d3d9Tex![_bound].GetSurfaceLevel(0);
                _image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, surface.NativePointer);
                surface.Dispose();
                _image.AddDirtyRect(new Int32Rect(0, 0, _surfW, _surfH));
            }
            finally { _image.Unlock(); }
        }
        catch (Exception ex)
        {
            FileLogger.Log(FileLogger.Category.Device, $"D3D: RebindSharedSurface failed: {ex.Message}");
        }
    }

    // 前缓冲可用性变化：恢复时重新绑定表面并通知调用方
    private void OnFrontBufferAvailableChanged(object? _, DependencyPropertyChangedEventArgs e)
    {
        bool available = (bool)e.NewValue;
        FileLogger.Log(FileLogger.Category.Device, $"D3D: FrontBufferAvailable {(available ? "restored" : "lost")}");
        if (!available || _disposed || _image == null) return;

        try
        {
            // With no surfaces yet there is nothing to bind, but callers are still notified so
            // they can render again.
            if (_texReady)
                RebindSharedSurface();
            FrontBufferRestored?.Invoke();
        }
        catch (Exception ex)
        {
            FileLogger.Log(FileLogger.Category.Device, $"D3DImage: restore failed: {ex.Message}");
        }
    }

    // 等待 GPU 执行完已提交的命令
    private void WaitForGpu()
    {
        if (_ctx == null || _frameQuery == null) return;
        try
        {
            // End places the event after all previously submitted commands, and Flush makes sure
            // those commands reach the GPU so polling can finish.
            _ctx.End(_frameQuery!);
            _ctx.Flush();
            var hr = _ctx.GetData(_frameQuery!, IntPtr.Zero, 0, 0);
            int spin = 0;
            while (hr.Code == 1) // S_FALSE=GPU 未完成 → 先 8 次 SpinWait(64)，之后改为 Yield
            {
                if (spin < 8)
                {
                    Thread.SpinWait(64);
                    spin++;
                }
                else
                {
                    Thread.Yield();
                }
                hr = _ctx.GetData(_frameQuery!, IntPtr.Zero, 0, 0);
            }
            // Failures are logged here and exceptions are caught below. Callers continue in either
            // case.
            if (hr.Code < 0)
            {
                FileLogger.Log(FileLogger.Category.Device, $"D3D: Query GetData failed, hr=0x{hr.Code:X8}");
            }
        }
        catch (Exception ex)
        {
            FileLogger.Log(FileLogger.Category.Device, $"D3D: frame sync failed: {ex.Message}");
        }
    }

    // ---------------------------------------------------------------
    // 内存拷贝辅助
    // ---------------------------------------------------------------
    private static void CopyPlane(byte[] src, int srcOff, int srcW, nint dst, int dstStride, int copyW, int copyH)
    {
        // Fast path: one copy when neither side has padding. For example, RowPitch 1920 for w=1920
        // copies 1920*1080 bytes at once, while RowPitch 2048 falls back to 1080 row copies.
        if (dstStride == copyW && srcW == copyW)
        {
            Marshal.Copy(src, srcOff, dst, copyW * copyH);
            return;
        }
        for (int row = 0; row < copyH; row++)
        {
            Marshal.Copy(src, srcOff + row * srcW, IntPtr.Add(dst, row * dstStride), copyW);
        }
    }

    /// <summary>
    /// Copies height rows of width*4 bytes from a tightly packed source, in one copy when the mapped
    /// pitch has no padding.
    /// </summary>
    private static void CopyBgraToMapped(byte[] src, nint dst, int dstStride, int width, int height)
    {
        int rowBytes = width * 4;
        if (dstStride == rowBytes)
        {
            Marshal.Copy(src, 0, dst, rowBytes * height);
            return;
        }
        for (int row = 0; row < height; row++)
        {
            Marshal.Copy(src, row * rowBytes, IntPtr.Add(dst, row * dstStride), rowBytes);
        }
    }

    /// <summary>
    /// Copies dstW*4 bytes from each of the first dstH rows, stepping through the source by its row
    /// pitch.
    /// </summary>
    private static void CopyMappedToBgra(nint src, int srcStride, byte[] dst, int srcW, int srcH, int dstW, int dstH)
    {
        int copyRow = dstW * 4;
        for (int row = 0; row < dstH; row++)
        {
            Marshal.Copy(IntPtr.Add(src, row * srcStride), dst, row * copyRow, copyRow);
        }
    }

    // 打开 D3D9 共享句柄对应的 D3D11 纹理，失败时稍等后重试一次
    private ID3D11Texture2D OpenSharedTexture(nint handle)
    {
        // Tries once more after 50 ms. A second failure propagates to EnsureSurfaces, which
        // releases the partial set.
        try
        {
            return _d3d11Device!.OpenSharedResource<ID3D11Texture2D>(handle);
        }
        catch (Exception ex)
        {
            FileLogger.Log(FileLogger.Category.Device, $"OpenSharedResource failed: {ex.Message} — resource may not be ready");
            Thread.Sleep(50);
            return _d3d11Device!.OpenSharedResource<ID3D11Texture2D>(handle);
        }
    }

    /// <summary>
    /// Safe to call repeatedly. The event handler is removed first, surface resources are released
    /// before the device objects, the context before the D3D11 device, and the D3D9 device before
    /// the D3D9Ex object that created it.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        if (_image != null)
        {
            _image.IsFrontBufferAvailableChanged -= OnFrontBufferAvailableChanged;
        }

        ReleaseSurfaces();

        _sampler?.Dispose(); _sampler = null;
        _frameQuery?.Dispose(); _frameQuery = null;
        _vs?.Dispose(); _vs = null;
        _ps?.Dispose(); _ps = null;
        _ctx?.Dispose(); _ctx = null;
        _d3d11Device?.Dispose(); _d3d11Device = null;
        _d3d9Dev?.Dispose(); _d3d9Dev = null;
        _d3d9ex?.Dispose(); _d3d9ex = null;
    }
}
