/*
 * The main window turns user actions, hotkeys and timer ticks into calls on App.Engine, and writes
 * each change into App.Settings, saving at once. The constructor fills every control from the
 * settings while _loading is true, then subscribes to device, hotkey, mute, engine-failure and
 * language events and starts a 50 ms timer. Tick polls meter peaks, the microphone test, the
 * hold-to-stop button and, every twentieth tick, the Windows mute and free space. The Update
 * methods rebuild the displayed text from the engine and settings. Shutdown stops a take,
 * unsubscribes and sets _shutdown, without which OnClosing only hides the window or defers to
 * App.ExitApp.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using EvvaZa.Core.Audio;
using EvvaZa.Core.Dsp;
using EvvaZa.Core.Output;
using EvvaZa.Core.Recording;
using EvvaZa.Core.Windows;

namespace EvvaZa.App;

/// <summary>
/// The main window: record, pause, mute, the sound sources with their meters and gains, the
/// microphone's processing and check, the name and folder of the recording, mode, quality and
/// split. Every change goes to App.Settings and is saved at once.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// S and Engine read the app-wide objects on every use; the window keeps no copy, so each read
    /// sees the current settings and engine.
    /// </summary>
    private static AppSettings S => App.Settings;
    private static RecordingEngine Engine => App.Engine;

    /// <summary>
    /// Cap on S.RecentFolders, kept by RememberFolder, which trims the tail after putting the
    /// newest folder at index 0.
    /// </summary>
    private const int MaxRecentFolders = 10;

    /// <summary>True while the constructor fills the controls, so that doesn't save.</summary>
    private bool _loading = true;
    /// <summary>
    /// Set only in Shutdown; while false, OnClosing cancels every close.
    /// </summary>
    private bool _shutdown;
    /// <summary>
    /// The tray balloon about the hidden window is shown once per run of this window.
    /// </summary>
    private bool _hiddenHintShown;
    /// <summary>Files of the last finished recording, for "Open folder".</summary>
    private IReadOnlyList<string> _lastFiles = [];
    /// <summary>The folder the current take writes to; the folder box may change meanwhile.</summary>
    private string _takeFolder = "";
    /// <summary>
    /// -1 means no take has finished since startup or since the current take started; UpdateStatus
    /// then shows Ready instead of the saved-file count.
    /// </summary>
    private int _savedCount = -1;
    /// <summary>
    /// 50 ms per tick makes 20 ticks about one second, which the "% 20" check in Tick relies on.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    /// <summary>
    /// Counts timer ticks so Tick can do its slower work on every twentieth one.
    /// </summary>
    private int _ticks;
    /// <summary>The recorded microphone while it is muted in Windows and not by this program, else null.</summary>
    private string? _extMutedId;
    /// <summary>Since when the record button is held during a take; it stops the take after HoldToStop.</summary>
    private DateTime? _holdStart;
    /// <summary>
    /// Stays true from the hold that stopped a take until the button is released, so Record_Click,
    /// which fires on that release, finds it set and starts nothing.
    /// </summary>
    private bool _stoppedByHold;
    private static readonly TimeSpan HoldToStop = TimeSpan.FromSeconds(1);

    /// <summary>An entry of a device list: null = the Windows default, CaptureSource.OffId = off.</summary>
    private sealed record DeviceChoice(string? Id, string Text)
    {
        /// <summary>
        /// The ComboBox shows an entry by its ToString, so this gives the displayed text.
        /// </summary>
        public override string ToString() => Text;
    }

    /// <summary>
    /// Created through Mta.Run; its events are handed to the dispatcher before FillDevices runs.
    /// </summary>
    private readonly DeviceWatcher _devices;
    /// <summary>
    /// True while FillDevices replaces ItemsSource and SelectedItem, so Device_SelectionChanged
    /// ignores those changes and does not send the same device to the engine again.
    /// </summary>
    private bool _fillingDevices;

    /// <summary>
    /// Length of the microphone test; it sizes the take buffer and the countdown in UpdateCheck.
    /// </summary>
    private const int TestSeconds = 10;
    /// <summary>
    /// Describes the float blocks MicTap delivers; both the test playback and the live monitor play
    /// through this format.
    /// </summary>
    private static readonly WaveFormat TapFormat = WaveFormat.CreateIeeeFloatWaveFormat(AudioClock.SampleRate, AudioClock.Channels);
    /// <summary>The test take while it records; the engine thread fills it through MicTap.</summary>
    private float[]? _take;
    /// <summary>
    /// Frames, not floats, copied so far; the tap and CheckTake treat a frame as two floats, hence
    /// their "* 2".
    /// </summary>
    private int _takeFrames;
    /// <summary>
    /// True while the live monitor plays; it tells the live player apart from test playback, since
    /// both are held in _player.
    /// </summary>
    private bool _listening;
    /// <summary>
    /// The one player of the check, live or test; StopCheck stops and disposes it.
    /// </summary>
    private WaveOutEvent? _player;

    public MainWindow()
    {
        InitializeComponent();
        Title = Loc.AppName;

        chkKeepName.IsChecked = S.KeepName;
        chkNameFromFolder.IsChecked = S.NameFromFolder;
        // A kept name, if set and not empty, wins over the folder's last name or the time.
        txtName.Text = S.KeepName && S.KeptName.Length > 0 ? S.KeptName : NameForFolder(CurrentFolder);
        // The ComboBox shows the settings list itself; RememberFolder edits it in place.
        cmbFolder.ItemsSource = S.RecentFolders;
        cmbFolder.Text = CurrentFolder;
        chkMixed.IsChecked = S.Mixed;
        chkSeparate.IsChecked = S.Separate;
        (S.Format switch
        {
            OutputFormat.Mp3High => rbMp3High,
            OutputFormat.Mp3Medium => rbMp3Medium,
            OutputFormat.Mp3Compact => rbCompact,
            _ => rbWav,
        }).IsChecked = true;
        chkSplit.IsChecked = S.SplitEnabled;
        (S.SplitMode == SplitMode.BySize ? rbSplitSize : rbSplitTime).IsChecked = true;
        txtSplitMinutes.Text = S.SplitMinutes.ToString();
        txtSplitSize.Text = S.SplitSize.ToString();
        // Index 0 is MB and 1 is GB, matching Split_Changed and the 1L << 20 / 1L << 30 factor in
        // ToggleRecord.
        cmbSplitUnit.SelectedIndex = S.SplitSizeInGb ? 1 : 0;
        // The range is set before the values, since a WPF slider coerces Value into its current
        // range and its default maximum is 10.
        foreach (var slider in new[] { sldSystemGain, sldMicGain }) { slider.Minimum = GainStage.MinDb; slider.Maximum = GainStage.MaxDb; }
        sldSystemGain.Value = S.SystemGainDb;
        sldMicGain.Value = S.MicGainDb;
        chkAutoLevel.IsChecked = S.MicAutoLevel;
        chkEcho.IsChecked = S.EchoCancellation;
        (S.NoiseSuppression switch
        {
            NoiseSuppression.Low => rbNsLow,
            NoiseSuppression.High => rbNsHigh,
            _ => rbNsOff,
        }).IsChecked = true;
        // Runs while _loading is still true, so the selection it sets is not saved back.
        FillDevices();

        // From here on the handlers save what the user changes.
        _loading = false;

        // Built through Mta.Run, as every Core Audio call in this window is.
        _devices = Mta.Run(() => new DeviceWatcher());
        // A device added, removed or made default refills both lists, on the UI thread.
        _devices.DevicesChanged += _ => Dispatcher.BeginInvoke(FillDevices);
        _devices.DefaultChanged += _ => Dispatcher.BeginInvoke(FillDevices);

        // Each subscription here is undone in Shutdown, one for one.
        App.HotkeyPressed += OnHotkey;
        App.Mute.Changed += OnMuteChanged;
        Engine.RecordingFailed += OnRecordingFailed;
        Loc.I.LanguageChanged += UpdateAll;
        Loc.I.LanguageChanged += FillDevices;
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        // Runs after _loading is cleared and the subscriptions are made, so the first display
        // matches the settings.
        UpdateAll();
    }

    /// <summary>
    /// An empty S.Folder stands for App.DefaultRecFolder.
    /// </summary>
    private static string CurrentFolder => S.Folder.Length > 0 ? S.Folder : App.DefaultRecFolder;

    // ---- запись ----

    public void ToggleRecord()
    {
        // Record toggles: during a take it stops, so a hotkey press stops at once, unlike the
        // button.
        if (Engine.IsRecording) { StopRecording(); return; }
        // A take needs at least one of mixed or separate files, and at least one source that is
        // not off.
        if (!S.Mixed && !S.Separate) { Error(Loc.T("ErrNoMode")); return; }
        if (Engine.SystemOff && Engine.MicOff) { Error(Loc.T("ErrBothOff")); return; }

        string folder = CurrentFolder;
        // Split values: minutes are raised to at least 1, and the size becomes bytes, e.g. 1.5 GB
        // gives 1.5 × 1073741824 = 1610612736 and 700 MB gives 734003200.
        var options = new RecordingOptions
        {
            Folder = folder,
            BaseName = FileNaming.Sanitize(txtName.Text),
            Mixed = S.Mixed,
            Separate = S.Separate,
            Format = S.Format,
            MicChannels = S.MicChannels,
            Split = S.SplitEnabled ? S.SplitMode : SplitMode.None,
            SplitEvery = TimeSpan.FromMinutes(Math.Max(1, S.SplitMinutes)),
            SplitSizeBytes = (long)(S.SplitSize * (S.SplitSizeInGb ? 1L << 30 : 1L << 20)),
            PartLabel = Loc.T("PartLabel"),
            MixSuffix = Loc.T("SufMix"),
            SystemSuffix = Loc.T("SufSys"),
            MicSuffix = Loc.T("SufMic"),
        };
        // Access and IO failures read as a folder problem, anything else shows its message; either
        // returns before the take's state is set.
        try
        {
            Engine.StartRecording(options);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            Error(Loc.F("ErrFolder", folder));
            return;
        }
        catch (Exception ex)
        {
            Error(Loc.F("ErrStart", ex.Message));
            return;
        }
        // The folder is pinned here so StopRecording files the name under the folder this take
        // used, even if the box changed meanwhile.
        _takeFolder = folder;
        // Resets the status from "Saved" to the running take.
        _savedCount = -1;
        UpdateAll();
    }

    private void StopRecording()
    {
        // The name is read before the name box may be replaced below.
        string name = FileNaming.Sanitize(txtName.Text);
        _lastFiles = Engine.StopRecording();
        // A take stopped while paused leaves the engine paused, and Pause would read Resume.
        Engine.SetPaused(false);
        // The number of files the engine returned is what the status line shows as saved.
        _savedCount = _lastFiles.Count;
        RememberFolder(_takeFolder, name);
        // With KeepName the text stays; otherwise the box gets a fresh name for the current
        // folder, which may differ from _takeFolder.
        if (S.KeepName) S.KeptName = txtName.Text;
        else txtName.Text = NameForFolder(CurrentFolder);
        // One save covers the recent folders, the last name and the kept name.
        App.SaveSettings();
        UpdateAll();
    }

    public void TogglePause()
    {
        // Without a take, pause does nothing, whether from the button or a hotkey.
        if (!Engine.IsRecording) return;
        Engine.SetPaused(!Engine.IsPaused);
        UpdateAll();
    }

    /// <summary>
    /// The failure is handed to the dispatcher; UpdateAll runs before the modal message so the
    /// window shows the engine's state while it is open.
    /// </summary>
    private void OnRecordingFailed(Exception ex) => Dispatcher.BeginInvoke(() =>
    {
        UpdateAll();
        Error(Loc.F("ErrRecording", ex.Message));
    });

    /// <summary>
    /// Ids other than the three below are ignored.
    /// </summary>
    private void OnHotkey(int id)
    {
        switch (id)
        {
            case App.HkMute: App.Mute.Toggle(); break;
            case App.HkRecord: ToggleRecord(); break;
            case App.HkPause: TogglePause(); break;
        }
    }

    /// <summary>
    /// The change is handed to the dispatcher before the mute texts are rebuilt.
    /// </summary>
    private void OnMuteChanged(bool muted) => Dispatcher.BeginInvoke(UpdateMute);

    /// <summary>A take runs on: from this button it stops only when held (Tick), and that release starts nothing.</summary>
    private void Record_Click(object sender, RoutedEventArgs e)
    {
        // The click starts a take only when idle; during a take it does nothing, since Tick stops
        // the take when the button is held.
        if (!Engine.IsRecording && !_stoppedByHold) ToggleRecord();
    }

    private void Pause_Click(object sender, RoutedEventArgs e) => TogglePause();

    private void Mute_Click(object sender, RoutedEventArgs e)
    {
        // When this program's mute is on, or no Windows mute was seen, the button toggles the
        // program's mute; otherwise it clears the Windows mute on the recorded microphone.
        if (App.Mute.IsActive || _extMutedId is not { } id) { App.Mute.Toggle(); return; }
        try { EndpointMute.Set(id, false); } catch { /* устройство пропало */ }
        // Checks again at once instead of waiting up to a second for Tick.
        UpdateExternalMute();
    }

    // ---- источники ----

    private void FillDevices()
    {
        // One flag covers both lists, so neither fill reaches Device_SelectionChanged.
        _fillingDevices = true;
        FillDevices(cmbSystem, DataFlow.Render, S.SystemDeviceId);
        FillDevices(cmbMic, DataFlow.Capture, S.MicDeviceId);
        _fillingDevices = false;
    }

    /// <summary>"Default: name", the active endpoints of that direction, and Off.</summary>
    private static void FillDevices(ComboBox box, DataFlow flow, string? selected)
    {
        // The first entry names the default device, or reads DefaultNone when asking for the
        // default throws.
        var items = Mta.Run(() =>
        {
            using var enumerator = new MMDeviceEnumerator();
            string? defaultName = null;
            try
            {
                using var device = enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia);
                defaultName = device.FriendlyName;
            }
            catch { /* нет устройства по умолчанию */ }
            var list = new List<DeviceChoice> { new(null, defaultName is null ? Loc.T("DefaultNone") : Loc.F("Default", defaultName)) };
            // Each endpoint is disposed once its ID and name are copied.
            foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
            {
                list.Add(new(device.ID, device.FriendlyName));
                device.Dispose();
            }
            return list;
        });
        // A chosen device that is gone now stays chosen, and says so.
        if (selected is not null && selected != CaptureSource.OffId && items.All(i => i.Id != selected))
            items.Add(new(selected, Loc.T("NoDevice")));
        // Off is always the last entry.
        items.Add(new(CaptureSource.OffId, Loc.T("DeviceOff")));
        box.ItemsSource = items;
        // First always finds a match: null matches the default entry, OffId matches Off, and any
        // other id is either listed or was just added as NoDevice.
        box.SelectedItem = items.First(i => i.Id == selected);
    }

    private void Device_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips programmatic changes and a null selection, which a new ItemsSource can cause.
        if (_loading || _fillingDevices || ((ComboBox)sender).SelectedItem is not DeviceChoice choice) return;
        if (sender == cmbSystem)
        {
            S.SystemDeviceId = choice.Id;
            Engine.SetSystemDevice(choice.Id);
        }
        else
        {
            S.MicDeviceId = choice.Id;
            Engine.SetMicDevice(choice.Id);
        }
        App.SaveSettings();
        // Source changes alter the status and warning lines, hence the full refresh.
        UpdateAll();
    }

    /// <summary>
    /// Both sliders share this handler, so both values are written each time.
    /// </summary>
    private void Gain_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading) return;
        S.SystemGainDb = sldSystemGain.Value;
        S.MicGainDb = sldMicGain.Value;
        Engine.Processing.SystemGain.ManualDb = S.SystemGainDb;
        Engine.Processing.MicGain.ManualDb = S.MicGainDb;
        App.SaveSettings();
        UpdateGains();
    }

    /// <summary>
    /// All three processing controls are read together; the noise choice checks High, then Low,
    /// else Off.
    /// </summary>
    private void Processing_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        S.MicAutoLevel = chkAutoLevel.IsChecked == true;
        S.EchoCancellation = chkEcho.IsChecked == true;
        S.NoiseSuppression = rbNsHigh.IsChecked == true ? NoiseSuppression.High
            : rbNsLow.IsChecked == true ? NoiseSuppression.Low : NoiseSuppression.Off;
        Engine.Processing.MicGain.Auto = S.MicAutoLevel;
        Engine.Processing.EchoCancellation = S.EchoCancellation;
        Engine.Processing.NoiseSuppression = S.NoiseSuppression;
        App.SaveSettings();
        UpdateGains();
    }

    // ---- проверка ----

    /// <summary>Records ten seconds of the processed microphone, then plays them; pressed again, stops.</summary>
    private void Test_Click(object sender, RoutedEventArgs e)
    {
        // Busy means a test take is recording or playing; then the press only stops it. A running
        // live monitor is stopped and a new test starts.
        bool busy = _take is not null || (_player is not null && !_listening);
        StopCheck();
        if (busy) return;
        // Room for TestSeconds of interleaved audio; at a rate of 48000 and 2 channels that is
        // 960000 floats.
        var take = new float[TestSeconds * AudioClock.SampleRate * AudioClock.Channels];
        _take = take;
        _takeFrames = 0;
        // The tap writes into the local array, so a later test never fills this take; once it is
        // full, n is 0 and nothing more is copied until CheckTake removes the tap.
        Engine.MicTap = (mic, frames) =>
        {
            // E.g. a block of 480 frames with 100 frames of room left copies 100 frames, 200
            // floats.
            int n = Math.Min(frames, take.Length / 2 - _takeFrames);
            Array.Copy(mic, 0, take, _takeFrames * 2, n * 2);
            _takeFrames += n;
        };
        UpdateCheck();
    }

    /// <summary>Plays the processed microphone live until pressed again.</summary>
    private void Listen_Click(object sender, RoutedEventArgs e)
    {
        // A second press only stops the monitor; otherwise any test is stopped before the monitor
        // starts.
        bool was = _listening;
        StopCheck();
        if (was) return;
        // One second of buffer; when playback falls behind, new blocks are dropped instead of
        // throwing.
        var live = new BufferedWaveProvider(TapFormat) { DiscardOnBufferOverflow = true, BufferDuration = TimeSpan.FromSeconds(1) };
        // AddSamples copies, so one buffer serves every block of the engine thread.
        byte[] bytes = [];
        Engine.MicTap = (mic, frames) =>
        {
            // Byte count from frames, e.g. stereo floats have a BlockAlign of 8, so 480 frames
            // give 3840 bytes.
            int count = frames * TapFormat.BlockAlign;
            // The buffer only grows, when a larger block arrives.
            if (bytes.Length < count) bytes = new byte[count];
            Buffer.BlockCopy(mic, 0, bytes, 0, count);
            live.AddSamples(bytes, 0, count);
        };
        _listening = true;
        Play(live);
    }

    /// <summary>Called by the timer: a finished test take starts playing.</summary>
    private void CheckTake()
    {
        // Waits until the take is full, that is until frames × 2 reach the array's float count.
        if (_take is not { } take || _takeFrames * 2 < take.Length) return;
        // The tap goes first so the engine thread stops writing before the take is handed over.
        Engine.MicTap = null;
        _take = null;
        // Four bytes per float, copied as they are.
        var bytes = new byte[take.Length * sizeof(float)];
        Buffer.BlockCopy(take, 0, bytes, 0, bytes.Length);
        // ReadFully off: playback stops where the take ends.
        var recorded = new BufferedWaveProvider(TapFormat) { BufferLength = bytes.Length, ReadFully = false };
        // The buffer was sized to the whole take, so this one AddSamples holds all of it.
        recorded.AddSamples(bytes, 0, bytes.Length);
        Play(recorded);
    }

    private void Play(IWaveProvider source)
    {
        var player = new WaveOutEvent();
        // The stop handler acts only while this player is still current; StopCheck clears _player
        // before calling Stop, so the stop it causes is ignored and does not repeat.
        player.PlaybackStopped += (_, _) => Dispatcher.BeginInvoke(() => { if (ReferenceEquals(_player, player)) StopCheck(); });
        // Set before Init so a failing Init or Play is disposed by StopCheck below.
        _player = player;
        try
        {
            player.Init(source);
            player.Play();
        }
        catch (Exception ex)
        {
            StopCheck();
            Error(ex.Message);
        }
        // The button texts follow the new state, including a failed start.
        UpdateCheck();
    }

    private void StopCheck()
    {
        // Safe in any state: the tap goes first, then the take and flags, then the player, each of
        // which may already be null.
        Engine.MicTap = null;
        _take = null;
        _listening = false;
        var player = _player;
        _player = null;
        player?.Stop();
        player?.Dispose();
        UpdateCheck();
    }

    // ---- имя и папка ----

    /// <summary>The name the field gets: the folder's last name where NameFromFolder is on, else the time.</summary>
    private static string NameForFolder(string folder)
    {
        // The time-based name is used when NameFromFolder is off, the folder is not among the
        // recent ones, or it has no last name.
        var recent = S.NameFromFolder ? FindRecent(folder) : null;
        return recent?.LastName ?? FileNaming.Default(DateTime.Now);
    }

    /// <summary>
    /// Paths are matched as text, ignoring case only.
    /// </summary>
    private static RecentFolder? FindRecent(string folder) =>
        S.RecentFolders.FirstOrDefault(r => string.Equals(r.Path, folder, StringComparison.OrdinalIgnoreCase));

    /// <summary>Puts the folder first among the recent ones, with the name last recorded there.</summary>
    private void RememberFolder(string folder, string name)
    {
        // Move to front: an existing entry is taken out and reinserted, keeping the count; a new
        // one can make 11, trimmed back to 10 by dropping the oldest.
        var recent = FindRecent(folder) ?? new RecentFolder { Path = folder };
        S.RecentFolders.Remove(recent);
        recent.LastName = name;
        S.RecentFolders.Insert(0, recent);
        if (S.RecentFolders.Count > MaxRecentFolders) S.RecentFolders.RemoveRange(MaxRecentFolders, S.RecentFolders.Count - MaxRecentFolders);
        // The list is edited in place, so the ComboBox view is refreshed to show it.
        cmbFolder.Items.Refresh();
        // The box is set back to the current folder, not the take's folder.
        cmbFolder.Text = CurrentFolder;
    }

    /// <summary>Where NameFromFolder is on, the name box takes the name last recorded in the folder.</summary>
    private void UseFolderName(string folder)
    {
        // Only when idle (the box is read-only during a take) and only when the folder has a last
        // name.
        if (S.NameFromFolder && !Engine.IsRecording && FindRecent(folder)?.LastName is { } last) txtName.Text = last;
    }

    private void ChooseFolder(string folder)
    {
        // Saved folder first, then the name taken from it, then the hints that depend on both.
        S.Folder = folder;
        UseFolderName(folder);
        App.SaveSettings();
        cmbFolder.Text = folder;
        UpdateNameHint();
        UpdateInfo();
    }

    private void Name_TextChanged(object sender, TextChangedEventArgs e)
    {
        // While KeepName is on, every edit becomes the kept name.
        if (_loading) return;
        if (S.KeepName)
        {
            S.KeptName = txtName.Text;
            App.SaveSettings();
        }
        // The hint follows each edit, since it shows the name the files will get.
        UpdateNameHint();
    }

    private void ResetName_Click(object sender, RoutedEventArgs e)
    {
        // Only when idle, matching the read-only name box during a take.
        if (!Engine.IsRecording) txtName.Text = FileNaming.Default(DateTime.Now);
    }

    private void KeepName_Click(object sender, RoutedEventArgs e)
    {
        // Turning KeepName off also clears the stored name.
        S.KeepName = chkKeepName.IsChecked == true;
        S.KeptName = S.KeepName ? txtName.Text : "";
        App.SaveSettings();
    }

    private void NameFromFolder_Click(object sender, RoutedEventArgs e)
    {
        S.NameFromFolder = chkNameFromFolder.IsChecked == true;
        App.SaveSettings();
        // Turning the option on applies the current folder's last name at once.
        UseFolderName(CurrentFolder);
    }

    private void Folder_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a picked recent entry changes the folder here, and not during loading.
        if (!_loading && cmbFolder.SelectedItem is RecentFolder recent) ChooseFolder(recent.Path);
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = Loc.T("ChooseFolder") };
        // The dialog opens at the current folder only if it exists.
        if (Directory.Exists(CurrentFolder)) dialog.InitialDirectory = CurrentFolder;
        if (dialog.ShowDialog(this) == true) ChooseFolder(dialog.FolderName);
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // Files of the last take that still exist are selected in Explorer; if there are none or
        // that fails, the folder itself opens.
        var saved = _lastFiles.Where(File.Exists).ToList();
        if (saved.Count > 0 && ShellSelect.OpenAndSelect(saved)) return;
        try
        {
            // Created first so there is a folder to open; UseShellExecute lets the shell open a
            // folder path.
            Directory.CreateDirectory(CurrentFolder);
            Process.Start(new ProcessStartInfo(CurrentFolder) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // The folder message is followed by the exception's own text.
            Error(Loc.F("ErrFolder", CurrentFolder) + "\n" + ex.Message);
        }
    }

    // ---- режим, качество, разбивка ----

    private void Mode_Click(object sender, RoutedEventArgs e)
    {
        // Both checkboxes are read together, since either click can change the files a take
        // writes.
        S.Mixed = chkMixed.IsChecked == true;
        S.Separate = chkSeparate.IsChecked == true;
        App.SaveSettings();
        UpdateNameHint();
        UpdateInfo();
    }

    private void Quality_Checked(object sender, RoutedEventArgs e)
    {
        // Every radio button's Checked event lands here; the format is read from all of them, WAV
        // when none of the MP3 ones is checked.
        if (_loading) return;
        S.Format = rbMp3High.IsChecked == true ? OutputFormat.Mp3High
            : rbMp3Medium.IsChecked == true ? OutputFormat.Mp3Medium
            : rbCompact.IsChecked == true ? OutputFormat.Mp3Compact
            : OutputFormat.Wav16;
        App.SaveSettings();
        UpdateAll();
    }

    private void Split_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // A box that does not parse or is not positive keeps the previous value, and writing the
        // values back puts that value back in the box, e.g. "0" minutes shows the old number
        // again.
        S.SplitEnabled = chkSplit.IsChecked == true;
        S.SplitMode = rbSplitSize.IsChecked == true ? SplitMode.BySize : SplitMode.ByTime;
        if (int.TryParse(txtSplitMinutes.Text, out int minutes) && minutes > 0) S.SplitMinutes = minutes;
        if (double.TryParse(txtSplitSize.Text, out double size) && size > 0) S.SplitSize = size;
        S.SplitSizeInGb = cmbSplitUnit.SelectedIndex == 1;
        txtSplitMinutes.Text = S.SplitMinutes.ToString();
        txtSplitSize.Text = S.SplitSize.ToString();
        App.SaveSettings();
        UpdateAll();
    }

    // ---- окна, язык ----

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // Modal; UpdateAll afterwards shows whatever the dialog changed in the settings.
        new SettingsWindow { Owner = this }.ShowDialog();
        UpdateAll();
    }

    private void About_Click(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();

    private void Lang_Click(object sender, RoutedEventArgs e)
    {
        // Switches between the two languages and stores the choice in the settings.
        Loc.I.Lang = Loc.I.Lang == "ru" ? "en" : "ru";
        S.Language = Loc.I.Lang;
        App.SaveSettings();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Every close is cancelled unless Shutdown has set _shutdown.
        base.OnClosing(e);
        if (_shutdown) return;
        e.Cancel = true;
        if (S.CloseToTray)
        {
            // Hiding keeps the window, its timer and subscriptions alive.
            Hide();
            if (!_hiddenHintShown) App.Current.Tray?.Balloon(Loc.T("TrayHidden"));
            _hiddenHintShown = true;
        }
        else
        {
            // ExitApp closes this window, which can't happen inside its own Closing.
            Dispatcher.BeginInvoke(() => App.Current.ExitApp());
        }
    }

    /// <summary>Closes the window for real (App.ExitApp).</summary>
    public void Shutdown()
    {
        // Stopped here, a recording still updates the recent folders and the name.
        if (Engine.IsRecording) StopRecording();
        // Order: any take stops first so its folder and name are remembered, then the timer and
        // the check stop, the device watcher is disposed and each constructor subscription is
        // removed, and Close finally gets through OnClosing.
        _shutdown = true;
        _timer.Stop();
        StopCheck();
        _devices.Dispose();
        App.HotkeyPressed -= OnHotkey;
        App.Mute.Changed -= OnMuteChanged;
        Engine.RecordingFailed -= OnRecordingFailed;
        Loc.I.LanguageChanged -= UpdateAll;
        Loc.I.LanguageChanged -= FillDevices;
        Close();
    }

    /// <summary>
    /// Modal warning owned by this window.
    /// </summary>
    private void Error(string text) => MessageBox.Show(this, text, Loc.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);

    // ---- отображение ----

    private void Tick()
    {
        // Peaks 0–1 belong to the system sound and 2–3 to the microphone; each meter gets the
        // larger of its pair.
        var peaks = Engine.TakeOutputPeaks();
        meterSystem.Push(Math.Max(peaks[0], peaks[1]));
        meterMic.Push(Math.Max(peaks[2], peaks[3]));
        // Auto level changes the gain on its own, so its label is refreshed each tick.
        if (S.MicAutoLevel) UpdateGains();
        CheckTake();
        // Refreshes the seconds-left countdown on the test button while the take records.
        if (_take is not null) UpdateCheck();
        UpdateStatus();
        App.Current.Tray?.Update(Engine.IsRecording, Engine.IsPaused, App.Mute.IsActive);
        // From its button a take stops only when the button is held for HoldToStop.
        if (!btnRecord.IsPressed) { _holdStart = null; _stoppedByHold = false; }
        else if (Engine.IsRecording && DateTime.UtcNow - (_holdStart ??= DateTime.UtcNow) >= HoldToStop)
        {
            // Marks the hold so the release's click is ignored in Record_Click.
            _stoppedByHold = true;
            StopRecording();
        }
        // About once a second: a mute Windows sends no notice of, and the free space while recording.
        if (++_ticks % 20 != 0) return;
        // Runs on every twentieth tick, about once a second.
        UpdateExternalMute();
        if (Engine.IsRecording) UpdateInfo();
    }

    private void UpdateAll()
    {
        // Button, name and split states all follow whether a take is running.
        bool recording = Engine.IsRecording;
        btnRecord.Content = Loc.T(recording ? "StopRec" : "StartRec");
        btnRecord.ToolTip = recording ? Loc.T("StopRecHold") : null;
        btnPause.Content = Loc.T(Engine.IsPaused ? "Resume" : "Pause");
        btnPause.IsEnabled = recording;
        btnLang.Content = Loc.I.Lang == "ru" ? "EN" : "RU";
        txtName.IsReadOnly = recording;
        txtName.ToolTip = recording ? Loc.T("NameLocked") : null;
        panelSplit.IsEnabled = S.SplitEnabled;

        // Rate of one stereo stream; e.g. 128 kbps gives 128 × 3600 / 8 / 1000 = 57 MB per hour
        // with integer division.
        int kbps = S.Format.ApproxKbps(2);
        int mbPerHour = kbps * 3600 / 8 / 1000;
        txtQualityHint.Text = S.Format.IsWav() ? Loc.F("QualityHintWav", mbPerHour) : Loc.F("QualityHintMp3", kbps, mbPerHour);
        string part = Loc.T("PartLabel");
        // The split hint shows the sanitized name with the first two part numbers.
        txtSplitHint.Text = S.SplitEnabled
            ? $"{Loc.T("SplitHint")} {FileNaming.Sanitize(txtName.Text)} {part}1, {part}2…"
            : Loc.T("SplitOffHint");

        // Then every other part of the display is rebuilt.
        UpdateStatus();
        UpdateInfo();
        UpdateMute();
        UpdateNameHint();
        UpdateGains();
        UpdateCheck();
    }

    /// <summary>
    /// The grey line under the status: the files a take writes at a time, the free space of the
    /// folder's drive and the whole hours a take in this mode and quality still fits there.
    /// </summary>
    private void UpdateInfo()
    {
        // Mixed adds one stereo stream; separate adds a stereo system stream and a microphone
        // track of the engine's channel count.
        var channels = new List<int>();
        if (S.Mixed) channels.Add(AudioClock.Channels);
        if (S.Separate) channels.AddRange([AudioClock.Channels, Engine.MicTrackChannels(S.MicChannels)]);
        txtInfo.Text = Loc.F("FormatInfo", channels.Count);
        // Without a mode there are no files, so no space estimate follows.
        if (channels.Count == 0) return;
        try
        {
            // Only the drive root of the folder is used, so the folder need not exist; an
            // unreadable drive throws into the catch.
            long free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(CurrentFolder))!).AvailableFreeSpace;
            // E.g. two streams at 128 kbps: 256 × 1000 / 8.0 × 3600 = 115200000 bytes per hour, so
            // 10 GiB free fits 93 whole hours.
            double bytesPerHour = channels.Sum(c => S.Format.ApproxKbps(c)) * 1000 / 8.0 * 3600;
            // One decimal in GB from 1 GiB up, whole MB below.
            string size = free >= 1L << 30 ? $"{free / (double)(1L << 30):0.0} {Loc.T("GB")}" : $"{free >> 20} {Loc.T("MB")}";
            txtInfo.Text += " · " + Loc.F("Free", size, (long)(free / bytesPerHour));
        }
        catch { /* диск не читается - без свободного места */ }
    }

    private void UpdateGains()
    {
        // At or below MinDb the gain reads Off; otherwise a signed whole number of dB.
        static string Db(double db) => db <= GainStage.MinDb ? Loc.T("Off") : $"{db:+0;-0;0} dB";
        txtSystemGain.Text = Db(S.SystemGainDb);
        // In auto level the label shows the engine's current gain and the slider is disabled.
        txtMicGain.Text = S.MicAutoLevel ? Loc.F("Auto", Engine.Processing.MicGain.CurrentDb) : Db(S.MicGainDb);
        sldMicGain.IsEnabled = !S.MicAutoLevel;
    }

    private void UpdateCheck()
    {
        // Seconds left use integer division, e.g. 3.5 seconds recorded shows 10 − 3 = 7.
        btnTest.Content = _take is not null
            ? Loc.F("TestRecording", TestSeconds - _takeFrames / AudioClock.SampleRate)
            : Loc.T(_player is not null && !_listening ? "TestPlaying" : "Test10");
        btnListen.Content = Loc.T(_listening ? "ListenStop" : "Listen");
    }

    private void UpdateStatus()
    {
        if (Engine.IsRecording)
        {
            // Elapsed time comes from the engine's frame count divided by the sample rate.
            var elapsed = TimeSpan.FromSeconds(Engine.RecordedFrames / (double)AudioClock.SampleRate).ToString(@"hh\:mm\:ss");
            string state = Engine.IsPaused ? Loc.T("Paused")
                : S.SplitEnabled ? Loc.F("RecordingPart", Engine.CurrentPart) : Loc.T("Recording");
            txtStatus.Text = $"{state} · {elapsed}";
        }
        else
        {
            txtStatus.Text = _savedCount >= 0 ? Loc.F("Saved", _savedCount) : Loc.T("Ready");
        }
        // A source that is off dims its meter.
        meterSystem.Dimmed = Engine.SystemOff;
        meterMic.Dimmed = Engine.MicOff;
        // One line per problem found, nulls dropped; an empty result means both sources are on and
        // active.
        txtSources.Text = string.Join("\n", new[]
        {
            Engine.SystemOff && Engine.MicOff ? Loc.T("BothOff")
                : Engine.SystemOff ? Loc.T("OnlyMic") : Engine.MicOff ? Loc.T("OnlySys") : null,
            !Engine.SystemOff && !Engine.SystemTrack.IsActive ? Loc.T("SysMissing") : null,
            !Engine.MicOff && !Engine.MicTrack.IsActive ? Loc.T("MicMissing") : null,
        }.OfType<string>());
        // Both sources on and active: how far apart they may sit, the larger of their offsets.
        bool sync = txtSources.Text.Length == 0;
        // When nothing is wrong the line shows the larger of the two capture offsets instead.
        if (sync) txtSources.Text = Loc.F("SyncOk", Math.Max(Engine.SystemCapture.OffsetMs, Engine.MicCapture.OffsetMs));
        // Colour from the Ok or Warn resource, so it follows the resource in use.
        txtSources.SetResourceReference(TextBlock.ForegroundProperty, sync ? "Ok" : "Warn");
        // Recording can end without this window (a failure, a hotkey): the buttons follow.
        if ((string)btnRecord.Content != Loc.T(Engine.IsRecording ? "StopRec" : "StartRec")
            || (string)btnPause.Content != Loc.T(Engine.IsPaused ? "Resume" : "Pause"))
            UpdateAll();
    }

    /// <summary>
    /// Looks whether the microphone the engine records (the chosen one, or the default) is muted in
    /// Windows while this program's mute is off; Windows sends no notice of it.
    /// </summary>
    private void UpdateExternalMute()
    {
        // No Windows-mute check while this program's mute is on or the microphone is off.
        string? mic = S.MicDeviceId;
        _extMutedId = App.Mute.IsActive || mic == CaptureSource.OffId ? null : Mta.Run(() =>
        {
            try
            {
                // With no chosen microphone the default capture endpoint is checked, as the engine
                // records it then.
                if (mic is null)
                {
                    using var enumerator = new MMDeviceEnumerator();
                    using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
                    mic = device.ID;
                }
                // The id is kept only when muted, so Mute_Click knows which endpoint to unmute.
                return EndpointMute.Get(mic) ? mic : null;
            }
            catch { return null; } // нет устройства
        });
        // The mute texts are rebuilt at once from the new result.
        UpdateMute();
    }

    private void UpdateMute()
    {
        bool muted = App.Mute.IsActive;
        string key = S.HotkeyMute;
        // The hotkey counts only when set and not reported taken; a missing entry in App.HotkeyOk
        // counts as working.
        bool hasKey = key.Length > 0 && App.HotkeyOk.GetValueOrDefault(App.HkMute, true);
        // The tooltip lists each device's state, or nothing when there are none.
        var devices = App.Mute.GetStatus();
        // Each microphone's state; set only when it changes, so an open tooltip stays.
        string? states = devices.Count == 0 ? null
            : string.Join("\n", devices.Select(d => $"{d.Name}: {Loc.T(d.Muted ? "Muted" : "Active")}"));
        // Comparing first keeps an open tooltip when the text is unchanged.
        if ((string?)panelMute.ToolTip != states) panelMute.ToolTip = states;
        // A Windows mute seen while the program's mute is off takes over the panel, matching the
        // unmute branch of Mute_Click.
        if (!muted && _extMutedId is not null)
        {
            txtMuteTitle.Text = Loc.T("ExtMutedTitle");
            txtMuteHint.Text = Loc.T("ExtMutedHint");
            btnMute.Content = Loc.T("ExtUnmuteBtn");
            return;
        }
        txtMuteTitle.Text = Loc.T(muted ? "MutedTitle" : "UnmutedTitle");
        if (muted)
        {
            // The hint counts only devices that report being muted.
            int count = devices.Count(d => d.Muted);
            txtMuteHint.Text = hasKey ? Loc.F("MutedHint", count, key) : Loc.F("MutedHintNoKey", count);
        }
        else
        {
            txtMuteHint.Text = hasKey ? Loc.F("UnmutedHint", key) : Loc.T("UnmutedHintNoKey");
        }
        // A set hotkey that Windows refused adds a note to either hint.
        if (key.Length > 0 && !hasKey) txtMuteHint.Text += " " + Loc.T("HkTakenShort");
        // Button text follows the program's own mute.
        btnMute.Content = Loc.T(muted ? "UnmuteBtn" : "MuteBtn");
    }

    /// <summary>Where the name is taken in the folder, says which name the recording will get.</summary>
    private void UpdateNameHint()
    {
        // Suffixes follow the same order as the files: mix, then system and microphone.
        string name = FileNaming.Sanitize(txtName.Text);
        var suffixes = new List<string>();
        if (S.Mixed) suffixes.Add(Loc.T("SufMix"));
        if (S.Separate) { suffixes.Add(Loc.T("SufSys")); suffixes.Add(Loc.T("SufMic")); }
        // Hidden during a take or when no files would be written.
        if (Engine.IsRecording || suffixes.Count == 0)
        {
            txtNameTaken.Visibility = Visibility.Collapsed;
            return;
        }
        // head is the name as typed, with the first part label when splitting.
        string? label = S.SplitEnabled ? Loc.T("PartLabel") : null;
        string head = label is null ? name : $"{name} {label}1";
        // The first file of part 1 minus its first suffix leaves the name BuildSet chose.
        string first = Path.GetFileNameWithoutExtension(
            FileNaming.BuildSet(CurrentFolder, name, label, 1, suffixes, S.Format.Extension())[0]);
        string given = first[..^suffixes[0].Length];
        txtNameTaken.Text = Loc.F("NameTakenHint", given);
        // The hint shows only when that name differs from the typed one.
        txtNameTaken.Visibility = given == head ? Visibility.Collapsed : Visibility.Visible;
    }
}
