namespace EvvaZa.Core.Dsp;

/// <summary>
/// Lookahead peak limiter (5 ms lookahead, -1 dBFS ceiling). The gain follows the sliding minimum
/// of the required gain over the lookahead window, and the audio is delayed by
/// <see cref="Lookahead"/> frames so gain reductions are in place before the peaks arrive.
/// Each source is limited individually, then the mix is limited again.
/// </summary>
public sealed class Limiter
{
    public const int Lookahead = 240;                 // 5 ms
    /// <summary>
    /// 10^(−1/20) ≈ 0.891.
    /// </summary>
    private const float Ceiling = 0.891f;             // -1 dBFS
    private const int Window = Lookahead + 1;
    /// <summary>
    /// The exponents are 1/48 and 1/7200, i.e. time constants of 48 and 7200 samples.
    /// </summary>
    private static readonly float AttackCoef = 1 - MathF.Exp(-0.020833332f);     // ~1 ms at 48 kHz
    private static readonly float ReleaseCoef = 1 - MathF.Exp(-0.00013888888f);  // ~150 ms at 48 kHz

    private readonly DelayLine _delay = new(Lookahead);
    /// <summary>
    /// One slot more than the window: after a push and before eviction, the queue can hold Window +
    /// 1 entries.
    /// </summary>
    private readonly float[] _qVal = new float[Window + 1];
    private readonly long[] _qIdx = new long[Window + 1];
    private int _qHead, _qCount;
    private long _n;
    private float _gain = 1;

    public float MinGain { get; private set; } = 1;

    public void Process(Span<float> stereo, int frames)
    {
        float minGain = 1f;
        // Up to 4096 frames (16 KB) go on the stack; larger blocks use the heap.
        Span<float> gains = frames <= 4096 ? stackalloc float[frames] : new float[frames];
        for (int i = 0; i < frames; i++, _n++)
        {
            float peak = MathF.Max(MathF.Abs(stereo[i * 2]), MathF.Abs(stereo[i * 2 + 1]));
            float target = peak > Ceiling ? Ceiling / peak : 1f;
            // Monotonic queue: its head is the minimum target gain over the lookahead window.
            while (_qCount > 0 && _qVal[(_qHead + _qCount - 1) % _qVal.Length] >= target) _qCount--;
            int slot = (_qHead + _qCount) % _qVal.Length;
            _qVal[slot] = target;
            _qIdx[slot] = _n;
            _qCount++;
            // Drops entries older than Window samples, so the head covers the current sample and
            // the 240 before it.
            while (_qIdx[_qHead] <= _n - Window) { _qHead = (_qHead + 1) % _qVal.Length; _qCount--; }
            float lookMin = _qVal[_qHead];
            _gain += (lookMin < _gain ? AttackCoef : ReleaseCoef) * (lookMin - _gain);
            gains[i] = _gain;
            if (_gain < minGain) minGain = _gain;
        }
        // Gains were computed on undelayed input, so each gain meets audio 240 frames older and
        // covers the peaks up to 240 frames ahead of it.
        _delay.Process(stereo, frames);
        for (int i = 0; i < frames; i++)
        {
            // The hard clamp catches overshoot that the 1 ms attack hasn't reached yet.
            stereo[i * 2] = Math.Clamp(stereo[i * 2] * gains[i], -Ceiling, Ceiling);
            stereo[i * 2 + 1] = Math.Clamp(stereo[i * 2 + 1] * gains[i], -Ceiling, Ceiling);
        }
        // Reflects the last block only.
        MinGain = minGain;
    }
}
