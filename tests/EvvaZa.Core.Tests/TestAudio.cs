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

    public static void WriteTone(string path, double hz, WaveFormat format, double seconds, float amplitude = 0.3f)
    {
        using var writer = new WaveFileWriter(path, format);
        int frames = (int)(seconds * format.SampleRate);
        var samples = new float[frames * format.Channels];
        for (int i = 0; i < samples.Length; i++)
            samples[i] = amplitude * MathF.Sin((float)(2 * Math.PI * hz * (i / format.Channels) / format.SampleRate));
        // 32-bit files here are float; WriteSample would store an extensible one as integers.
        if (format.BitsPerSample == 32) writer.Write(MemoryMarshal.AsBytes(samples.AsSpan()));
        else writer.WriteSamples(samples, 0, samples.Length);
    }

    /// <summary>
    /// A device folder with a 1 kHz mono 44.1 kHz PCM16 microphone and a 440 Hz output in the
    /// extensible float format that shared-mode WASAPI delivers; another output plays 660 Hz.
    /// </summary>
    public static string Devices(double seconds = 10)
    {
        string dir = NewFolder();
        WriteTone(Path.Combine(dir, "capture-mic.wav"), MicHz, new WaveFormat(44100, 16, 1), seconds);
        WriteTone(Path.Combine(dir, "render-speakers.wav"), SystemHz, new WaveFormatExtensible(48000, 32, 2), seconds);
        WriteTone(Path.Combine(dir, "render-usb.wav"), OtherSystemHz, new WaveFormatExtensible(48000, 32, 2), seconds);
        return dir;
    }

    public const double MicHz = 1000, SystemHz = 440, OtherSystemHz = 660;

    /// <summary>The first channel of a WAV file.</summary>
    public static float[] ReadWav(string path) => ReadFirstChannel(new WaveFileReader(path));

    public static float[] ReadMp3(string path)
    {
        using var mp3 = new NLayer.MpegFile(path);
        var all = new List<float>();
        var buf = new float[4096 * mp3.Channels];
        int n;
        while ((n = mp3.ReadSamples(buf, 0, buf.Length)) > 0)
            for (int i = 0; i < n; i += mp3.Channels) all.Add(buf[i]);
        return all.ToArray();
    }

    private static float[] ReadFirstChannel(WaveStream stream)
    {
        using (stream)
        {
            var samples = stream.ToSampleProvider();
            int ch = samples.WaveFormat.Channels;
            var all = new List<float>();
            var buf = new float[4096 * ch];
            int n;
            while ((n = samples.Read(buf, 0, buf.Length)) > 0)
                for (int i = 0; i < n; i += ch) all.Add(buf[i]);
            return all.ToArray();
        }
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
