/*
 * Denoises stereo audio with one 1024-sample frame per 256-sample hop. Process trades each
 * incoming sample for an already-processed one from _outFifo. Each time the fifo fills,
 * ProcessFrame windows and transforms both channels, applies one per-bin gain from ComputeGains to
 * both, then inverse-transforms and overlap-adds. The noise estimate and the previous-frame gain
 * and SNR persist across frames, and Mode is read once per frame.
 */
using NAudio.Dsp;

namespace EvvaZa.Core.Dsp;

public enum NoiseSuppression { Off, Low, High }

/// <summary>
/// Spectral noise suppression on a stereo stream. Sqrt-Hann STFT analysis/synthesis with N=1024
/// and a 25% hop (256).
///
/// Noise psd estimation: minimum statistics (running minimum of the smoothed psd, combined with
/// the minima of the last 8 sub-windows). The gain is a Wiener gain on a decision-directed
/// a-priori SNR, floored per mode.
/// </summary>
public sealed class NoiseSuppressor
{
    private const int N = 1024, Hop = 256, M = 10, Bins = N / 2 + 1;
    /// <summary>
    /// Each frame shifts the input left by one hop, keeping these 768 samples, so new samples
    /// always land at indices 768..1023.
    /// </summary>
    private const int FifoKeep = 3 * Hop;   // 768 samples of framing memory
    public const int Latency = N;            // algorithmic latency in frames (no extra delay line)
    private const int SubWindows = 8;
    private const int SubLength = 36;

    private readonly float[][] _inFifo = { new float[N], new float[N] };
    private readonly float[][] _outFifo = { new float[N], new float[N] };
    private readonly float[][] _accum = { new float[2 * N], new float[2 * N] };
    private readonly Complex[][] _spec = { new Complex[N], new Complex[N] };
    private int _rover = FifoKeep;

    private readonly float[] _psd = new float[Bins];
    private readonly float[] _noise = new float[Bins];
    private readonly float[] _curMin = new float[Bins];
    private readonly float[][] _subMin = Enumerable.Range(0, SubWindows).Select(_ => new float[Bins]).ToArray();
    private int _subFrames, _subIdx;
    private readonly float[] _gPrev = new float[Bins];
    private readonly float[] _gammaPrev = new float[Bins];
    private readonly float[] _gain = new float[Bins];
    private bool _primed;
    private static readonly float[] Win = MakeWindow();

    public NoiseSuppression Mode { get; set; }

    public void Process(Span<float> stereo, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            for (int c = 0; c < 2; c++)
            {
                _inFifo[c][_rover] = stereo[i * 2 + c];
                // Reads _outFifo indices 0..255, the hop most recently committed by ProcessFrame.
                stereo[i * 2 + c] = _outFifo[c][_rover - FifoKeep];
            }
            if (++_rover == N) { _rover = FifoKeep; ProcessFrame(); }
        }
    }

    private void ProcessFrame()
    {
        for (int c = 0; c < 2; c++)
        {
            var spec = _spec[c]; var input = _inFifo[c];
            for (int i = 0; i < N; i++) { spec[i].X = input[i] * Win[i]; spec[i].Y = 0; }
            FastFourierTransform.FFT(true, M, spec);
        }

        ComputeGains();

        for (int c = 0; c < 2; c++)
        {
            var spec = _spec[c];
            for (int k = 0; k < Bins; k++)
            {
                float g = _gain[k];
                spec[k].X *= g; spec[k].Y *= g;
                // Bins 1..N/2−1 also scale their negative-frequency mirror so the inverse
                // transform stays real; bins 0 and N/2 have none.
                if (k > 0 && k < N / 2) { spec[N - k].X *= g; spec[N - k].Y *= g; }
            }
            FastFourierTransform.FFT(false, M, spec);
            var acc = _accum[c];
            // Sqrt-Hann applied at analysis and synthesis gives Hann, whose copies at a hop of N/4
            // sum to 2, so 0.5 restores unity gain.
            for (int i = 0; i < N; i++) acc[i] += spec[i].X * Win[i] * 0.5f;
            Array.Copy(acc, _outFifo[c], Hop);
            // Shifts the accumulator by one hop and zeroes the freed tail so later frames add onto
            // clean space.
            Array.Copy(acc, Hop, acc, 0, N); Array.Clear(acc, N, Hop);
            Array.Copy(_inFifo[c], Hop, _inFifo[c], 0, FifoKeep);
        }
    }

    private void ComputeGains()
    {
        var mode = Mode;
        float overEstimate = mode == NoiseSuppression.High ? 2f : 1f;
        float gainFloor = mode == NoiseSuppression.High ? 0.056f : 0.25f;
        for (int k = 0; k < Bins; k++)
        {
            ref var a = ref _spec[0][k]; ref var b = ref _spec[1][k];
            float y = 0.5f * (a.X * a.X + a.Y * a.Y + b.X * b.X + b.Y * b.Y) + 1e-20f;   // mean of both channels

            // On the first frame the smoothed psd starts at the measured power, and the minima
            // start at MaxValue so the first psd becomes the minimum.
            if (!_primed)
            {
                _psd[k] = y; _gPrev[k] = 1; _gammaPrev[k] = 1;
                _curMin[k] = float.MaxValue;
                for (int s = 0; s < SubWindows; s++) _subMin[s][k] = float.MaxValue;
            }
            _psd[k] = 0.7f * _psd[k] + 0.3f * y;      // fast psd

            // Minimum statistics: running min of the smoothed psd, plus the minima of the last sub-windows.
            if (_psd[k] < _curMin[k]) _curMin[k] = _psd[k];
            float q = _curMin[k];
            // A sub-window still at MaxValue never wins, so early frames rely only on the running
            // minimum.
            for (int s = 0; s < SubWindows; s++) if (_subMin[s][k] < q) q = _subMin[s][k];
            _noise[k] = q;

            // With Low, y = 6·noise gives gamma = 2; with High the same input gives gamma = 1.
            float effN = _noise[k] * (3f * overEstimate);
            float gamma = y / effN;
            // First frame example: gPrev = gammaPrev = 1 and gamma = 2 give xi = 0.98 + 0.02 = 1,
            // so the gain is 0.5.
            float xi = 0.98f * _gPrev[k] * _gPrev[k] * _gammaPrev[k] + 0.02f * MathF.Max(gamma - 1, 0);
            float gain = MathF.Max(xi / (1 + xi), gainFloor);
            _gPrev[k] = gain; _gammaPrev[k] = gamma;
            // Off still updates every estimator, so switching modes resumes with a tracked noise
            // floor.
            _gain[k] = mode == NoiseSuppression.Off ? 1f : gain;
        }
        _primed = true;

        // sub-window roll every 36 frames (~190 ms)
        if (++_subFrames == SubLength)
        {
            _subFrames = 0;
            // The finished window's minimum overwrites the oldest of the eight slots, and the
            // running minimum restarts.
            Array.Copy(_curMin, _subMin[_subIdx], Bins);
            Array.Fill(_curMin, float.MaxValue);
            _subIdx = (_subIdx + 1) % SubWindows;
        }
    }

    private static float[] MakeWindow()
    {
        var w = new float[N];
        for (int i = 0; i < N; i++) w[i] = MathF.Sqrt(0.5f * (1 - MathF.Cos(2 * MathF.PI * i / N)));
        return w;
    }
}
