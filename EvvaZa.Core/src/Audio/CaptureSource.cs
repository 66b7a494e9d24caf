using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using EvvaZa.Core.Windows;

namespace EvvaZa.Core.Audio;

/// <summary>
/// Captures one endpoint into its track: System = WASAPI loopback of an output device,
/// Microphone = a capture device. A null id follows the Windows default, <see cref="OffId"/> captures
/// nothing. Every packet becomes 48 kHz interleaved stereo float and is written where it belongs
/// on the clock. A missing or failing device leaves the track inactive and silent.
///
/// Packets are written one after another from a running position, and the device's clock drifts
/// from the system's, so that position moves off the clock. Each packet's offset (where its
/// arrival says it starts, less the running position) is smoothed over <see cref="SmoothSeconds"/>.
/// Within <see cref="SteadyFrames"/> it is left as it is (arrival jitter, a late first packet);
/// past that, the resampler, used for every rate, makes a little more or less output, to take up
/// the excess in about <see cref="CatchUpSeconds"/>: a small, gliding change of rate instead of a
/// jump. Only a real gap or stall (past <see cref="ResyncFrames"/>) puts the position back on the
/// clock.
/// </summary>
public sealed class CaptureSource : IDisposable
{
    /// <summary>Device id that means "don't record this source".</summary>
    public const string OffId = "off";

    /// <summary>
    /// Packet times come from their arrival; an offset past this many frames from the running write
    /// position (a gap, a stall) puts the position back on the clock.
    /// </summary>
    private const int ResyncFrames = AudioClock.SampleRate / 20;
    /// <summary>An offset within 10 ms is left as it is, so arrival jitter never bends the pitch.</summary>
    private const int SteadyFrames = AudioClock.SampleRate / 100;
    /// <summary>
    /// The excess closes at 1/CatchUpSeconds of itself a second: a real clock's 100 ppm holds it
    /// near 5 frames, and the change of rate stays under ResyncFrames / CatchUpSeconds (5 %), as
    /// a larger offset is a gap.
    /// Smoothing over a quarter of it keeps the loop from overshooting.
    /// </summary>
    private const double CatchUpSeconds = 1, SmoothSeconds = CatchUpSeconds / 4;

    private readonly SourceKind _kind;
    private readonly SourceTrack _track;
    private readonly object _gate = new();
    private string? _deviceId;
    private MMDevice? _device;
    private WasapiCapture? _capture;
    private BufferedWaveProvider? _input;
    private ISampleProvider? _converted;
    private WdlResampler? _resampler;
    private float[] _native = new float[AudioClock.SampleRate];
    private float[] _out = new float[AudioClock.SampleRate];
    private long _writeFrame;
    /// <summary>Smoothed offset of the clock from the write position, in frames.</summary>
    private double _offset;
    private bool _synced, _disposed;
    private int _restartQueued;

    public CaptureSource(SourceKind kind, SourceTrack track, string? deviceId)
    {
        _kind = kind;
        _track = track;
        _deviceId = deviceId;
    }

    public bool FollowsDefault => _deviceId is null;
    public bool IsOff => _deviceId == OffId;
    /// <summary>Channel count of the open device, 0 while none is open.</summary>
    public int NativeChannels { get; private set; }
    /// <summary>How far the samples sit from where the clock puts them: the smoothed offset, in ms.</summary>
    public double OffsetMs => Math.Abs(_offset) * 1000 / AudioClock.SampleRate;

    public void Start()
    {
        lock (_gate) Open();
    }

    /// <summary>Reopens the device on the thread pool, so notification threads never wait for it.</summary>
    public void RequestRestart()
    {
        if (Interlocked.Exchange(ref _restartQueued, 1) == 1) return;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            Interlocked.Exchange(ref _restartQueued, 0);
            lock (_gate)
            {
                if (_disposed) return;
                Close();
                Open();
            }
        });
    }

    public void SetDevice(string? id)
    {
        _deviceId = id;
        RequestRestart();
    }

    private void Open()
    {
        if (IsOff || _disposed) return;
        try
        {
            Mta.Run(() =>
            {
                using var enumerator = new MMDeviceEnumerator();
                var flow = _kind == SourceKind.System ? DataFlow.Render : DataFlow.Capture;
                _device = _deviceId is null ? enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia) : enumerator.GetDevice(_deviceId);
                var capture = _kind == SourceKind.System ? new WasapiLoopbackCapture(_device) : new WasapiCapture(_device);
                _capture = capture;
                // Shared-mode WASAPI delivers WAVE_FORMAT_EXTENSIBLE; the converters take the plain tag.
                var format = capture.WaveFormat.AsStandardWaveFormat();
                _input = new BufferedWaveProvider(format) { ReadFully = false, DiscardOnBufferOverflow = true };
                // Mono goes to both sides; of more channels the first two are kept.
                _converted = format.Channels == AudioClock.Channels
                    ? _input.ToSampleProvider()
                    : new MultiplexingSampleProvider([_input.ToSampleProvider()], AudioClock.Channels);
                // Input-driven, so each packet is resampled whole and the stream stays continuous.
                _resampler = new WdlResampler();
                // At 48 kHz only the drift is taken up, which needs no filter; one that moves
                // between the input and the output as the rate crosses 48 kHz would click.
                _resampler.SetMode(true, format.SampleRate == AudioClock.SampleRate ? 0 : 2, false);
                _resampler.SetFilterParms();
                _resampler.SetFeedMode(true);
                NativeChannels = format.Channels;
                _synced = false;
                capture.DataAvailable += (_, e) => OnData(capture, e);
                capture.RecordingStopped += (_, _) => { if (ReferenceEquals(_capture, capture)) _track.IsActive = false; };
                capture.StartRecording();
                _track.IsActive = true;
            });
        }
        catch
        {
            Close();
        }
    }

    private void OnData(WasapiCapture capture, WaveInEventArgs e)
    {
        if (!ReferenceEquals(_capture, capture) || _input is null || _converted is null || _resampler is null) return;
        long now = _track.Clock.NowFrame;
        _input.AddSamples(e.Buffer, 0, e.BytesRecorded);
        var format = _input.WaveFormat;
        int inFrames = e.BytesRecorded / format.BlockAlign;
        double excess = _offset - Math.Clamp(_offset, -SteadyFrames, SteadyFrames);
        double outRate = AudioClock.SampleRate + excess / CatchUpSeconds;
        _resampler.SetRates(format.SampleRate, outRate);
        int outFrames = (int)(inFrames * outRate / format.SampleRate) + 64;
        if (_native.Length < inFrames * 2) _native = new float[inFrames * 4];
        if (_out.Length < outFrames * 2) _out = new float[outFrames * 4];
        int frames = _converted.Read(_native, 0, inFrames * 2) / 2;
        _resampler.ResamplePrepare(frames, AudioClock.Channels, out float[] inBuffer, out int inOffset);
        Array.Copy(_native, 0, inBuffer, inOffset, frames * 2);
        frames = _resampler.ResampleOut(_out, 0, frames, outFrames, AudioClock.Channels);
        if (frames == 0) return;
        // The packet ends now; it starts its length earlier.
        long start = now - frames;
        if (!_synced || Math.Abs(start - _writeFrame) > ResyncFrames) { _writeFrame = start; _offset = 0; _synced = true; }
        else _offset += (start - _writeFrame - _offset) * Math.Min(1, frames / (AudioClock.SampleRate * SmoothSeconds));
        _track.Buffer.Write(_writeFrame, _out, frames);
        _writeFrame += frames;
    }

    private void Close()
    {
        var capture = _capture;
        _capture = null;
        _track.IsActive = false;
        NativeChannels = 0;
        try { capture?.StopRecording(); } catch { }
        try { capture?.Dispose(); } catch { }
        _device?.Dispose();
        _device = null;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            Close();
        }
    }
}
