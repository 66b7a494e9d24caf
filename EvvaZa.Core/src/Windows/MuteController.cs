using System.Text.Json;
using NAudio.CoreAudioApi;
using EvvaZa.Core.Audio;

namespace EvvaZa.Core.Windows;

/// <summary>
/// Глушит все устройства записи Windows (как «микшер» в иконке громкости) и откатывает их
/// повторным вызовом или при закрытии приложения. Состояние «до» сохраняется в файл, поэтому даже
/// аварийное завершение/выключение питания не оставляет устройства заглушенными.
/// </summary>
public sealed class MuteController : IDisposable
{
    private readonly string _stateFile;
    private readonly DeviceWatcher _watcher;
    private readonly object _lock = new();
    /// <summary>
    /// Pre-mute state of the devices muted by the current MuteAll, by device id. It is emptied on
    /// unmute, so it holds entries only while IsActive is true.
    /// </summary>
    private Dictionary<string, bool> _original = [];

    // Откаты, которые не получилось записать: повторяются, когда устройство снова появится,
    // и учитываются при следующем глушении.
    private readonly Dictionary<string, bool> _pending = [];

    public MuteController(string stateFile)
    {
        _stateFile = stateFile;
        // Recovery runs before the watcher is created, so no device-change handler can touch
        // _pending while the saved state is still being loaded.
        Mta.Run(RecoverAfterCrash);
        _watcher = new DeviceWatcher();
        // The handler is queued to the thread pool so the watcher's callback returns without
        // waiting for _lock.
        _watcher.DevicesChanged += id =>
            ThreadPool.QueueUserWorkItem(_ => OnDeviceChanged(id));
    }

    public bool IsActive { get; private set; }
    public event Action<bool>? Changed;

    /// <summary>Сколько заглушенных устройств пережило аварийное завершение и было восстановлено.</summary>
    public int RecoveredAfterCrash { get; private set; }

    public void Toggle()
    {
        if (IsActive) UnmuteAll();
        else MuteAll();
    }

    public void MuteAll()
    {
        lock (_lock)
        {
            if (IsActive) return;
            foreach (string id in Mta.Run(ActiveCaptureIds))
                try
                {
                    // Устройства, откат которых не записался: их исходное
                    // значение сохранено и выключение здесь его не затрёт.
                    _original[id] = _pending.Remove(id, out bool saved) ? saved : EndpointMute.Get(id);
                }
                catch { /* устройство пропало между перечислением и обращением */ }
            // The state is written before any device is muted, so a crash partway through the loop
            // still leaves every original value on disk.
            Save();
            foreach (string id in _original.Keys)
                try { EndpointMute.Set(id, true); } catch { }
            IsActive = true;
        }
        // Raised outside the lock, so a handler that calls back into the controller does not run
        // while the lock is held.
        Changed?.Invoke(true);
    }

    public void UnmuteAll()
    {
        lock (_lock)
        {
            if (!IsActive) return;
            // Неудачный откат не теряется: он записан и будет повторён, когда устройство
            // снова появится (так же переживает и закрытие/перезапуск программы).
            foreach (var (id, state) in Restore(_original))
                _pending[id] = state;
            _original = [];
            IsActive = false;
            // Saving after the clear leaves only the pending entries in the file, or deletes the
            // file when none remain.
            Save();
        }
        Changed?.Invoke(false);
    }

    /// <summary>
    /// Текущие устройства записи и заглушены ли они сейчас.
    /// </summary>
    public IReadOnlyList<(string Name, bool Muted)> GetStatus() => Mta.Run(() =>
    {
        using MMDeviceEnumerator en = new();
        List<(string, bool)> list = [];
        foreach (var dev in en.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
        {
            try { list.Add((dev.FriendlyName, EndpointMute.Get(dev.ID))); }
            catch { }
            dev.Dispose();
        }
        return list;
    });

    private static List<string> ActiveCaptureIds()
    {
        using MMDeviceEnumerator en = new();
        List<string> ids = [];
        foreach (var dev in en.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
        {
            ids.Add(dev.ID);
            dev.Dispose();
        }
        return ids;
    }

    /// <summary>
    /// Устройство появилось/включилось во время глушения (вход, переподключение) —
    /// глушит и его. Вернувшемуся устройству с незаписанным откатом
    /// повторно возвращается исходное значение.
    /// </summary>
    private void OnDeviceChanged(string id)
    {
        lock (_lock)
        {
            // Незаписанный откат устройства, которое вернулось: повторная попытка записи
            if (_pending.TryGetValue(id, out bool pendingOriginal))
            {
                // Restore returns the devices it could not write, so an empty result means this
                // retry succeeded.
                if (Restore(new Dictionary<string, bool> { [id] = pendingOriginal }).Count == 0)
                {
                    _pending.Remove(id);
                    Save();
                }
            }
            // A device already in _original is not read again, because it would now read as muted
            // and that would be saved as its original state.
            if (!IsActive || _original.ContainsKey(id)) return;
            try
            {
                // Change events also come for removed or disabled devices. Only active capture
                // devices are muted.
                if (!ActiveCaptureIds().Contains(id)) return;
                // сначала состояние на диск: прерванная попытка оставит след для восстановления
                _original[id] = EndpointMute.Get(id);
                Save();
                EndpointMute.Set(id, true);
            }
            catch { }
        }
    }

    /// <summary>
    /// Если прошлая работа завершилась аварийно (устройства остались заглушёнными) —
    /// тихо возвращает им состояние «до». Устройства, которым его вернуть не удалось,
    /// ждут повторной попытки.
    /// </summary>
    private void RecoverAfterCrash()
    {
        if (!File.Exists(_stateFile)) return;
        try
        {
            var states = JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(_stateFile));
            if (states is not null)
            {
                Dictionary<string, bool> unrestored = Restore(states);
                // For example, 3 saved devices with 1 unrestored gives 2.
                RecoveredAfterCrash = states.Count - unrestored.Count;
                foreach (var (id, original) in unrestored)
                    _pending[id] = original;
            }
        }
        catch { }
        // Rewrites the file with only the entries still pending. If reading or parsing failed,
        // nothing is pending, so the file is deleted.
        Save();
    }

    /// <summary>
    /// Возвращает активным устройствам записи сохранённое состояние.
    /// </summary>
    /// <returns>Устройства, значения которых записать не удалось.</returns>
    private static Dictionary<string, bool> Restore(Dictionary<string, bool> states)
        => Mta.Run(() =>
        {
            Dictionary<string, bool> unrestored = new();
            List<string> active = ActiveCaptureIds();
            foreach (var (id, original) in states)
                try
                {
                    // An inactive device cannot be written. It is returned as unrestored instead
                    // of being dropped.
                    if (active.Contains(id))
                        EndpointMute.Set(id, original);
                    else
                        unrestored[id] = original;
                }
                catch { unrestored[id] = original; /* недоступно сейчас, вернётся при переподключении */ }
            return unrestored;
        });

    private void Save()
    {
        // Устройства, чей откат ещё не записан, остаются в состоянии на диске —
        // чтобы откат можно было повторить позже
        Dictionary<string, bool> all = new(_pending);
        // For the same id, the entry in _original overwrites the pending one.
        foreach (var (id, original) in _original)
            all[id] = original;
        // With nothing to restore, the file is removed so the next start skips recovery.
        if (all.Count == 0) { DeleteState(); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_stateFile))!);
        File.WriteAllText(_stateFile, JsonSerializer.Serialize(all));
    }

    private void DeleteState()
    {
        try { File.Delete(_stateFile); } catch { }
    }

    public void Dispose()
    {
        // Devices that cannot be restored now stay in the state file and are retried on the next
        // start.
        UnmuteAll();
        _watcher.Dispose();
    }
}
