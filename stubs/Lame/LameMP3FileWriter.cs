// Stand-in for NAudio.Lame, which is not served: the members Mp3TrackWriter calls, encoding IEEE
// float samples to MP3 through Debian's libmp3lame (libmp3lame.so.0).
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.Lame;

public enum MPEGMode { JointStereo = 1, Mono = 3 }

/// <summary>The VBR presets; the value is LAME's VBR quality (0 best … 9 smallest).</summary>
public enum LAMEPreset { V2 = 2, V5 = 5 }

public class LameConfig
{
    public MPEGMode Mode { get; set; } = MPEGMode.JointStereo;
    public bool WriteVBRTag { get; set; }
    /// <summary>Constant bitrate in kbit/s, used where no preset is set.</summary>
    public int? BitRate { get; set; }
    public LAMEPreset? Preset { get; set; }
}

/// <summary>
/// Unlike NAudio.Lame's LameMP3FileWriter, which derives from Stream, this class is only
/// IDisposable and offers nothing beyond the constructor, Write and Dispose.
/// </summary>
public class LameMP3FileWriter : IDisposable
{
    private const string Lib = "libmp3lame.so.0";
    [DllImport(Lib)] private static extern nint lame_init();
    [DllImport(Lib)] private static extern int lame_set_in_samplerate(nint gfp, int rate);
    [DllImport(Lib)] private static extern int lame_set_num_channels(nint gfp, int channels);
    [DllImport(Lib)] private static extern int lame_set_mode(nint gfp, int mode);
    [DllImport(Lib)] private static extern int lame_set_brate(nint gfp, int kbps);
    [DllImport(Lib)] private static extern int lame_set_VBR(nint gfp, int vbrMode);
    [DllImport(Lib)] private static extern int lame_set_VBR_q(nint gfp, int quality);
    [DllImport(Lib)] private static extern int lame_set_bWriteVbrTag(nint gfp, int write);
    [DllImport(Lib)] private static extern int lame_init_params(nint gfp);
    [DllImport(Lib)] private static extern int lame_encode_buffer_ieee_float(nint gfp, float[] left, float[] right, int samples, byte[] mp3, int size);
    [DllImport(Lib)] private static extern int lame_encode_buffer_interleaved_ieee_float(nint gfp, float[] pcm, int samples, byte[] mp3, int size);
    [DllImport(Lib)] private static extern int lame_encode_flush(nint gfp, byte[] mp3, int size);
    [DllImport(Lib)] private static extern nuint lame_get_lametag_frame(nint gfp, byte[] buffer, nuint size);
    [DllImport(Lib)] private static extern int lame_close(nint gfp);

    private const int VbrOff = 0, VbrDefault = 4;

    private readonly Stream _out;
    private readonly long _start;
    private readonly int _channels;
    private readonly bool _vbrTag;
    private nint _lame;
    private float[] _pcm = [];
    private byte[] _mp3 = new byte[8192];

    public LameMP3FileWriter(Stream outStream, WaveFormat format, LameConfig config)
    {
        _out = outStream;
        _start = outStream.Position;
        _channels = format.Channels;
        _vbrTag = config.WriteVBRTag;
        _lame = lame_init();
        if (_lame == 0) throw new InvalidOperationException("lame_init failed");
        lame_set_in_samplerate(_lame, format.SampleRate);
        lame_set_num_channels(_lame, _channels);
        lame_set_mode(_lame, (int)(_channels == 1 ? MPEGMode.Mono : config.Mode));
        if (config.Preset is { } preset)
        {
            lame_set_VBR(_lame, VbrDefault);
            lame_set_VBR_q(_lame, (int)preset);
        }
        else
        {
            lame_set_VBR(_lame, VbrOff);
            lame_set_brate(_lame, config.BitRate!.Value);
        }
        lame_set_bWriteVbrTag(_lame, _vbrTag ? 1 : 0);
        if (lame_init_params(_lame) < 0)
        {
            lame_close(_lame);
            throw new ArgumentException("LAME rejected the configuration.", nameof(config));
        }
    }

    /// <summary>Encodes <paramref name="count"/> bytes of interleaved IEEE float samples.</summary>
    public void Write(byte[] buffer, int offset, int count)
    {
        // This stub takes the bytes as 32-bit floats whatever the WaveFormat's encoding says,
        // while NAudio.Lame also accepts 16-bit PCM input.
        int samples = count / sizeof(float);
        int frames = samples / _channels;
        if (_pcm.Length < samples) _pcm = new float[samples];
        Buffer.BlockCopy(buffer, offset, _pcm, 0, frames * _channels * sizeof(float));
        // LAME's worst case: 1.25 × samples + 7200 bytes.
        int size = frames * 5 / 4 + 7200;
        if (_mp3.Length < size) _mp3 = new byte[size];
        int n = _channels == 1
            ? lame_encode_buffer_ieee_float(_lame, _pcm, _pcm, frames, _mp3, _mp3.Length)
            : lame_encode_buffer_interleaved_ieee_float(_lame, _pcm, frames, _mp3, _mp3.Length);
        if (n < 0) throw new IOException($"LAME encoding failed ({n}).");
        _out.Write(_mp3, 0, n);
    }

    public void Dispose()
    {
        if (_lame == 0) return;
        int n = lame_encode_flush(_lame, _mp3, _mp3.Length);
        if (n > 0) _out.Write(_mp3, 0, n);
        if (_vbrTag)
        {
            // The first frame was a placeholder; the tag with the final counts goes in its place.
            var tag = new byte[2880];
            int len = (int)lame_get_lametag_frame(_lame, tag, (nuint)tag.Length);
            if (len > 0)
            {
                long end = _out.Position;
                _out.Position = _start;
                _out.Write(tag, 0, len);
                _out.Position = end;
            }
        }
        _out.Flush();
        lame_close(_lame);
        _lame = 0;
    }
}
