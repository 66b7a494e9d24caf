namespace EvvaZa.Core.Dsp;

/// <summary>
/// Fixed N-sample interleaved-stereo delay. Used to latency-match everything against the
/// AEC path (AEC is the deliberate latency floor at ~36 ms), so mix / mic / system all share one
/// timebase.
/// </summary>
public sealed class DelayLine
{
    private readonly float[] _buf;
    private readonly int _frames;
    private int _pos;

    public DelayLine(int frames)
    {
        _frames = frames;
        // Allocates at least one frame so a zero delay still has a valid buffer; Process returns
        // early for that case.
        _buf = new float[Math.Max(1, frames) * 2];
    }

    public int Frames => _frames;

    public void Process(Span<float> stereo, int frames)
    {
        if (_frames == 0) return;
        for (int i = 0; i < frames; i++)
        {
            int p = _pos * 2;
            // Reads the oldest frame before overwriting it, which gives exactly Frames of delay.
            // The first Frames outputs are silence.
            float l = _buf[p], r = _buf[p + 1];
            _buf[p] = stereo[i * 2];
            _buf[p + 1] = stereo[i * 2 + 1];
            stereo[i * 2] = l; stereo[i * 2 + 1] = r;
            if (++_pos == _frames) _pos = 0;
        }
    }
}
