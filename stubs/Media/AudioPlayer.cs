// Stand-in for the Windows audio output the phone's sound is played on: no audio device here. It is
// muted until told otherwise; written PCM is dropped.
namespace MelriVan.Services;

public sealed class AudioPlayer : IDisposable
{
    public bool Muted { get; set; } = true;

    public void Write(byte[] pcm) { }

    public void Dispose() => Muted = true;
}
