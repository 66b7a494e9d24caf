using System.Buffers.Binary;
using EvvaZa.Core.Audio;

namespace EvvaZa.Core.Output;

/// <summary>
/// Streaming WAV writer with a header that is patched every few seconds. A crash or power loss
/// therefore leaves a file that is readable up to the last patch rather than an unplayable 0-length
/// shell.
///
/// PCM16 uses TPDF dither (±1 LSB) so the quantisation error is decorrelated from the signal;
/// PCM24 and float32 are also supported.
/// </summary>
public sealed class WavTrackWriter : ITrackWriter
{
    private const int HeaderBytes = 44;
    private static readonly TimeSpan HeaderInterval = TimeSpan.FromSeconds(5);

    private readonly FileStream _fs;
    private readonly WavSampleFormat _format;
    private readonly int _channels;
    private readonly int _bytesPerSample;
    private long _dataBytes;
    private byte[] _buf = new byte[64 * 1024];
    private DateTime _lastHeader = DateTime.UtcNow;
    private readonly Random _rng = new();

    public WavTrackWriter(string path, int channels, WavSampleFormat format)
    {
        Path = path;
        _channels = channels;
        _format = format;
        _bytesPerSample = format switch
        {
            WavSampleFormat.Pcm16 => 2,
            WavSampleFormat.Pcm24 => 3,
            _ => 4,
        };
        // CreateNew throws if the file already exists, so an earlier take is never overwritten.
        // FileShare.Read lets other readers open the file while it grows.
        _fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 1 << 20);
        try
        {
            WriteHeader();          // reserved space so in-place patching never moves data
            _fs.Flush();
        }
        catch
        {
            _fs.Dispose();
            throw;
        }
    }

    public string Path { get; }
    /// <summary>
    /// Includes the 44-byte header, so a fresh file reports 44.
    /// </summary>
    public long BytesWritten => HeaderBytes + _dataBytes;

    public void Write(ReadOnlySpan<float> stereo, int frames)
    {
        // Input is always interleaved stereo. need counts output bytes, e.g. 480 frames × 2
        // channels × 2 bytes (PCM16) = 3840.
        int need = frames * _channels * _bytesPerSample;
        // Doubling leaves headroom so slightly larger blocks don't reallocate every call.
        if (_buf.Length < need) _buf = new byte[need * 2];
        int o = 0;
        for (int f = 0; f < frames; f++)
        {
            if (_channels == 1)
            {
                // Mono output is the average of left and right.
                o = Put((stereo[2 * f] + stereo[2 * f + 1]) * 0.5f, o);
            }
            else
            {
                o = Put(stereo[2 * f], o);
                o = Put(stereo[2 * f + 1], o);
            }
        }
        _fs.Write(_buf, 0, o);
        _dataBytes += o;

        // The header is only refreshed from Write, so while no audio arrives the on-disk sizes
        // stay at their last patch.
        if (DateTime.UtcNow - _lastHeader > HeaderInterval)
        {
            UpdateHeader();
            _lastHeader = DateTime.UtcNow;
        }
    }

    private int Put(float v, int o)
    {
        switch (_format)
        {
            case WavSampleFormat.Pcm16:
            {
                // TPDF: sum of two uniforms, ±1 LSB triangular
                float d = (float)(_rng.NextDouble() - _rng.NextDouble());
                // Dither is added after scaling, in LSB units. The result is clamped again because
                // full scale plus dither can reach 32768.
                int s = (int)Math.Round(Math.Clamp(v, -1f, 1f) * 32767f + d);
                BinaryPrimitives.WriteInt16LittleEndian(_buf.AsSpan(o), (short)Math.Clamp(s, short.MinValue, short.MaxValue));
                return o + 2;
            }
            case WavSampleFormat.Pcm24:
            {
                int s = (int)Math.Round(Math.Clamp(v, -1f, 1f) * 8388607f);
                // Stores the low three bytes of the two's-complement value, little-endian. The
                // arithmetic shift keeps the sign in the top byte.
                _buf[o] = (byte)s;
                _buf[o + 1] = (byte)(s >> 8);
                _buf[o + 2] = (byte)(s >> 16);
                return o + 3;
            }
            default:
                BinaryPrimitives.WriteSingleLittleEndian(_buf.AsSpan(o), v);
                return o + 4;
        }
    }

    private void WriteHeader()
    {
        Span<byte> h = stackalloc byte[HeaderBytes];
        int blockAlign = _channels * _bytesPerSample;
        "RIFF"u8.CopyTo(h);
        // The RIFF size counts everything after the first 8 bytes: 36 header bytes plus the data.
        // Both sizes saturate at uint.MaxValue past 4 GiB.
        BinaryPrimitives.WriteUInt32LittleEndian(h[4..], (uint)Math.Min(uint.MaxValue, 36 + _dataBytes));
        "WAVE"u8.CopyTo(h[8..]);
        "fmt "u8.CopyTo(h[12..]);
        BinaryPrimitives.WriteInt32LittleEndian(h[16..], 16);
        // Format tag 3 is IEEE float and 1 is integer PCM.
        BinaryPrimitives.WriteInt16LittleEndian(h[20..], (short)(_format == WavSampleFormat.Float32 ? 3 : 1));
        BinaryPrimitives.WriteInt16LittleEndian(h[22..], (short)_channels);
        BinaryPrimitives.WriteInt32LittleEndian(h[24..], AudioClock.SampleRate);
        // Byte rate, e.g. 48000 × 2 channels × 2 bytes = 192000.
        BinaryPrimitives.WriteInt32LittleEndian(h[28..], AudioClock.SampleRate * blockAlign);
        BinaryPrimitives.WriteInt16LittleEndian(h[32..], (short)blockAlign);
        BinaryPrimitives.WriteInt16LittleEndian(h[34..], (short)(_bytesPerSample * 8));
        "data"u8.CopyTo(h[36..]);
        BinaryPrimitives.WriteUInt32LittleEndian(h[40..], (uint)Math.Min(uint.MaxValue, _dataBytes));
        _fs.Write(h);
    }

    private void UpdateHeader()
    {
        // Saves and restores the append position so later samples continue at the end of the data.
        long end = _fs.Position;
        _fs.Position = 0;
        WriteHeader();
        _fs.Position = end;
        // Pushes the data to the OS only, not to disk, which is enough for the file to survive a
        // process crash.
        _fs.Flush(flushToDisk: false);
    }

    public void Dispose()
    {
        // The final patch writes the exact sizes before closing.
        // The file is closed even when that last write fails.
        try { UpdateHeader(); }
        finally { _fs.Dispose(); }
    }
}
