/*
 * Checks the file writers at byte level: a 24-bit stereo WAV's header and sample scaling, a 16-bit
 * writer folding stereo input to mono, refusal to write over an existing file, and how FileNaming
 * numbers and cleans names. Each test writes into a temporary folder that Dispose deletes.
 */
using System.Buffers.Binary;
using EvvaZa.Core.Output;
using EvvaZa.Core.Recording;

namespace EvvaZa.Core.Tests;

public sealed class OutputTests : IDisposable
{
    private readonly string _dir = TestAudio.NewFolder();

    [Fact]
    public void Wav_header_and_pcm24_samples()
    {
        string path = Path.Combine(_dir, "a.wav");
        using (var w = OutputFormat.Wav24.CreateWriter(path, 2))
            w.Write(new[] { 0.5f, -1f, 2f, 0f }, 2);

        var b = File.ReadAllBytes(path);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(b, 0, 4));
        Assert.Equal(36 + 12, BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(4)));
        Assert.Equal(1, BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(20)));
        Assert.Equal(2, BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(22)));
        Assert.Equal(48000, BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(24)));
        Assert.Equal(48000 * 6, BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(28)));
        Assert.Equal(24, BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(34)));
        Assert.Equal(12, BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(40)));
        // Rebuilds a little-endian 24-bit sample; the sbyte cast sign-extends its top byte.
        int S24(int o) => (b[o] | b[o + 1] << 8 | (sbyte)b[o + 2] << 16);
        // Full scale is ±8388607: 0.5 lands at 4194304, -1 at -8388607, and 2 is clipped to
        // 8388607.
        Assert.Equal([4194304, -8388607, 8388607, 0], new[] { 44, 47, 50, 53 }.Select(S24));
    }

    [Fact]
    public void Mono_pcm16_averages_both_channels_within_the_dither()
    {
        string path = Path.Combine(_dir, "m.wav");
        using (var w = OutputFormat.Wav16.CreateWriter(path, 1))
            w.Write(new[] { 0.25f, 0.75f, -1f, -1f }, 2);

        var b = File.ReadAllBytes(path);
        Assert.Equal(44 + 4, b.Length);
        // (0.25 + 0.75) / 2 = 0.5 gives about 16383, with a margin for dither; the second frame
        // averages to full negative scale.
        Assert.InRange(BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(44)), 16382, 16385);
        Assert.InRange(BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(46)), -32768, -32766);
    }

    [Fact]
    public void A_writer_never_overwrites_an_existing_file()
    {
        string path = Path.Combine(_dir, "taken.mp3");
        File.WriteAllText(path, "x");
        Assert.Throws<IOException>(() => OutputFormat.Mp3High.CreateWriter(path, 2));
        Assert.Equal("x", File.ReadAllText(path));
    }

    [Fact]
    public void File_names_skip_taken_sets_and_lose_typed_extensions()
    {
        File.WriteAllText(Path.Combine(_dir, "talk ч1 - mic.wav"), "");
        var paths = FileNaming.BuildSet(_dir, "talk", "ч", 1, ["", " - mic"], ".wav");
        // The taken mic name moves the whole set to (2), even though the plain name is free, so
        // both files of a take keep matching names.
        Assert.Equal(["talk ч1 (2).wav", "talk ч1 (2) - mic.wav"], paths.Select(Path.GetFileName));

        Assert.Equal(["talk.mp3"], FileNaming.BuildSet(_dir, "talk", null, 1, [""], ".mp3").Select(Path.GetFileName));
        // Slashes become underscores, and trailing dots, spaces and audio extensions go, whatever
        // their case.
        Assert.Equal("a_b", FileNaming.Sanitize("a/b.MP3.wav. "));
        Assert.Equal("2026-03-04 14-05-09", FileNaming.Default(new DateTime(2026, 3, 4, 14, 5, 9)));
    }

    public void Dispose() => Directory.Delete(_dir, true);
}
