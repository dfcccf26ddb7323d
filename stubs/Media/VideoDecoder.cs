// Stand-in for the hardware video decoder (Media Foundation / DXVA), which cannot run here.
// Only the members that StreamStats reads; the media issue supplies the full stand-in.
namespace App.Models;

public sealed class VideoDecoder
{
    public bool UseDxva { get; private set; }
    public bool UseFfHw { get; private set; }
}
