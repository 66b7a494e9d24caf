/*
 * Extension methods that map an OutputFormat to its file extension, an approximate bitrate and a
 * track writer.
 */
namespace EvvaZa.Core.Output;

public static class OutputFormatInfo
{
    public static bool IsWav(this OutputFormat f) => f is OutputFormat.Wav16 or OutputFormat.Wav24;
    public static string Extension(this OutputFormat f) => f.IsWav() ? ".wav" : ".mp3";

    /// <summary>Примерный размер потока (кбит/с на все каналы), по нему оцениваются лимиты разделения.</summary>
    public static int ApproxKbps(this OutputFormat f, int channels) => f switch
    {
        OutputFormat.Wav16 => 768 * channels,
        OutputFormat.Wav24 => 1152 * channels,
        OutputFormat.Mp3High => channels == 1 ? 160 : 320,
        OutputFormat.Mp3Medium => channels == 1 ? 110 : 190,
        _ => channels == 1 ? 75 : 130,
    };

    /// <summary>
    /// Wav16 and Wav24 go to WavTrackWriter with the matching sample width; every other value
    /// becomes an MP3 writer that receives the format itself.
    /// </summary>
    public static ITrackWriter CreateWriter(this OutputFormat f, string path, int channels) => f switch
    {
        OutputFormat.Wav16 => new WavTrackWriter(path, channels, WavSampleFormat.Pcm16),
        OutputFormat.Wav24 => new WavTrackWriter(path, channels, WavSampleFormat.Pcm24),
        _ => new Mp3TrackWriter(path, channels, f),
    };
}
