using System.Media;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace SystemMonitor.Services;

/// <summary>
/// Plays a rule's alert sound — optionally a custom file, otherwise a built-in
/// two-tone pattern.
///
/// Best-effort and non-blocking: the sound runs on a thread-pool task, because
/// <c>Console.Beep</c> blocks and beeping on the collection thread would delay the next sample.
/// A play requested while another one is still sounding is dropped. A failed sound is only
/// logged and never takes the monitoring loop down with it.
/// </summary>
[SupportedOSPlatform("windows")]
public static class AlertSound
{
    /// <summary>Two distinct tones as a notification pair.</summary>
    private static readonly (int freqHz, int durMs)[] Pattern = { (988, 180), (1319, 320) };

    /// <summary>1 while a sound is playing, otherwise 0.</summary>
    private static int _playing;

    public static void Play(string? file = null)
    {
        // Only the caller that flips the flag from 0 to 1 plays; other requests return at once and
        // are dropped, not queued.
        if (Interlocked.CompareExchange(ref _playing, 1, 0) != 0) return;

        // The flag is reset in finally, so a failed sound cannot block every later one.
        Task.Run(() =>
        {
            try { PlaySync(file); }
            catch (Exception ex) { AppLog.Warn("alert sound failed: " + ex.Message); }
            finally { Volatile.Write(ref _playing, 0); }
        });
    }

    /// <summary>Plays the sound on the calling thread and returns when it has finished.</summary>
    internal static void PlaySync(string? file)
    {
        // Both SoundPlayer.PlaySync and Console.Beep block until the sound finishes, which is why
        // this runs off the caller's thread.
        if (!string.IsNullOrWhiteSpace(file) && File.Exists(file))
        {
            using var player = new SoundPlayer(file);
            player.PlaySync();
            return;
        }

        if (!string.IsNullOrWhiteSpace(file))
        {
            AppLog.Warn($"alert sound file not found, using built-in beep: {file}");
        }

        // The two tones together last 500 ms.
        foreach (var (freqHz, durMs) in Pattern)
        {
            Console.Beep(freqHz, durMs);
        }
    }
}
