// Stand-in for the Vortice.Direct3D9 package (not served by the registry): the types and members
// D3DVideoRenderer uses. Creating the D3D9Ex device fails (Direct3DCreate9Ex returns null), so the
// renderer's TryInitialize returns false and the program renders on its CPU path.
namespace Vortice.Direct3D9;

public enum Format { Unknown = 0, A8R8G8B8 = 21 }
public enum SwapEffect { Discard = 1 }
public enum MultisampleType { None = 0 }
[Flags] public enum PresentFlags { None = 0 }
public enum PresentInterval { Default = 0 }
public enum DeviceType { Hardware = 1 }
[Flags] public enum CreateFlags { Multithreaded = 0x4, HardwareVertexProcessing = 0x40 }
[Flags] public enum Usage { RenderTarget = 0x1 }
public enum Pool { Default = 0 }

public struct PresentParameters
{
    public uint BackBufferCount;
    public Format BackBufferFormat;
    public MultisampleType MultiSampleType;
    public uint MultiSampleQuality;
    public SwapEffect SwapEffect;
    public IntPtr DeviceWindowHandle;
    public bool Windowed;
    public bool EnableAutoDepthStencil;
    public Format AutoDepthStencilFormat;
    public PresentFlags PresentFlags;
    public uint FullScreenRefreshRateInHz;
    public PresentInterval PresentationInterval;
}

public static class D3D9
{
    /// <summary>无 Direct3D 9Ex 运行时：返回 null。</summary>
    public static IDirect3D9Ex? Direct3DCreate9Ex() => null;
}

public sealed class IDirect3D9Ex : IDisposable
{
    public IDirect3DDevice9Ex CreateDeviceEx(int adapter, DeviceType deviceType, IntPtr focusWindow,
        CreateFlags behaviorFlags, PresentParameters[] presentationParameters)
        => throw new NotSupportedException("Direct3D 9Ex 不可用");
    public void Dispose() { }
}

public sealed class IDirect3DDevice9Ex : IDisposable
{
    public IDirect3DTexture9 CreateTexture(uint width, uint height, uint levels, Usage usage, Format format,
        Pool pool, ref nint sharedHandle)
        => throw new NotSupportedException("Direct3D 9Ex 不可用");
    public void Dispose() { }
}

public sealed class IDirect3DTexture9 : IDisposable
{
    public IDirect3DSurface9 GetSurfaceLevel(uint level) => throw new NotSupportedException("Direct3D 9Ex 不可用");
    public void Dispose() { }
}

public sealed class IDirect3DSurface9 : IDisposable
{
    public nint NativePointer => 0;
    public void Dispose() { }
}
