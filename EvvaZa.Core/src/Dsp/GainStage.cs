using EvvaZa.Core.Audio;

namespace EvvaZa.Core.Dsp;

/// <summary>
/// Per-source gain with manual ramping or auto-leveling. Runs before the mix so it also
/// feeds healthy levels into the export.
/// </summary>
public sealed class GainStage
{
    public const double MinDb = -60.0, MaxDb = 30.0;

    private double _curDb;
    private bool _wasAuto;
    private double _levelDb = -20;
    private double _floorDb = -70;

    // Manual moves ramp rather than jump, and the gain is interpolated per sample across each
    // block (see Process below), so gain changes don't click in the recording.
    private const int Block = AudioClock.SampleRate / 100;   // 480 frames = 10 ms
    private const double AutoTargetDb = -20;
    private const double AutoMinDb = -6;
    private const double AutoUpDbPerSec = 6;
    private const double AutoDownDbPerSec = 20;
    private const double ManualRampDbPerSec = 120;

    public GainStage(double initialDb = 0) => _curDb = initialDb;

    public double ManualDb { get; set; }
    public bool Auto { get; set; }
    public double CurrentDb => _curDb;

    /// <param name="stereo">in-place stereo buffer</param>
    /// <param name="frames">number of frames in stereo</param>
    public void Process(Span<float> stereo, int frames)
    {
        bool auto = Auto;
        // Seeding makes the auto target equal the current gain, so switching to auto starts
        // without a jump.
        if (auto && !_wasAuto) _levelDb = AutoTargetDb - _curDb;   // seed from current output; don't re-grow
        _wasAuto = auto;

        for (int off = 0; off < frames; off += Block)
        {
            // The last block may be shorter than 480 frames.
            int end = Math.Min(Block, frames - off);
            double dt = end / (double)AudioClock.SampleRate;
            double fromDb = _curDb;
            if (auto)
            {
                double windowPow = 0;
                for (int i = off * 2; i < (off + end) * 2; i++) windowPow += stereo[i] * stereo[i];
                // Mean square of both channels; the 1e-12 floors silence at −120 dB.
                double windowDb = 10.0 * Math.Log10(windowPow / (end * 2) + 1e-12);
                // The floor drops halfway toward quieter windows and creeps up at 3 dB/s.
                _floorDb = windowDb < _floorDb ? _floorDb + (windowDb - _floorDb) * 0.5 : _floorDb + 3 * dt;
                _floorDb = Math.Max(_floorDb, -80);
                // The gain only moves on windows at least 10 dB above the floor and above −75 dB;
                // otherwise it holds.
                if (windowDb > _floorDb + 10 && windowDb > -75)
                {
                    _levelDb += (windowDb - _levelDb) * (1 - Math.Exp(-dt / 0.4));   // ~0.4s level tracking
                    // Auto gain stays within −6…+30 dB.
                    double target = Math.Clamp(AutoTargetDb - _levelDb, AutoMinDb, MaxDb);
                    // Per 10 ms block the gain moves at most +0.06 dB or −0.2 dB.
                    _curDb = target > _curDb
                        ? Math.Min(target, _curDb + AutoUpDbPerSec * dt)
                        : Math.Max(target, _curDb - AutoDownDbPerSec * dt);
                }
            }
            else
            {
                double target = Math.Clamp(ManualDb, MinDb, MaxDb);
                // 1.2 dB per 10 ms block, so going from 0 to −60 dB takes 0.5 s.
                double maxStep = ManualRampDbPerSec * dt;
                _curDb = target > _curDb ? Math.Min(target, _curDb + maxStep) : Math.Max(target, _curDb - maxStep);
            }
            float startG = DbToGain(fromDb), endG = DbToGain(_curDb);
            for (int i = 0; i < end; i++)
            {
                // The ramp reaches endG on the block's last sample, so consecutive blocks join
                // without a step.
                float mul = startG + (endG - startG) * (i + 1) / end;
                stereo[(off + i) * 2] *= mul;
                stereo[(off + i) * 2 + 1] *= mul;
            }
        }
    }

    /// <summary>
    /// At or below −60 dB the gain is exactly zero (mute).
    /// </summary>
    public static float DbToGain(double db) => db <= MinDb ? 0f : (float)Math.Pow(10, db / 20.0);
}
