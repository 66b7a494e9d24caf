using System.Runtime.InteropServices;
using NAudio.Wave;

namespace EvvaZa.Core.Tests;

/// <summary>Makes device folders for the Core Audio stand-in and measures tones in files.</summary>
internal static class TestAudio
{
    public static string NewFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "evvaza-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A 0.3 tone on each channel, channel c at hz[c] (the last one for the rest).</summary>
    public static void WriteTone(string path, WaveFormat format, double seconds, params double[] hz)
    {
        using var writer = new WaveFileWriter(path, format);
        int frames = (int)(seconds * format.SampleRate);
        var samples = new float[frames * format.Channels];
        for (int i = 0; i < samples.Length; i++)
        {
            double f = hz[Math.Min(i % format.Channels, hz.Length - 1)];
            samples[i] = 0.3f * MathF.Sin((float)(2 * Math.PI * f * (i / format.Channels) / format.SampleRate));
        }
        // 32-bit files here are float; WriteSample would store an extensible one as integers.
        if (format.BitsPerSample == 32) writer.Write(MemoryMarshal.AsBytes(samples.AsSpan()));
        else writer.WriteSamples(samples, 0, samples.Length);
    }

    /// <summary>
    /// A device folder with a 1 kHz mono 44.1 kHz PCM16 microphone and an output playing 440 Hz
    /// left and 550 Hz right, in the extensible float format that shared-mode WASAPI delivers;
    /// another output plays 660 Hz.
    /// </summary>
    public static string Devices(double seconds = 10)
    {
        string dir = NewFolder();
        WriteTone(Path.Combine(dir, "capture-mic.wav"), new WaveFormat(44100, 16, 1), seconds, MicHz);
        WriteTone(Path.Combine(dir, "render-speakers.wav"), new WaveFormatExtensible(48000, 32, 2), seconds, SystemHz, SystemRightHz);
        WriteTone(Path.Combine(dir, "render-usb.wav"), new WaveFormatExtensible(48000, 32, 2), seconds, OtherSystemHz);
        return dir;
    }

    public const double MicHz = 1000, SystemHz = 440, SystemRightHz = 550, OtherSystemHz = 660;

    /// <summary>One channel of a WAV file, the first unless told.</summary>
    public static float[] ReadWav(string path, int channel = 0)
    {
        using var stream = new WaveFileReader(path);
        var samples = stream.ToSampleProvider();
        return ReadChannel((buf, n) => samples.Read(buf, 0, n), samples.WaveFormat.Channels, channel);
    }

    public static float[] ReadMp3(string path, int channel = 0)
    {
        using var mp3 = new NLayer.MpegFile(path);
        return ReadChannel((buf, n) => mp3.ReadSamples(buf, 0, n), mp3.Channels, channel);
    }

    private static float[] ReadChannel(Func<float[], int, int> read, int channels, int channel)
    {
        var all = new List<float>();
        var buf = new float[4096 * channels];
        int n;
        while ((n = read(buf, buf.Length)) > 0)
            for (int i = channel; i < n; i += channels) all.Add(buf[i]);
        return all.ToArray();
    }

    /// <summary>Amplitude of the tone at hz over the second half of the samples (Goertzel).</summary>
    public static double Amplitude(float[] x, double hz, int rate = 48000)
    {
        int start = x.Length / 2, n = x.Length - start;
        double w = 2 * Math.PI * hz / rate, re = 0, im = 0;
        for (int i = 0; i < n; i++) { re += x[start + i] * Math.Cos(w * i); im -= x[start + i] * Math.Sin(w * i); }
        return 2 * Math.Sqrt(re * re + im * im) / n;
    }
}
