/*
 * Drives the recording engine end to end: each test points it at a folder of WAV files acting as
 * devices, records for a stretch of wall-clock time, then measures tones in the written files. An
 * amplitude between 0.1 and 1 means a source is present, and under 0.01 means it is absent. The
 * tests cover track layout, MP3, splitting, write failure, clock drift, device switching, pause
 * and silent sources. Durations are real time, so the assertion ranges leave room for scheduling.
 */
using EvvaZa.Core.Audio;
using EvvaZa.Core.Dsp;
using EvvaZa.Core.Output;
using EvvaZa.Core.Recording;
using NAudio.Wave;
using static EvvaZa.Core.Tests.TestAudio;

namespace EvvaZa.Core.Tests;

public sealed class RecordingTests : IDisposable
{
    private readonly string _out = NewFolder();
    /// <summary>
    /// Kept in a field so that Dispose shuts the engine down even when an assertion fails first.
    /// </summary>
    private RecordingEngine? _engine;
    /// <summary>PCM16 silence carries ±1 LSB of dither.</summary>
    private const float Dither = 2.5f / 32768;

    private RecordingEngine StartEngine(string devices)
    {
        // The engine reads the device folder from this process-wide variable, so it has to be set
        // before the engine is built.
        Environment.SetEnvironmentVariable("STANDIN_AUDIO_DEVICES", devices);
        _engine = new RecordingEngine();
        _engine.Start();
        return _engine;
    }

    private IReadOnlyList<string> Record(RecordingEngine engine, RecordingOptions options, double seconds)
    {
        engine.StartRecording(options);
        // The length of a take follows elapsed real time, not a frame count.
        Thread.Sleep(TimeSpan.FromSeconds(seconds));
        return engine.StopRecording();
    }

    private RecordingOptions Options(OutputFormat format, bool mixed = true, bool separate = true) => new()
    {
        Folder = _out, BaseName = "take", Format = format, Mixed = mixed, Separate = separate,
    };

    [Fact]
    public void Mixed_and_separate_wav_hold_each_source_on_its_track()
    {
        var engine = StartEngine(Devices());
        var files = Record(engine, Options(OutputFormat.Wav16), 1.5);

        Assert.True(engine.SystemTrack.IsActive && engine.MicTrack.IsActive);
        // The files come back as mix, system, then microphone, and the indexes below rely on that
        // order.
        Assert.Equal(["take.wav", "take - система.wav", "take - микрофон.wav"], files.Select(Path.GetFileName));
        var (mix, sys, mic) = (ReadWav(files[0]), ReadWav(files[1]), ReadWav(files[2]));
        var (mixRight, sysRight) = (ReadWav(files[0], 1), ReadWav(files[1], 1));
        // The mic device is mono at 44.1 kHz, yet its 1 kHz tone is measured at 48 kHz, so it has
        // to have been resampled; the right-channel checks show left and right stay apart.
        Assert.InRange(Amplitude(mix, SystemHz), 0.1, 1); Assert.InRange(Amplitude(mix, MicHz), 0.1, 1);
        Assert.InRange(Amplitude(mixRight, SystemRightHz), 0.1, 1); Assert.InRange(Amplitude(mixRight, SystemHz), 0, 0.01);
        Assert.InRange(Amplitude(sys, SystemHz), 0.1, 1); Assert.InRange(Amplitude(sys, SystemRightHz), 0, 0.01);
        Assert.InRange(Amplitude(sysRight, SystemRightHz), 0.1, 1); Assert.InRange(Amplitude(sysRight, SystemHz), 0, 0.01);
        Assert.InRange(Amplitude(sys, MicHz), 0, 0.01);
        Assert.InRange(Amplitude(mic, MicHz), 0.1, 1); Assert.InRange(Amplitude(mic, SystemHz), 0, 0.01);
    }

    [Fact]
    public void Mp3_tracks_hold_each_source()
    {
        var engine = StartEngine(Devices());
        // With the mix off only system and mic remain; MP3 coding noise gets a looser 0.02 for
        // absent tones.
        var files = Record(engine, Options(OutputFormat.Mp3Medium, mixed: false), 1.5);

        Assert.Equal(["take - система.mp3", "take - микрофон.mp3"], files.Select(Path.GetFileName));
        var (sys, mic) = (ReadMp3(files[0]), ReadMp3(files[1]));
        Assert.InRange(Amplitude(sys, SystemHz), 0.1, 1); Assert.InRange(Amplitude(sys, MicHz), 0, 0.02);
        Assert.InRange(Amplitude(ReadMp3(files[0], 1), SystemRightHz), 0.1, 1);
        Assert.InRange(Amplitude(mic, MicHz), 0.1, 1); Assert.InRange(Amplitude(mic, SystemHz), 0, 0.02);
    }

    [Fact]
    public void Split_by_time_cuts_numbered_parts()
    {
        var engine = StartEngine(Devices());
        var options = new RecordingOptions
        {
            Folder = _out, BaseName = "take", Format = OutputFormat.Wav16,
            Split = SplitMode.ByTime, SplitEvery = TimeSpan.FromSeconds(1),
        };
        // A part every second over 1.6 s gives two parts, the first exactly one second, 48000
        // frames.
        var files = Record(engine, options, 1.6);

        Assert.Equal(["take ч1.wav", "take ч2.wav"], files.Select(Path.GetFileName));
        Assert.Equal(48000, ReadWav(files[0]).Length);
    }

    [Fact]
    public void Split_by_size_keeps_each_part_under_the_size()
    {
        var engine = StartEngine(Devices());
        var options = new RecordingOptions
        {
            Folder = _out, BaseName = "take", Format = OutputFormat.Wav16,
            Split = SplitMode.BySize, SplitSizeBytes = 256 * 1024,
        };
        // 16-bit stereo at 48 kHz is 192000 bytes a second, so a 262144-byte part fills after
        // about 1.37 s, and 2 s makes two parts.
        var files = Record(engine, options, 2);

        Assert.Equal(["take ч1.wav", "take ч2.wav"], files.Select(Path.GetFileName));
        // The lower bound shows the part was filled close to the limit rather than cut early.
        Assert.InRange(new FileInfo(files[0]).Length, 200 * 1024, 256 * 1024);
    }

    [Fact]
    public void A_failed_write_raises_RecordingFailed_and_the_engine_records_on()
    {
        var engine = StartEngine(Devices());
        string folder = Path.Combine(_out, "gone");
        Exception? failure = null;
        engine.RecordingFailed += ex => failure = ex;
        engine.StartRecording(new RecordingOptions
        {
            Folder = folder, BaseName = "take", Format = OutputFormat.Wav16,
            Split = SplitMode.ByTime, SplitEvery = TimeSpan.FromSeconds(1),
        });
        // The next part can't open.
        Directory.Delete(folder, true);

        // The failure arrives through the event and ends the recording, but the engine runs on, as
        // the next take proves.
        Assert.True(SpinWait.SpinUntil(() => failure is not null, 5000));
        Assert.False(engine.IsRecording);
        var files = Record(engine, Options(OutputFormat.Wav16, separate: false), 1.2);
        Assert.InRange(Amplitude(ReadWav(files.Single()), SystemHz), 0.1, 1);
    }

    [Fact]
    public void A_drifting_device_records_without_a_jump()
    {
        // Its clock runs 1 % slow: the write position would fall 50 ms behind the clock in 5 s.
        Environment.SetEnvironmentVariable("STANDIN_AUDIO_CLOCK", "0.99");
        var engine = StartEngine(Devices());
        // Mixed is off, so the first file is the system track.
        var sys = ReadWav(Record(engine, Options(OutputFormat.Wav24, mixed: false), 6)[0]);

        // A tone keeps x[n+1] = 2cos(w)x[n] - x[n-1], so a hole or a cut shows as a large residue.
        double c = 2 * Math.Cos(2 * Math.PI * SystemHz / 48000), worst = 0;
        // Starting one second in leaves out the time before the sync settles.
        for (int i = 48000; i < sys.Length - 1; i++)
            worst = Math.Max(worst, Math.Abs(sys[i + 1] - c * sys[i] + sys[i - 1]));
        Assert.True(worst < 0.01, $"a jump of {worst:0.000}");
        // Played on the clock, the slow device's tone is 1 % low.
        Assert.InRange(Amplitude(sys, SystemHz * 0.99), 0.1, 1);
        // The sync figure settles at the 10 ms left alone plus 1 s of the 1 % drift.
        Assert.InRange(engine.SystemCapture.OffsetMs, 15, 25);
    }

    [Fact]
    public void A_source_that_follows_the_default_moves_to_the_new_default()
    {
        string devices = Devices();
        var engine = StartEngine(devices);
        // Named to sort first, it becomes the default output.
        WriteTone(Path.Combine(_out, "new.wav"), new WaveFormat(48000, 16, 2), 10, OtherSystemHz);
        File.Move(Path.Combine(_out, "new.wav"), Path.Combine(devices, "render-a.wav"));
        // Gives the engine time to pick up the new default before the take starts.
        Thread.Sleep(1000);
        var files = Record(engine, Options(OutputFormat.Wav16, mixed: false), 1.2);

        var sys = ReadWav(files[0]);
        Assert.InRange(Amplitude(sys, OtherSystemHz), 0.1, 1);
        Assert.InRange(Amplitude(sys, SystemHz), 0, 0.01);
    }

    [Fact]
    public void Time_spent_paused_is_not_written()
    {
        var engine = StartEngine(Devices());
        engine.StartRecording(Options(OutputFormat.Wav16, separate: false));
        Thread.Sleep(700);
        engine.SetPaused(true);
        Thread.Sleep(1000);
        engine.SetPaused(false);
        Thread.Sleep(700);
        var files = engine.StopRecording();

        // 700 + 700 ms were recorded around a 1000 ms pause; writing the pause would give about
        // 2.4 s, far above 1.7.
        double seconds = ReadWav(files.Single()).Length / 48000.0;
        Assert.InRange(seconds, 1.2, 1.7);
    }

    [Fact]
    public void A_microphone_set_off_records_silence()
    {
        var engine = StartEngine(Devices());
        engine.SetMicDevice(CaptureSource.OffId);
        // The device closes on the thread pool; what it captured before has to pass the read lag
        // and the processing first.
        Assert.True(SpinWait.SpinUntil(() => !engine.MicTrack.IsActive, 5000));
        Thread.Sleep(600);
        var files = Record(engine, Options(OutputFormat.Wav16, mixed: false), 1.2);

        // With the mix off, files[1] is the mic track, which may hold dither and nothing louder.
        Assert.InRange(ReadWav(files[1]).Max(MathF.Abs), 0, Dither);
        Assert.InRange(Amplitude(ReadWav(files[0]), SystemHz), 0.1, 1);
    }

    [Fact]
    public void An_unplugged_microphone_records_silence_and_records_again_when_plugged_back()
    {
        string devices = Devices(), mic = Path.Combine(devices, "capture-mic.wav"), away = Path.Combine(_out, "mic.wav");
        var engine = StartEngine(devices);
        engine.SetMicDevice("capture-mic.wav");
        Thread.Sleep(600);
        // Moving the file out unplugs the microphone, and moving it back plugs it in again.
        File.Move(mic, away);
        Assert.True(SpinWait.SpinUntil(() => !engine.MicTrack.IsActive, 5000));
        Thread.Sleep(600);
        var unplugged = Record(engine, Options(OutputFormat.Wav16, mixed: false), 1.2);
        File.Move(away, mic);
        Assert.True(SpinWait.SpinUntil(() => engine.MicTrack.IsActive, 5000));
        // As after unplugging, the wait lets the take begin with audio from the returned device.
        Thread.Sleep(600);
        var pluggedBack = Record(engine, Options(OutputFormat.Wav16, mixed: false), 1.2);

        Assert.InRange(ReadWav(unplugged[1]).Max(MathF.Abs), 0, Dither);
        Assert.InRange(Amplitude(ReadWav(pluggedBack[1]), MicHz), 0.1, 1);
    }

    [Fact]
    public void Choosing_another_output_device_records_that_device()
    {
        var engine = StartEngine(Devices());
        // render-usb plays 660 Hz on both channels, so that tone must replace the default's 440
        // Hz.
        engine.SetSystemDevice("render-usb.wav");
        Thread.Sleep(600);
        var files = Record(engine, Options(OutputFormat.Wav16, mixed: false), 1.2);

        var sys = ReadWav(files[0]);
        Assert.InRange(Amplitude(sys, OtherSystemHz), 0.1, 1);
        Assert.InRange(Amplitude(sys, SystemHz), 0, 0.01);
    }

    [Fact]
    public void Without_devices_it_records_silence()
    {
        // An empty folder means there are no devices at all.
        var engine = StartEngine(NewFolder());
        var files = Record(engine, Options(OutputFormat.Wav16), 1.0);

        Assert.False(engine.SystemTrack.IsActive || engine.MicTrack.IsActive);
        Assert.Equal(3, files.Count);
        // Even with no source, all three files are written in time: over 24000 frames, half a
        // second, with nothing above dither.
        Assert.All(files.Select(f => ReadWav(f)), x => Assert.True(x.Length > 24000 && x.Max(MathF.Abs) < Dither));
    }

    [Fact]
    public void Peaks_and_mic_tap_follow_the_processed_sources()
    {
        var engine = StartEngine(Devices());
        int tapped = 0;
        float tapPeak = 0;
        // The tap gets each block of processed mic audio as interleaved stereo, so frames * 2
        // samples are scanned.
        engine.MicTap = (mic, frames) =>
        {
            tapped += frames;
            for (int i = 0; i < frames * 2; i++) tapPeak = MathF.Max(tapPeak, MathF.Abs(mic[i]));
        };
        Thread.Sleep(1000);

        var peaks = engine.TakeOutputPeaks();
        // Each output peak should sit near the 0.3 level that the device files play at.
        Assert.All(peaks, p => Assert.InRange(p, 0.2f, 0.35f));
        Assert.True(tapped > 24000 && tapPeak > 0.2f);

        // Silenced, the sources' peaks fall to nothing once the louder ones have been taken.
        engine.Processing.SystemGain.ManualDb = engine.Processing.MicGain.ManualDb = GainStage.MinDb;
        Thread.Sleep(1000);
        // Discards the peaks gathered while the gains were still ramping down.
        engine.TakeOutputPeaks();
        Thread.Sleep(300);
        Assert.All(engine.TakeOutputPeaks(), p => Assert.Equal(0f, p));
    }

    public void Dispose()
    {
        // The variable is process-wide, so the drift test's clock is cleared before the next test.
        Environment.SetEnvironmentVariable("STANDIN_AUDIO_CLOCK", null);
        _engine?.Dispose();
        Directory.Delete(_out, true);
    }
}
