namespace EvvaZa.Core.Audio;

/// <summary>
/// Timeline of 48 kHz interleaved stereo indexed by the clock's frame, kept for the last
/// <see cref="CapacityFrames"/> frames. Each slot remembers which frame it holds, so frames never
/// written, or overwritten since, read as silence. One capture thread writes, the engine reads.
/// </summary>
public sealed class TrackBuffer
{
    public const int CapacityFrames = AudioClock.SampleRate * 10;

    private readonly float[] _samples = new float[CapacityFrames * 2];
    private readonly long[] _frameAt = new long[CapacityFrames];
    private readonly object _lock = new();
    private long _readFrame;

    public TrackBuffer() => Array.Fill(_frameAt, long.MinValue);

    public void Write(long frame, ReadOnlySpan<float> stereo, int frames)
    {
        lock (_lock)
            for (int i = 0; i < frames; i++, frame++)
            {
                int slot = (int)((frame % CapacityFrames + CapacityFrames) % CapacityFrames);
                _samples[slot * 2] = stereo[i * 2];
                _samples[slot * 2 + 1] = stereo[i * 2 + 1];
                _frameAt[slot] = frame;
            }
    }

    public void ResetReadPosition(long frame)
    {
        lock (_lock) _readFrame = frame;
    }

    /// <summary>Reads the next <paramref name="frames"/> frames into dest and moves on.</summary>
    public void Read(float[] dest, int frames)
    {
        lock (_lock)
            for (int i = 0; i < frames; i++, _readFrame++)
            {
                int slot = (int)((_readFrame % CapacityFrames + CapacityFrames) % CapacityFrames);
                bool held = _frameAt[slot] == _readFrame;
                dest[i * 2] = held ? _samples[slot * 2] : 0f;
                dest[i * 2 + 1] = held ? _samples[slot * 2 + 1] : 0f;
            }
    }
}
