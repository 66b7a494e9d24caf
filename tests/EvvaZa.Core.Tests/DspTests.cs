/*
 * Checks the processing blocks on interleaved stereo float buffers, each changed in place. The
 * echo canceller must remove a delayed copy of a reference from the mic and delay its output by a
 * fixed latency. The chain must bring three buffers out at one latency, the limiter must hold a
 * loud sine under a ceiling, and the gain stage must ramp and reach exact silence at its floor.
 * Peaks are found as a sample index halved to a frame.
 */
using EvvaZa.Core.Dsp;

namespace EvvaZa.Core.Tests;

public sealed class DspTests
{
    /// <summary>
    /// Both channels of a frame get the same value, uniform in [-0.25, 0.25); the fixed seed makes
    /// every run hear the same signal.
    /// </summary>
    private static float[] Noise(int frames, int seed)
    {
        var rng = new Random(seed);
        var x = new float[frames * 2];
        for (int i = 0; i < frames; i++) x[i * 2] = x[i * 2 + 1] = (float)(rng.NextDouble() - 0.5) * 0.5f;
        return x;
    }

    /// <summary>
    /// Mean square over frames in [from, to), counting both channels, so 48000 frames divide by
    /// 96000.
    /// </summary>
    private static double Power(float[] x, int from, int to)
    {
        double p = 0;
        for (int i = from * 2; i < to * 2; i++) p += x[i] * x[i];
        return p / ((to - from) * 2);
    }

    [Fact]
    public void Echo_canceller_removes_the_references_echo_from_the_mic()
    {
        // Six seconds at 48 kHz is 288000 frames, the echo arrives 300 frames late at half the
        // reference level, and each 480-frame block is 10 ms.
        const int frames = 48000 * 6, echoDelay = 300, block = 480;
        var reference = Noise(frames, 1);
        var mic = new float[frames * 2];
        for (int i = echoDelay; i < frames; i++)
            mic[i * 2] = mic[i * 2 + 1] = 0.5f * reference[(i - echoDelay) * 2];
        // Process overwrites mic in place, so the unprocessed copy is kept for the comparison.
        var input = (float[])mic.Clone();

        var aec = new EchoCanceller { Enabled = true };
        for (int off = 0; off < frames; off += block)
            aec.Process(mic.AsSpan(off * 2, block * 2), reference.AsSpan(off * 2, block * 2), block);

        // Only the last second counts, after five seconds of adapting; over 20 dB means the
        // residue holds less than a hundredth of the echo power.
        double reductionDb = 10 * Math.Log10(Power(input, frames - 48000, frames) / Power(mic, frames - 48000, frames));
        Assert.True(reductionDb > 20, $"echo reduced by {reductionDb:0.0} dB");
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Echo_canceller_delays_the_mic_by_its_latency_on_or_off(bool enabled)
    {
        const int frames = 4096;
        var mic = new float[frames * 2];
        mic[100 * 2] = mic[100 * 2 + 1] = 0.5f;
        var aec = new EchoCanceller { Enabled = enabled };
        aec.Process(mic, new float[frames * 2], frames);

        int peak = Array.IndexOf(mic, mic.Max(MathF.Abs)) / 2;
        Assert.Equal(100 + EchoCanceller.Latency, peak);
    }

    [Fact]
    public void Processing_chain_brings_mix_system_and_mic_out_at_its_latency()
    {
        const int frames = 8192;
        var (sys, mic, mix) = (new float[frames * 2], new float[frames * 2], new float[frames * 2]);
        sys[10 * 2] = 0.5f;
        mic[10 * 2 + 1] = 0.5f;
        new ProcessingChain().Process(sys, mic, mix, frames);

        // The mix buffer starts silent, so any peak in it comes from what the chain writes there.
        int At(float[] x) => Array.IndexOf(x, x.Max(MathF.Abs)) / 2;
        Assert.Equal(10 + ProcessingChain.Latency, At(sys));
        Assert.Equal(10 + ProcessingChain.Latency, At(mic));
        Assert.Equal(10 + ProcessingChain.Latency, At(mix));
    }

    [Fact]
    public void Limiter_keeps_peaks_under_its_ceiling()
    {
        const int frames = 9600;
        var x = new float[frames * 2];
        for (int i = 0; i < frames; i++) x[i * 2] = x[i * 2 + 1] = 2f * MathF.Sin(i * 0.05f);
        var limiter = new Limiter();
        limiter.Process(x, frames);

        // The peaks must stay under the ceiling yet still top 0.85 past the first 2000 samples, so
        // the signal is held down but not crushed; 0.891 / 2 = 0.4455, hence MinGain below 0.5.
        Assert.True(x.Max(MathF.Abs) <= 0.891f);
        Assert.True(x.Skip(2000).Max(MathF.Abs) > 0.85f);
        Assert.True(limiter.MinGain < 0.5f);
    }

    [Fact]
    public void Gain_ramps_to_a_manual_change_and_mutes_at_minus_60_dB()
    {
        var gain = new GainStage { ManualDb = -12 };
        var x = Enumerable.Repeat(1f, 480 * 2).ToArray();
        gain.Process(x, 480);
        // One 10 ms block moves 1.2 dB, ramped across the block.
        Assert.Equal(GainStage.DbToGain(-1.2), x[^1], 4);
        // The first sample already lies below 1 and above the last, so the gain moves within the
        // block instead of stepping at its end.
        Assert.True(x[0] > x[^1] && x[0] < 1f);

        gain.ManualDb = GainStage.MinDb;
        var y = Enumerable.Repeat(1f, 48000 * 2).ToArray();
        // One second is 100 blocks, 120 dB of travel at 1.2 dB per block, more than the move to
        // the floor needs, so the last sample must be exactly zero.
        gain.Process(y, 48000);
        Assert.Equal(0f, y[^1]);
        Assert.Equal(0f, GainStage.DbToGain(-60));
    }
}
