/*
 * Encodes interleaved stereo float frames into an MP3 file through LAME. The constructor picks the
 * channel mode and quality from the format. It creates the file, failing if it already exists, and
 * wraps it in a LAME writer that takes IEEE float input at AudioClock.SampleRate. Write turns each
 * block into the track's channel count, clamps it and passes the bytes to LAME through a reusable
 * buffer. Dispose closes LAME before the file stream.
 */
using System.Runtime.InteropServices;
using NAudio.Lame;
using EvvaZa.Core.Audio;
using NAudio.Wave;

namespace EvvaZa.Core.Output;

/// <summary>
/// Запись дорожки в MP3 через LAME (NAudio.Lame). Отсчёты ограничиваются
/// диапазоном [-1, 1] и передаются кодеру как float.
/// </summary>
public sealed class Mp3TrackWriter : ITrackWriter
{
    private readonly FileStream _fs;
    private readonly LameMP3FileWriter _lame;
    private readonly int _channels;
    /// <summary>
    /// Scratch buffer reused across calls; it only grows, and then to twice the size needed, so a
    /// slightly larger next block doesn't reallocate again.
    /// </summary>
    private byte[] _buf = new byte[64 * 1024];

    public Mp3TrackWriter(string path, int channels, OutputFormat format)
    {
        Path = path;
        _channels = channels;
        var config = new LameConfig
        {
            Mode = channels == 1 ? MPEGMode.Mono : MPEGMode.JointStereo,
            WriteVBRTag = true,
        };
        switch (format)
        {
            case OutputFormat.Mp3High:
                // Constant bitrate, 160 kbps mono or 320 kbps stereo; the other branches use the
                // VBR presets V2 and V5.
                config.BitRate = channels == 1 ? 160 : 320;
                break;
            case OutputFormat.Mp3Medium:
                config.Preset = LAMEPreset.V2;
                break;
            // Any other format value lands here, including a WAV value if one were passed.
            default:
                config.Preset = LAMEPreset.V5;
                break;
        }
        // CreateNew throws if the path exists; FileShare.Read lets other processes read the
        // growing file.
        _fs = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, 64 * 1024);
        try
        {
            _lame = new LameMP3FileWriter(_fs, WaveFormat.CreateIeeeFloatWaveFormat(AudioClock.SampleRate, channels), config);
        }
        catch
        {
            // The stream is closed if LAME can't be set up, so no open handle is left behind.
            _fs.Dispose();
            throw;
        }
    }

    public string Path { get; }
    public long BytesWritten => _fs.Position;

    /// <summary>
    /// Input is always interleaved stereo, two floats per frame, whatever _channels is.
    /// </summary>
    public void Write(ReadOnlySpan<float> stereo, int frames)
    {
        // Bytes for the output block: for example 2400 stereo frames give 2400 × 2 × 4 = 19200
        // bytes, or 9600 bytes in mono.
        int need = frames * _channels * sizeof(float);
        if (_buf.Length < need) _buf = new byte[need * 2];
        var outSpan = MemoryMarshal.Cast<byte, float>(_buf.AsSpan(0, need));
        if (_channels == 1)
        {
            // mono — average of both channels, clamped
            for (int i = 0; i < frames; i++)
                outSpan[i] = Math.Clamp((stereo[i * 2] + stereo[i * 2 + 1]) * 0.5f, -1f, 1f);
        }
        else
        {
            // Stereo keeps both samples of each frame, frames × 2 values, clamped one by one.
            for (int i = 0; i < frames * 2; i++)
                outSpan[i] = Math.Clamp(stereo[i], -1f, 1f);
        }
        _lame.Write(_buf, 0, need);
    }

    /// <summary>
    /// The finally block closes the file stream even when closing LAME throws.
    /// </summary>
    public void Dispose()
    {
        try { _lame.Dispose(); } // сбрасывает LAME и дописывает финальный фрейм
        finally { _fs.Dispose(); }
    }
}
