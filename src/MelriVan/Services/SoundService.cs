/*
 * Plays a named WAV file from the Sounds folder next to the executable at a volume clamped to 0–1.
 * A missing file or a non-positive volume does nothing, and any failure is only logged at debug
 * level.
 */
using System;
using System.IO;
using System.Windows.Media;

namespace MelriVan.Services;

/// <summary>提示音：播放程序目录 Sounds\{name}.wav（文件不存在则静默）。</summary>
public static class SoundService
{
    public static void Play(string name, double volume)
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Sounds", name + ".wav");
            if (!File.Exists(path) || volume <= 0) return;
            var player = new MediaPlayer { Volume = Math.Clamp(volume, 0, 1) };
            // Closes the player once the sound finishes, so each call's player is released.
            player.MediaEnded += (_, _) => player.Close();
            player.Open(new Uri(path));
            player.Play();
        }
        catch (Exception ex) { FileLogger.LogDebug("提示音播放失败：" + ex.Message); }
    }
}
