using NAudio.CoreAudioApi;
using EvvaZa.Core.Audio;
using EvvaZa.Core.Dsp;
using EvvaZa.Core.Output;

namespace EvvaZa.Core.Recording;

/// <summary>
/// Запись: каждые 10 миллисекунд по часам определяется, сколько фреймов прошло; они
/// читаются из дорожек источников с задержкой, обрабатываются и пишутся в файлы.
/// Поддерживаются деление на части, пауза записи и проверка места на диске.
/// </summary>
public sealed class RecordingEngine : IDisposable
{
    public const int LatencyMs = 250;
    /// <summary>
    /// The read position lags the clock by this many frames, which gives capture time to fill the
    /// track buffers.
    /// </summary>
    private const int LatencyFrames = LatencyMs * AudioClock.SampleRate / 1000;

    private readonly CaptureSource _sysCapture, _micCapture;
    private readonly DeviceWatcher _watcher;
    private readonly AudioClock _clock = new();
    private readonly Thread _thread;
    private volatile bool _stop;
    private readonly object _lock = new();

    private Session? _session;
    private long _position;
    private const int ChunkFrames = 2400; // 50 мс за один шаг обработки

    /// <summary>
    /// Interleaved stereo, two floats per frame, sized for one chunk.
    /// </summary>
    private readonly float[] _sys = new float[ChunkFrames * 2];
    private readonly float[] _mic = new float[ChunkFrames * 2];
    private readonly float[] _mix = new float[ChunkFrames * 2];

    // Запись останавливается, если на диске осталось меньше
    private const long MinFreeBytes = 100L * 1024 * 1024;

    public SourceTrack SystemTrack { get; } // звук компьютера до эффектов
    public SourceTrack MicTrack { get; }    // необработанный микрофон
    public CaptureSource SystemCapture => _sysCapture;
    public CaptureSource MicCapture => _micCapture;

    private readonly object _peakLock = new();
    private readonly float[] _outPeaks = new float[4]; // sys L/R, mic L/R

    /// <summary>Максимум каждого из 4 каналов (системная пара L,R и микрофонная пара L,R) с последнего среза.</summary>
    public float[] TakeOutputPeaks()
    {
        lock (_peakLock)
        {
            // Clone and then clear, so each call returns only the peaks since the previous call.
            var r = (float[])_outPeaks.Clone();
            Array.Clear(_outPeaks);
            return r;
        }
    }

    public ProcessingChain Processing { get; } = new();

    /// <summary>Обработанные отсчёты микрофона каждого шага (стерео) и число фреймов в них.</summary>
    public Action<float[], int>? MicTap { get; set; }

    public RecordingEngine(string? systemDeviceId = null, string? micDeviceId = null)
    {
        SystemTrack = new SourceTrack("system", _clock);
        MicTrack    = new SourceTrack("mic", _clock);
        _sysCapture = new CaptureSource(SourceKind.System, SystemTrack, systemDeviceId);
        _micCapture = new CaptureSource(SourceKind.Microphone, MicTrack, micDeviceId);
        _watcher = new DeviceWatcher();
        _watcher.DefaultChanged += flow =>
        {
            // Only sources that follow the default device restart when the default changes. A
            // source pinned to an id keeps that id.
            if (flow == DataFlow.Render  && _sysCapture.FollowsDefault)  _sysCapture.RequestRestart();
            if (flow == DataFlow.Capture && _micCapture.FollowsDefault)  _micCapture.RequestRestart();
        };
        _watcher.DevicesChanged += _ =>
        {
            // Устройство могло вернуться: неактивные источники пробуют запуститься снова
            if (!SystemTrack.IsActive) _sysCapture.RequestRestart();
            if (!MicTrack.IsActive)    _micCapture.RequestRestart();
        };
        // Created here, started in Start.
        _thread = new Thread(Run) { IsBackground = true, Name = "Engine", Priority = ThreadPriority.AboveNormal };
    }

    public bool IsRecording { get { lock (_lock) return _session != null; } }
    public bool IsPaused { get; private set; }

    /// <summary>Фактическая длина записи: считается фреймами, а не часами системы.</summary>
    public long RecordedFrames { get { lock (_lock) return _session?.Frames ?? 0; } }

    public IReadOnlyList<ITrackWriter> CurrentWriters
    {
        get { lock (_lock) return _session?.Writers.ToList() ?? []; }
    }

    /// <summary>Номер текущей части записи (1 — первая/единственная).</summary>
    public int CurrentPart { get { lock (_lock) return _session?.Part ?? 0; } }

    /// <summary>Сбой записи (диск, запись части) — запись останавливается, программа сообщает об ошибке.</summary>
    public event Action<Exception>? RecordingFailed;

    /// <summary>Запуск звука.</summary>
    public void Start()
    {
        // Uses the same LatencyFrames lag that Run keeps, so the first Process call reads from a
        // point capture has already written.
        _position = _clock.NowFrame - LatencyFrames;
        SystemTrack.Buffer.ResetReadPosition(_position);
        MicTrack.Buffer.ResetReadPosition(_position);
        _sysCapture.Start();
        _micCapture.Start();
        _thread.Start();
    }

    /// <summary>Channels of the microphone's track: as chosen, or in Auto as the open device has them.</summary>
    public int MicTrackChannels(MicChannelMode mode) => mode switch
    {
        MicChannelMode.Mono => 1,
        MicChannelMode.Stereo => 2,
        _ => _micCapture.NativeChannels >= 2 ? 2 : 1, // «как есть»
    };

    public void StartRecording(RecordingOptions options)
    {
        if (!options.Mixed && !options.Separate)
            throw new ArgumentException("Не выбран ни один режим записи.");
        Directory.CreateDirectory(options.Folder);
        int micChannels = MicTrackChannels(options.MicChannels);
        // Files are opened before the lock is taken, so file creation does not block the engine
        // thread while it reads _session.
        var session = new Session(options, micChannels);
        session.OpenPart();
        lock (_lock)
        {
            if (_session != null) { session.Dispose(); throw new InvalidOperationException("Запись уже идет."); }
            IsPaused = false;
            _session = session;
        }
    }

    public void SetPaused(bool paused) => IsPaused = paused;

    public IReadOnlyList<string> StopRecording()
    {
        Session? session;
        lock (_lock)
        {
            session = _session;
            if (session == null) return [];
            // The engine reads LatencyFrames behind the clock, so audio up to this moment is
            // written and the session closes about LatencyMs later.
            session.StopAt = _clock.NowFrame;
        }
        // If the engine thread does not close the session in time, it is detached and closed here.
        // Session.Dispose runs only once, so a later close on the engine thread is harmless.
        if (!session.Closed.Wait(TimeSpan.FromSeconds(5)))
        {
            lock (_lock) if (ReferenceEquals(_session, session)) _session = null;
            session.Dispose();
        }
        return session.Files.ToList();
    }

    public bool SystemOff => _sysCapture.IsOff;
    public bool MicOff => _micCapture.IsOff;
    public void SetSystemDevice(string? id) => _sysCapture.SetDevice(id);
    public void SetMicDevice(string? id) => _micCapture.SetDevice(id);

    // ------------------------------------------------------------------ цикл

    private void Run()
    {
        while (!_stop)
        {
            Thread.Sleep(10);
            // Target lags the clock by LatencyFrames. Pending frames are handled in chunks of at
            // most ChunkFrames.
            long target = _clock.NowFrame - LatencyFrames;
            while (_position < target && !_stop)
            {
                int frames = (int)Math.Min(ChunkFrames, target - _position);
                Process(frames);
            }
        }
    }

    private void Process(int frames)
    {
        SystemTrack.Buffer.Read(_sys, frames);
        MicTrack.Buffer.Read(_mic, frames);
        long pos = _position;
        _position += frames;

        // Обработка идёт всегда (нужны индикаторы), запись — только во время сеанса.
        Processing.Process(_sys, _mic, _mix, frames);
        UpdateOutputPeaks(frames);
        MicTap?.Invoke(_mic, frames);

        Session? session;
        lock (_lock) session = _session;
        if (session == null || session.Closed.IsSet) return;

        long stop = session.StopAt ?? long.MaxValue;
        // Frames past StopAt are not written. For example, pos 1000, frames 2400 and stop 2000
        // give frames 1000.
        if (stop < pos + frames) frames = (int)Math.Max(0, stop - pos);

        // While paused, audio is still read and processed but not written, so the paused span is
        // missing from the file and Frames does not grow.
        if (!IsPaused && frames > 0)
        {
            try
            {
                session.Write(_mix, _sys, _mic, frames);
                CheckDiskSpace(session);
            }
            catch (Exception ex)
            {
                // Запись прервалась: сеанс закрывается, звук программы и буферы остаются
                lock (_lock)
                {
                    if (ReferenceEquals(_session, session)) _session = null;
                }
                // Files that can't be flushed either (a full disk, a lost drive) don't stop the close.
                try { session.Dispose(); } catch { }
                // Set after Dispose so that StopRecording, if it is waiting, returns only when the
                // files are closed.
                session.Closed.Set();
                RecordingFailed?.Invoke(ex);
                return;
            }
        }

        // Compares the end of this chunk with StopAt, so the session also closes while paused.
        if (session.StopAt.HasValue && _position >= session.StopAt.Value)
        {
            lock (_lock) { if (ReferenceEquals(_session, session)) _session = null; }
            Exception? error = null;
            // The last of the take may fail to reach the disk; the session ends all the same.
            try { session.Dispose(); } catch (Exception ex) { error = ex; }
            session.Closed.Set();
            if (error != null) RecordingFailed?.Invoke(error);
        }
    }

    /// <summary>Максимумы по каждому каналу с последнего среза — для индикаторов программы.</summary>
    private void UpdateOutputPeaks(int frames)
    {
        // Maxima are collected outside the lock, so _peakLock is held only for the merge.
        Span<float> p = stackalloc float[4];
        for (int i = 0; i < frames; i++)
        {
            p[0] = MathF.Max(p[0], MathF.Abs(_sys[i * 2]));
            p[1] = MathF.Max(p[1], MathF.Abs(_sys[i * 2 + 1]));
            p[2] = MathF.Max(p[2], MathF.Abs(_mic[i * 2]));
            p[3] = MathF.Max(p[3], MathF.Abs(_mic[i * 2 + 1]));
        }
        lock (_peakLock)
            for (int i = 0; i < 4; i++)
                _outPeaks[i] = MathF.Max(_outPeaks[i], p[i]);
    }

    private static void CheckDiskSpace(Session s)
    {
        // Counts written frames, so paused time does not bring the next check sooner.
        if (s.Frames - s.LastSpaceCheck < AudioClock.SampleRate * 5) return; // раз в 5 секунд
        s.LastSpaceCheck = s.Frames;
        var root = Path.GetPathRoot(Path.GetFullPath(s.Options.Folder));
        // DriveInfo refuses a network share's root (\\server\share), whose free space goes unchecked.
        if (root == null || root.StartsWith(@"\\") || new DriveInfo(root).AvailableFreeSpace >= MinFreeBytes) return;
        // Caught in Process, which closes the session and raises RecordingFailed.
        throw new IOException("Недостаточно места на диске, запись остановлена.");
    }

    public void Dispose()
    {
        // Closing the session needs the engine thread to reach StopAt, so recording stops before
        // the thread is told to stop.
        if (IsRecording) StopRecording();
        _stop = true;
        if (_thread.IsAlive) _thread.Join(2000);
        _sysCapture.Dispose();
        _micCapture.Dispose();
        _watcher.Dispose();
    }

    // ------------------------------------------------------------------ сессия

    private sealed class Session : IDisposable
    {
        public RecordingOptions Options { get; }
        public int Part { get; private set; }
        private readonly int _micChannels;
        private readonly long _partFramesLimit;
        private readonly long _partBytesLimit;
        private const long WavMaxBytes = 4_000_000_000L; // с запасом до предела размера WAV
        private ITrackWriter? _mix, _sys, _mic;
        public long Frames;
        public long PartFrames;
        public long LastSpaceCheck;
        public long? StopAt;
        private int _disposed;
        public readonly ManualResetEventSlim Closed = new();
        public readonly List<string> Files = [];

        public Session(RecordingOptions options, int micChannels)
        {
            Options = options;
            _micChannels = micChannels;
            _partFramesLimit = options.Split == SplitMode.ByTime
                ? Math.Max(AudioClock.SampleRate, (long)(options.SplitEvery.TotalSeconds * AudioClock.SampleRate))
                : long.MaxValue;
            // у WAV размер ограничен форматом, даже если запись не делится по размеру
            long limit = options.Split == SplitMode.BySize ? Math.Max(256 * 1024, options.SplitSizeBytes) : long.MaxValue;
            _partBytesLimit = options.Format.IsWav() ? Math.Min(limit, WavMaxBytes) : limit;
        }

        public IEnumerable<ITrackWriter> Writers => new[] { _mix, _sys, _mic }.OfType<ITrackWriter>();

        public void OpenPart()
        {
            Part++;
            var o = Options;
            var suffixes = new List<string>();
            if (o.Mixed) suffixes.Add(o.MixSuffix);
            if (o.Separate) { suffixes.Add(o.SystemSuffix); suffixes.Add(o.MicSuffix); }
            // метка части не ставится, если запись не делится на части
            string? label = o.Split == SplitMode.None && Part == 1 ? null : o.PartLabel;
            var paths = FileNaming.BuildSet(o.Folder, o.BaseName, label, Part, suffixes, o.Format.Extension());
            try
            {
                // Paths follow the suffix order (mix, system, mic), which is the order i walks
                // here.
                int i = 0;
                if (o.Mixed)
                    _mix = o.Format.CreateWriter(paths[i++], AudioClock.Channels);
                if (o.Separate)
                {
                    _sys = o.Format.CreateWriter(paths[i++], AudioClock.Channels);
                    _mic = o.Format.CreateWriter(paths[i++], _micChannels);
                }
            }
            catch
            {
                // следующая дорожка не открылась — уже открытые закрываются
                CloseWriters();
                throw;
            }
            // Files of all parts accumulate here and are returned by StopRecording.
            Files.AddRange(Writers.Select(w => w.Path));
            PartFrames = 0; // длина новой части считается с нуля
        }

        public void Write(float[] mix, float[] sys, float[] mic, int frames)
        {
            int offset = 0;
            while (offset < frames)
            {
                int n = frames - offset;
                // Each part gets at least one chunk before any split, and this also keeps
                // PartFrames from being zero in the division below.
                if (PartFrames > 0)
                {
                    // размер после следующего куска оценивается по средней скорости записи части
                    bool byTime = PartFrames >= _partFramesLimit;
                    bool bySize = !byTime && _partBytesLimit != long.MaxValue
                        && Writers.Max(w => w.BytesWritten) + (double)Writers.Max(w => w.BytesWritten) / PartFrames * n + 8192
                           > _partBytesLimit;
                    if (byTime || bySize)
                    {
                        CloseWriters();
                        OpenPart();
                    }
                }
                if (_partFramesLimit != long.MaxValue)
                    n = (int)Math.Min(n, _partFramesLimit - PartFrames);
                // Sources are always interleaved stereo, so the offset is frames × 2. A mono
                // writer gets stereo input too.
                _mix?.Write(mix.AsSpan(offset * 2), n);
                _sys?.Write(sys.AsSpan(offset * 2), n);
                _mic?.Write(mic.AsSpan(offset * 2), n);
                PartFrames += n;
                // Interlocked because other threads read Frames while the engine thread adds to
                // it.
                Interlocked.Add(ref Frames, n);
                offset += n;
            }
        }

        private void CloseWriters()
        {
            // Every writer is closed even when one fails; the first error is passed on.
            Exception? error = null;
            foreach (var writer in Writers)
                try { writer.Dispose(); } catch (Exception ex) { error ??= ex; }
            _mix = _sys = _mic = null;
            if (error != null) throw error;
        }

        public void Dispose()
        {
            // StopRecording and the engine thread can both dispose the session, and only the first
            // call closes the writers.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            CloseWriters();
        }
    }
}
