namespace EvvaZa.Core.Dsp;

/// <summary>
/// The ordered chain, fed block-by-block from the output stage. Mic: echo cancellation (against
/// the system stem) → noise suppression → gain → limiter. System: gain → latency-matching delay →
/// limiter. Then a final mix limiter. Both stems are delayed by the mix limiter's lookahead, so
/// mic, system and mix all come out on one timebase, <see cref="Latency"/> frames behind the input.
/// </summary>
public sealed class ProcessingChain
{
    /// <summary>Exact end-to-end latency in frames for the current pipeline.</summary>
    public const int Latency
        = EchoCanceller.Latency      // AEC
        + NoiseSuppressor.Latency    // NS
        + 2 * Limiter.Lookahead;     // per-source limiter + mix limiter

    public GainStage MicGain { get; } = new();
    public GainStage SystemGain { get; } = new();

    private readonly EchoCanceller _aec = new();
    public bool EchoCancellation { get => _aec.Enabled; set => _aec.Enabled = value; }
    /// <summary>Measured echo attenuation (dB) of the adaptive filter.</summary>
    public double EchoReductionDb => _aec.ErleDb;

    private readonly NoiseSuppressor _micNs = new();
    private readonly Limiter _micLim = new();
    private readonly Limiter _sysLim = new();
    private readonly Limiter _mixLim = new();
    /// <summary>
    /// 1728 + 1024 = 2752 frames, the mic's AEC plus noise-suppressor latency, so both stems reach
    /// their limiters aligned.
    /// </summary>
    private readonly DelayLine _sysNsDelay = new(EchoCanceller.Latency + NoiseSuppressor.Latency);
    private float[] _reference = new float[8192];   // AEC reference = the system stem, raw

    public NoiseSuppression NoiseSuppression { get => _micNs.Mode; set => _micNs.Mode = value; }
    public bool MicLimiting => _micLim.MinGain < 0.99f;
    public bool MixLimiting => _mixLim.MinGain < 0.99f;

    /// <summary>
    /// Processes one block in place.
    /// Signal flow: mic → AEC(ref = raw sys stem) → NS → GAIN → limit;
    /// sys → GAIN → delay(AEC + NS latency) → limit; mix = limited sum.
    /// </summary>
    /// <param name="mix">receives the level-corrected sum.</param>
    public void Process(float[] sys, float[] mic, float[] mix, int frames)
    {
        // AsSpan throws if a buffer holds fewer than frames × 2 samples.
        var micStem = mic.AsSpan(0, frames * 2);
        var sysStem = sys.AsSpan(0, frames * 2);
        var mixStem = mix.AsSpan(0, frames * 2);

        // Grows to twice the block so slightly larger blocks don't reallocate.
        if (_reference.Length < frames * 2) _reference = new float[frames * 4];
        sysStem.CopyTo(_reference);   // reference taken before the system gain
        // The copy keeps the reference unaffected by the in-place system processing below.
        _aec.Process(micStem, _reference.AsSpan(0, frames * 2), frames);
        // Noise suppression runs after echo cancellation, on the echo-reduced mic.
        _micNs.Process(micStem, frames);
        MicGain.Process(micStem, frames);
        _micLim.Process(micStem, frames);
        SystemGain.Process(sysStem, frames);
        _sysNsDelay.Process(sysStem, frames);
        _sysLim.Process(sysStem, frames);

        // Both inputs are limited and 2992 frames behind input at this point; the mix limiter adds
        // 240 more.
        for (int i = 0; i < frames * 2; i++) mixStem[i] = sysStem[i] + micStem[i];
        _mixLim.Process(mixStem, frames);

        // Delay the stems by the mix limiter's lookahead so stems and mix share one timebase.
        _sepSysDelay.Process(sysStem, frames);
        _sepMicDelay.Process(micStem, frames);
    }

    /// <summary>
    /// Matches the mix limiter's 240-frame lookahead, so all three outputs end 3232 frames (≈67 ms)
    /// behind input.
    /// </summary>
    private readonly DelayLine _sepSysDelay = new(Limiter.Lookahead);
    private readonly DelayLine _sepMicDelay = new(Limiter.Lookahead);
}
