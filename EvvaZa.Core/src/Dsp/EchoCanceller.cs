using NAudio.Dsp;

namespace EvvaZa.Core.Dsp;

/// <summary>
/// Acoustic echo cancellation: mic − estimated echo of the render reference, where the reference is
/// the audio the app itself plays out, so it does not depend on which output device is in use.
///
/// Algorithm: overlap-save frequency-domain block NLMS. 40 partitions of N=256 samples with a
/// 512-point FFT. Per block: transform the reference history, compute the 256-sample echo estimate
/// from the partitioned convolution, then update the normalised taps. One partition per block is
/// constrained, round-robin, so the circular-convolution aliasing is discarded rather than accumulated.
/// Sustained divergence re-zeroes the taps.
///
/// A residual suppressor (512-point sqrt-Hann WOLA, hop 128) applies a per-bin gate
/// g = clip(1 − Ŝ_y/Ŝ_e, 0.1, 1), where Ŝ_y and Ŝ_e are recursively smoothed PSDs of the echo
/// estimate and the residual.
/// </summary>
public sealed class EchoCanceller
{
    private const int N = 256;                   // hop = block
    private const int F = 2 * N;                 // 512
    /// <summary>
    /// 2^9 = 512-point FFT.
    /// </summary>
    private const int M = 9;
    /// <summary>
    /// 257 bins from DC to Nyquist; the upper half is mirrored.
    /// </summary>
    private const int Bins = F / 2 + 1;
    private const int Partitions = 40;           // 40 × 256 samples ≈ 213 ms of echo tail

    private const int PreDelay = 960;            // 20 ms
    private const int CrossfadeFrames = 960;
    private readonly DelayLine _bypass = new(Latency);   // latency-matched line for the bypass path

    private int _prePos;
    private readonly float[] _preDelay = new float[PreDelay];
    private readonly float[] _dBlock = new float[N];
    private readonly float[] _xBlock = new float[N];
    private int _blockFill;
    private readonly float[] _blockOutE = new float[N], _blockOutY = new float[N];
    private readonly float[] _xHist = new float[F];
    private readonly Complex[][] _X = new Complex[Partitions][];
    private readonly Complex[][] _W = new Complex[Partitions][];
    private readonly float[] _px = new float[N + 1];
    private readonly Complex[] _tmp = new Complex[F];
    private readonly Complex[] _Y = new Complex[F];
    private int _xHead, _constrainNext;
    /// <summary>
    /// This is a power ratio, not dB; 1.0 is 0 dB.
    /// </summary>
    private double _erle = 1.0;
    private bool _converged;
    private int _divergeBlocks;
    private bool _adapting;
    private float _mix;

    // WOLA residual suppressor: 512-point sqrt-Hann analysis/synthesis, hop 128.
    private const int RN = 512; private const int RHop = 128; private const int RM = 9; private const int RBins = N + 1;
    private readonly float[] _rInE = new float[RN], _rInY = new float[RN];
    private readonly float[] _rOut = new float[RN];
    private readonly float[] _rAcc = new float[2 * RN];
    /// <summary>
    /// The rover starts one hop short of full, so each frame completes after RHop (128) new
    /// samples.
    /// </summary>
    private int _rRover = RN - RHop;
    private readonly Complex[] _rE = new Complex[RN], _rY = new Complex[RN];
    private readonly float[] _sE = new float[RBins], _sY = new float[RBins];
    private readonly float[] _rGain = new float[RBins];
    private static readonly float[] RWin = MakeWindow(RN);

    /// <summary>End-to-end latency of the echo-cancellation path in frames (36 ms).</summary>
    public const int Latency = 1728;

    /// <summary>
    /// When false the path is a latency-matched passthrough, so toggling AEC mid-take doesn't
    /// change the timing of anything downstream.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>Current smoothed estimate of echo attenuation in dB (ERLE).</summary>
    public double ErleDb => 10.0 * Math.Log10(Math.Max(_erle, 1e-3));

    public EchoCanceller()
    {
        for (int p = 0; p < Partitions; p++)
        {
            _X[p] = new Complex[Bins];
            _W[p] = new Complex[Bins];
        }
        // The residual gate starts fully open.
        Array.Fill(_rGain, 1f);
    }

    /// <summary>
    /// Processes the mic in place, exactly <see cref="Latency"/> frames late whether enabled or not.
    /// The mic (mono sum) goes through the pre-delay, so echo up to 20 ms ahead of the reference
    /// can still be modelled, then block assembly, the adaptive filter and the residual
    /// suppressor; the bypass keeps the original stereo on the same delay, and a change of
    /// Enabled crossfades between the two.
    /// </summary>
    public void Process(Span<float> mic, Span<float> reference, int frames)
    {
        float target = Enabled ? 1f : 0f;
        for (int i = 0; i < frames; i++)
        {
            float d = 0.5f * (mic[i * 2] + mic[i * 2 + 1]);
            float x = 0.5f * (reference[i * 2] + reference[i * 2 + 1]);

            float delayed = _preDelay[_prePos];
            _preDelay[_prePos] = d;
            if (++_prePos == PreDelay) _prePos = 0;

            // Block assembly: what comes out is the previous block's result, one block late.
            _dBlock[_blockFill] = delayed;
            _xBlock[_blockFill] = x;
            float e = _blockOutE[_blockFill], y = _blockOutY[_blockFill];
            if (++_blockFill == N)
            {
                _blockFill = 0;
                // The filter keeps running until a fade-out has finished.
                _adapting = Enabled || _mix > 0f;
                FilterBlock(_adapting);
            }
            float processed = Residual(e, y, _adapting);

            _bypass.Process(mic.Slice(i * 2, 2), 1);
            _mix = target > _mix ? MathF.Min(target, _mix + 1f / CrossfadeFrames) : MathF.Max(target, _mix - 1f / CrossfadeFrames);
            mic[i * 2] += (processed - mic[i * 2]) * _mix;
            mic[i * 2 + 1] += (processed - mic[i * 2 + 1]) * _mix;
        }
    }

    /// <summary>
    /// Zeroes the taps, the reference spectra and the reference power estimate. Used on divergence.
    /// </summary>
    private void Reset()
    {
        for (int p = 0; p < Partitions; p++) { Array.Clear(_W[p]); Array.Clear(_X[p]); }
        Array.Clear(_px);
        // _converged is only cleared here, so the reduced step size stays in effect until a
        // divergence reset.
        _erle = 1.0; _converged = false; _divergeBlocks = 0;
    }

    /// <summary>
    /// One NLMS step. Fills _blockOutE (residual) and _blockOutY (echo estimate).
    /// </summary>
    private void FilterBlock(bool enabled)
    {
        if (!enabled)
        {
            // When disabled, the taps are neither applied nor adapted.
            Array.Copy(_dBlock, _blockOutE, N);
            Array.Clear(_blockOutY);
            return;
        }

        // ref(k−1 block)+ref(k block) as one 512-point transform; hist[0..256) holds last block,
        // hist[256..512) this block. Overlap-save FFT conv keeps linear convolution for echo
        // delays up to Partitions·N samples.
        Array.Copy(_xHist, N, _xHist, 0, N);
        Array.Copy(_xBlock, 0, _xHist, N, N);
        for (int i = 0; i < F; i++) { _tmp[i].X = _xHist[i]; _tmp[i].Y = 0f; }
        FastFourierTransform.FFT(true, M, _tmp);
        // The head moves backward, so partition p pairs with the reference block that is p blocks
        // old, and the slot overwritten is the oldest.
        _xHead = (_xHead + Partitions - 1) % Partitions;
        var xf = _X[_xHead];
        for (int i = 0; i < Bins; i++) xf[i] = _tmp[i];

        Array.Clear(_Y);
        for (int p = 0; p < Partitions; p++)
        {
            var w = _W[p]; var x = _X[(_xHead + p) % Partitions];
            for (int k = 0; k < Bins; k++)
            {
                // Complex product W·X, summed over all partitions.
                _Y[k].X += w[k].X * x[k].X - w[k].Y * x[k].Y;
                _Y[k].Y += w[k].X * x[k].Y + w[k].Y * x[k].X;
            }
        }

        // Fills the upper half with conjugates so the inverse transform is real.
        Mirror(_Y);
        FastFourierTransform.FFT(false, M, _Y);

        double dE = 0, eE = 0, yE = 0, xE = 0;
        for (int i = 0; i < N; i++)
        {
            // Overlap-save: only the second half of the inverse transform is valid linear
            // convolution; the first half is circular wrap-around.
            float o = _Y[N + i].X, e = _dBlock[i] - o;
            _blockOutY[i] = o; _blockOutE[i] = e;
            dE += _dBlock[i] * _dBlock[i]; eE += e * e; yE += o * o; xE += _xBlock[i] * _xBlock[i];
        }

        // Divergence guard: if the residual has exceeded the mic for long enough (a mis-modelled
        // transient), re-zero the taps rather than let them random-walk into amplification.
        if (eE > 4 * dE + 1e-9) { if (++_divergeBlocks > 20) { Reset(); return; } } else _divergeBlocks = 0;
        // Mean square below 1e-8 is −80 dBFS. The echo estimate above has already been produced
        // with the frozen taps.
        if (xE / N < 1e-8) return;   // reference silence (no music, no remote): leave taps/conv frozen
        // 0.02 per block gives roughly a 50-block (≈267 ms) time constant.
        _erle = 0.98 * _erle + 0.02 * ((dE + 1e-10) / (eE + 1e-10));
        // A ratio of 4 is about 6 dB.
        if (_erle > 4) _converged = true;
        // Once converged, the step shrinks with the echo-estimate-to-residual ratio, so near-end
        // speech during double-talk slows adaptation down.
        double mu = _converged ? 0.25 * Math.Clamp(yE / (eE + 1e-10), 0.02, 1.0) : 0.25;

        // Error spectrum
        for (int i = 0; i < F; i++) { _tmp[i].X = 0; _tmp[i].Y = 0; }
        // The error goes in the second half with zeros in front, matching the valid half of the
        // overlap-save output.
        for (int i = 0; i < N; i++) { _tmp[N + i].X = _blockOutE[i]; _tmp[N + i].Y = 0; }
        FastFourierTransform.FFT(true, M, _tmp);

        // Per-bin reference power, smoothed 0.9/0.1 per block; P becomes its mean across bins.
        float P = 0; for (int k = 0; k < Bins; k++) { float pw = xf[k].X * xf[k].X + xf[k].Y * xf[k].Y; _px[k] = 0.9f * _px[k] + 0.1f * pw; P += _px[k]; }
        P /= Bins;
        // 1% of the mean power keeps the step bounded in bins with little reference energy.
        float reg = 0.01f * P + 1e-25f;

        for (int p = 0; p < Partitions; p++)
        {
            var w = _W[p]; var x = _X[(_xHead + p) % Partitions];
            for (int k = 0; k < Bins; k++)
            {
                // The step is normalised by the reference power summed over all partitions, and
                // the update adds conj(X)·E.
                float a = (float)mu / (Partitions * _px[k] + reg);
                w[k].X += a * (x[k].X * _tmp[k].X + x[k].Y * _tmp[k].Y);
                w[k].Y += a * (x[k].X * _tmp[k].Y - x[k].Y * _tmp[k].X);
            }
        }

        // Constrain one partition per block: IFFT, zero the aliased half (indices N..F), FFT, store.
        var constrain = _W[_constrainNext];
        Array.Copy(constrain, _tmp, Bins);
        Mirror(_tmp);
        FastFourierTransform.FFT(false, M, _tmp);
        // Zeroing indices N..F limits each partition to N taps, which removes circular
        // wrap-around.
        for (int i = N; i < F; i++) { _tmp[i].X = 0; _tmp[i].Y = 0; }
        // Taps are real, so any imaginary part is dropped.
        for (int i = 0; i < N; i++) _tmp[i].Y = 0;
        FastFourierTransform.FFT(true, M, _tmp);
        Array.Copy(_tmp, constrain, Bins);
        // Each partition is constrained once every 40 blocks (≈213 ms).
        _constrainNext = (_constrainNext + 1) % Partitions;
    }

    private static void Mirror(Complex[] s)
    {
        // The DC and Nyquist bins must be real.
        s[0].Y = 0; s[N].Y = 0;
        for (int i = 1; i < N; i++) { s[F - i].X = s[i].X; s[F - i].Y = -s[i].Y; }
    }

    /// <summary>
    /// Feeds one residual / echo-estimate sample pair into the residual suppressor and returns the
    /// delayed, gated residual sample. Every RHop samples a 512-point frame is gated per bin by
    /// 1 − Ŝ_y/Ŝ_e and overlap-added into the output.
    /// </summary>
    private float Residual(float e, float y, bool enabled)
    {
        _rInE[_rRover] = e; _rInY[_rRover] = y;
        // Reads the hop committed by the previous frame: output lags input by RN = 512 samples.
        float outE = _rOut[_rRover - (RN - RHop)];
        if (++_rRover == RN)
        {
            _rRover = RN - RHop;
            for (int i = 0; i < RN; i++) { _rE[i].X = _rInE[i] * RWin[i]; _rE[i].Y = 0; _rY[i].X = _rInY[i] * RWin[i]; _rY[i].Y = 0; }
            FastFourierTransform.FFT(true, RM, _rE);
            FastFourierTransform.FFT(true, RM, _rY);
            for (int k = 0; k < RBins; k++)
            {
                float pe = _rE[k].X * _rE[k].X + _rE[k].Y * _rE[k].Y;
                float py = _rY[k].X * _rY[k].X + _rY[k].Y * _rY[k].Y;
                _sE[k] = 0.6f * _sE[k] + 0.4f * pe;
                _sY[k] = 0.6f * _sY[k] + 0.4f * py;
                // The floor of 0.1 is −20 dB. When disabled the gain is 1, but the audio still
                // goes through the overlap-add, so latency doesn't change.
                float s = enabled ? Math.Clamp(1f - 1.0f * _sY[k] / (_sE[k] + 1e-20f), 0.10f, 1f) : 1f;
                _rGain[k] = s < _rGain[k] ? s : _rGain[k] + 0.3f * (s - _rGain[k]);   // instant attack, smoothed release
            }
            for (int k = 0; k < RBins; k++)
            {
                float g = _rGain[k];
                _rE[k].X *= g; _rE[k].Y *= g;
                // The mirrored bin gets the same gain so the output stays real.
                if (k > 0 && k < N) { _rE[RN - k].X *= g; _rE[RN - k].Y *= g; }
            }
            FastFourierTransform.FFT(false, RM, _rE);
            // Sqrt-Hann analysis times synthesis is Hann, and four Hann windows at hop RN/4 sum to
            // 2, which the 0.5 undoes.
            for (int i = 0; i < RN; i++) _rAcc[i] += _rE[i].X * RWin[i] * 0.5f;
            // Commit the frame's oldest RHop and advance; consume what the windows no longer read.
            Array.Copy(_rAcc, _rOut, RHop);
            Array.Copy(_rAcc, RHop, _rAcc, 0, RN);
            Array.Clear(_rAcc, RN, RHop);
            Array.Copy(_rInE, RHop, _rInE, 0, RN - RHop);
            Array.Copy(_rInY, RHop, _rInY, 0, RN - RHop);
        }
        return outE;
    }

    private static float[] MakeWindow(int n)
    {
        var w = new float[n];
        // Divides by n, not n − 1 (a periodic window); the constant overlap-add sum depends on
        // this.
        for (int i = 0; i < n; i++) w[i] = MathF.Sqrt(0.5f * (1 - MathF.Cos(2 * MathF.PI * i / n)));
        return w;
    }
}
