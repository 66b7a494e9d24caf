/*
 * Application startup and shutdown. A named mutex allows a single instance, and a second launch
 * wakes the running one through a named event and then quits. Startup picks a writable data
 * folder, loads settings, builds the mute controller and recording engine through Mta.Run, applies
 * saved gains and processing, starts the engine, registers global hotkeys, and creates the main
 * window and tray icon. Hotkey presses are re-posted to the UI dispatcher and rebroadcast through
 * HotkeyPressed. ExitApp tears everything down in a fixed order and runs only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using EvvaZa.Core.Windows;

namespace EvvaZa.App;

public partial class App : Application
{
    /// <summary>
    /// These ids are used for registration, as keys in HotkeyOk and as the argument of
    /// HotkeyPressed.
    /// </summary>
    public const int HkMute = 1, HkRecord = 2, HkPause = 3;

    /// <summary>
    /// The Local\ prefix scopes the names to the current session; the same name plus ".Show" names
    /// the wake-up event.
    /// </summary>
    const string InstanceName = @"Local\EvvaZa";

    Mutex? _single;
    bool _exiting;
    EventWaitHandle? _showEvent;
    MainWindow? _main;
    TrayIcon? _tray;

    public static string ExeDir { get; private set; } = "";
    public static string DataDir { get; private set; } = "";
    public static string DefaultRecFolder => System.IO.Path.Combine(ExeDir, "rec");

    public static AppSettings Settings { get; private set; } = new();
    public static Core.Recording.RecordingEngine Engine { get; private set; } = null!;
    public static MuteController Mute { get; private set; } = null!;
    public static HotkeyService Hotkeys { get; private set; } = null!;
    public static Autostart Autostart { get; } = new("EvvaZa");
    public static event Action<int>? HotkeyPressed;

    /// <summary>
    /// False covers both a failed registration and hotkey text that Hotkey.Parse rejected.
    /// </summary>
    public static Dictionary<int, bool> HotkeyOk { get; } = new();
    public new static App Current => (App)Application.Current;
    public TrayIcon? Tray => _tray;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // createdNew is false when another process already created the mutex, meaning an instance
        // is running.
        _single = new Mutex(true, InstanceName, out var createdNew);
        if (!createdNew)
        {
            // Signals the running instance to show its window; errors opening the event are
            // ignored, and this process exits either way.
            try { EventWaitHandle.OpenExisting(InstanceName + ".Show").Set(); } catch { }
            Shutdown();
            return;
        }
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, InstanceName + ".Show");
        // The auto-reset event releases one wait per signal, and each signal posts ShowMain to the
        // UI dispatcher because the window may only be touched from that thread. IsBackground
        // keeps this thread from holding the process open.
        new Thread(() =>
        {
            while (_showEvent.WaitOne()) Dispatcher.BeginInvoke(ShowMain);
        })
        { IsBackground = true }.Start();

        ExeDir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
        // Data stays next to the executable when a test file can be written there; otherwise it
        // goes to an EvvaZa folder under the roaming AppData folder.
        DataDir = CanWrite(ExeDir) ? ExeDir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvvaZa");
        Directory.CreateDirectory(DataDir);

        Settings = AppSettings.Load(Path.Combine(DataDir, "settings.json"));
        Loc.I.Lang = Settings.Language;
        Mute = Mta.Run(() => new MuteController(Path.Combine(DataDir, "mute-state.json")));
        Engine = Mta.Run(() => new Core.Recording.RecordingEngine(Settings.SystemDeviceId, Settings.MicDeviceId));
        // Saved gains, auto level, noise suppression and echo cancellation are applied before
        // Engine.Start is called.
        Engine.Processing.SystemGain.ManualDb = Settings.SystemGainDb;
        Engine.Processing.MicGain.ManualDb = Settings.MicGainDb;
        Engine.Processing.MicGain.Auto = Settings.MicAutoLevel;
        Engine.Processing.NoiseSuppression = Settings.NoiseSuppression;
        Engine.Processing.EchoCancellation = Settings.EchoCancellation;
        Engine.Start();
        Hotkeys = new HotkeyService();
        // Each press is re-posted to the UI dispatcher before HotkeyPressed is raised, so
        // subscribers run on the UI thread.
        Hotkeys.Pressed += id => Dispatcher.BeginInvoke(() => HotkeyPressed?.Invoke(id));
        RegisterHotkeys();
        try { Autostart.RefreshPath(Environment.ProcessPath); } catch { }


        _main = new MainWindow();
        _tray = new TrayIcon(ShowMain,
            toggleRecord: () => _main.ToggleRecord(),
            togglePause: () => _main.TogglePause(),
            toggleMute: () => Mute.Toggle(),
            exit: () => ExitApp());

        // Launched with --tray, the window stays hidden until the tray or a second launch calls
        // ShowMain.
        if (!e.Args.Contains("--tray")) _main.Show();
        if (Mute.RecoveredAfterCrash > 0)
            _tray.Balloon(Loc.F("RecoveredMics", Mute.RecoveredAfterCrash));
        // At Windows session end, exit is forced, skipping the recording confirmation.
        SessionEnding += (_, _) => ExitApp(true);
    }

    public static void SaveSettings() => Settings.Save(Path.Combine(DataDir, "settings.json"));

    public static void RegisterHotkeys()
    {
        void Reg(int id, string text)
        {
            // Catching FormatException per hotkey lets one bad entry fail alone without stopping
            // the other registrations.
            try { HotkeyOk[id] = Hotkeys.Register(id, Hotkey.Parse(text), false); }
            catch (FormatException) { HotkeyOk[id] = false; }
        }
        Reg(HkMute, Settings.HotkeyMute);
        Reg(HkRecord, Settings.HotkeyRecord);
        Reg(HkPause, Settings.HotkeyPause);
    }

    public static void UnregisterHotkeys()
    {
        Hotkeys.Unregister(HkMute);
        Hotkeys.Unregister(HkRecord);
        Hotkeys.Unregister(HkPause);
    }

    public void ShowMain()
    {
        if (_main is null) return;
        _main.Show();
        // Show does not restore a minimized window, so the state is reset before Activate.
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        _main.Activate();
    }

    public void ExitApp(bool force = false)
    {
        // A declined confirmation returns before _exiting is set, so a later exit can ask again.
        // Once set, repeated calls from the tray or session end do nothing.
        if (_exiting) return;
        if (Engine.IsRecording && !force &&
            MessageBox.Show(Loc.T("ConfirmExit"), Loc.AppName, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _exiting = true;
        // Recording is stopped before the engine is disposed, and settings are saved just before
        // Shutdown.
        _main?.Shutdown();
        if (Engine.IsRecording) Engine.StopRecording();
        Mute.Dispose();
        Hotkeys.Dispose();
        Engine.Dispose();
        _tray?.Dispose();
        SaveSettings();
        Shutdown();
    }

    static bool CanWrite(string dir)
    {
        try
        {
            // A uniquely named empty file is written and then deleted; any exception counts as not
            // writable.
            var test = Path.Combine(dir, $".write-test-{Guid.NewGuid():N}");
            File.WriteAllText(test, "");
            File.Delete(test);
            return true;
        }
        catch { return false; }
    }
}
