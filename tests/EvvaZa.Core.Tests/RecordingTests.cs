using EvvaZa.Core.Audio;
using EvvaZa.Core.Output;
using EvvaZa.Core.Recording;
using static EvvaZa.Core.Tests.TestAudio;

namespace EvvaZa.Core.Tests;

public sealed class RecordingTests : IDisposable
{
    private readonly string _out = NewFolder();
    private RecordingEngine? _engine;
    /// <summary>PCM16 silence carries ±1 LSB of dither.</summary>
    private const float Dither = 2.5f / 32768;

    private RecordingEngine StartEngine(string devices)
    {
        Environment.SetEnvironmentVariable("STANDIN_AUDIO_DEVICES", devices);
        _engine = new RecordingEngine();
        _engine.Start();
        return _engine;
    }

    private IReadOnlyList<string> Record(RecordingEngine engine, RecordingOptions options, double seconds)
    {
        engine.StartRecording(options);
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

        Assert.Equal(["take.wav", "take - система.wav", "take - микрофон.wav"], files.Select(Path.GetFileName));
        var (mix, sys, mic) = (ReadWav(files[0]), ReadWav(files[1]), ReadWav(files[2]));
        Assert.InRange(Amplitude(mix, SystemHz), 0.1, 1); Assert.InRange(Amplitude(mix, MicHz), 0.1, 1);
        Assert.InRange(Amplitude(sys, SystemHz), 0.1, 1); Assert.InRange(Amplitude(sys, MicHz), 0, 0.01);
        Assert.InRange(Amplitude(mic, MicHz), 0.1, 1); Assert.InRange(Amplitude(mic, SystemHz), 0, 0.01);
    }

    [Fact]
    public void Mp3_tracks_hold_each_source()
    {
        var engine = StartEngine(Devices());
        var files = Record(engine, Options(OutputFormat.Mp3Medium, mixed: false), 1.5);

        Assert.Equal(["take - система.mp3", "take - микрофон.mp3"], files.Select(Path.GetFileName));
        var (sys, mic) = (ReadMp3(files[0]), ReadMp3(files[1]));
        Assert.InRange(Amplitude(sys, SystemHz), 0.1, 1); Assert.InRange(Amplitude(sys, MicHz), 0, 0.02);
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
        var files = Record(engine, options, 1.6);

        Assert.Equal(["take ч1.wav", "take ч2.wav"], files.Select(Path.GetFileName));
        Assert.Equal(48000, ReadWav(files[0]).Length);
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

        Assert.True(engine.MicOff);
        Assert.InRange(ReadWav(files[1]).Max(MathF.Abs), 0, Dither);
        Assert.InRange(Amplitude(ReadWav(files[0]), SystemHz), 0.1, 1);
    }

    [Fact]
    public void Choosing_another_output_device_records_that_device()
    {
        var engine = StartEngine(Devices());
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
        var engine = StartEngine(NewFolder());
        var files = Record(engine, Options(OutputFormat.Wav16), 1.0);

        Assert.False(engine.SystemTrack.IsActive || engine.MicTrack.IsActive);
        Assert.Equal(3, files.Count);
        Assert.All(files.Select(ReadWav), x => Assert.True(x.Length > 24000 && x.Max(MathF.Abs) < Dither));
    }

    [Fact]
    public void Peaks_and_mic_tap_follow_the_processed_sources()
    {
        var engine = StartEngine(Devices());
        int tapped = 0;
        float tapPeak = 0;
        engine.MicTap = (mic, frames) =>
        {
            tapped += frames;
            for (int i = 0; i < frames * 2; i++) tapPeak = MathF.Max(tapPeak, MathF.Abs(mic[i]));
        };
        Thread.Sleep(1000);

        var peaks = engine.TakeOutputPeaks();
        Assert.All(peaks, p => Assert.InRange(p, 0.2f, 0.35f));
        Assert.True(tapped > 24000 && tapPeak > 0.2f);
        Assert.All(engine.TakeOutputPeaks(), p => Assert.True(p < 0.35f));
    }

    public void Dispose()
    {
        _engine?.Dispose();
        Directory.Delete(_out, true);
    }
}
