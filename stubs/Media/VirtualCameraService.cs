// Stand-in for the virtual camera (the DirectShow "Softcam" driver): no camera driver here, so no
// application can consume it. It can be switched on and off; pushed frames are dropped.
namespace MelriVan.Services;

public sealed class VirtualCameraService : IDisposable
{
    public bool Enabled { get; set; }

    /// <summary>没有驱动，也就没有外部应用在采集。</summary>
    public bool IsConsumed => false;

    public void Push(byte[] nv12, int w, int h) { }

    public void Dispose() => Enabled = false;
}
