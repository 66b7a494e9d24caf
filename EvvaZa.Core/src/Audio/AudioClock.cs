using System.Diagnostics;

namespace EvvaZa.Core.Audio;

/// <summary>
/// Monotonic clock (Stopwatch ticks in 100 ns units) shared by the capture sources, so segments,
/// waveforms, and the recorded WAV land on the same timeline.
/// </summary>
public sealed class AudioClock
{
    private readonly long _origin100ns;

    public const int SampleRate = 48000;
    public const int Channels = 2;

    public AudioClock() => _origin100ns = Now100ns();

    /// <summary>
    /// Int128 keeps ticks × 10^7 from overflowing long for large timestamps.
    /// </summary>
    public static long Now100ns() => (long)((Int128)Stopwatch.GetTimestamp() * 10_000_000 / Stopwatch.Frequency);
    /// <summary>
    /// 1 s is 10^7 units, which is 48000 frames. Times before the origin give negative frames.
    /// </summary>
    public double FrameAt(long qpc100ns) => (qpc100ns - _origin100ns) * (SampleRate / 10_000_000.0);
    public long NowFrame => (long)FrameAt(Now100ns());
}
