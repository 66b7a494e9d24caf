/*
 * Shows the app's tray icon through a WinForms NotifyIcon, with one of four images chosen from
 * recording and mute state. Menu items and a left click only call the callbacks passed to the
 * constructor. State comes back in through Update, which swaps the image, sets the tooltip and
 * rebuilds the menu. The menu is also rebuilt on a language change. The class owns the NotifyIcon,
 * its menu and the four images, and frees them in Dispose.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EvvaZa.App;

/// <summary>
/// Иконка в трее. Контекстное меню пересоздаётся из кода при смене языка и состояния записи.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly Icon _normal, _rec, _mute, _recMute;
    private readonly Action _show, _toggleRecord, _togglePause, _toggleMute, _exit;

    /// <summary>
    /// Last state passed to Update, all false at start; Rebuild reads these to choose labels.
    /// </summary>
    private bool _recording, _paused, _muted;

    public TrayIcon(Action show, Action toggleRecord, Action togglePause, Action toggleMute, Action exit)
    {
        _show = show; _toggleRecord = toggleRecord; _togglePause = togglePause; _toggleMute = toggleMute; _exit = exit;

        _normal = LoadIcon("app.ico");
        _rec = LoadIcon("tray-rec.ico");
        _mute = LoadIcon("tray-mute.ico");
        _recMute = LoadIcon("tray-rec-mute.ico");

        _icon = new NotifyIcon { Icon = _normal, Visible = true, Text = "EvvaZa" };
        // Only a left click shows the window; a right click opens the context menu.
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) _show(); };

        // Subscribed so menu labels follow the language; Dispose unsubscribes.
        Loc.I.LanguageChanged += Rebuild;
        Rebuild();
    }

    public void Update(bool recording, bool paused, bool muted)
    {
        // Unchanged state returns at once, so no new menu is built.
        if (recording == _recording && paused == _paused && muted == _muted) return;
        (_recording, _paused, _muted) = (recording, paused, muted);

        // Pausing does not change the image; recording and muted together picks the
        // recording-muted icon.
        _icon.Icon = recording ? muted ? _recMute : _rec : muted ? _mute : _normal;

        var tip = new List<string> { "EvvaZa" };
        if (recording) tip.Add(paused ? Loc.T("Paused") : Loc.T("TrayRecording"));
        if (muted) tip.Add(Loc.T("TrayMuted"));
        // Example: recording, paused and muted gives "EvvaZa · Paused · Muted" in localized
        // text.
        _icon.Text = string.Join(" · ", tip);

        Rebuild();
    }

    /// <summary>
    /// The timeout argument is in milliseconds.
    /// </summary>
    public void Balloon(string text) => _icon.ShowBalloonTip(5000, "EvvaZa", text, ToolTipIcon.Info);

    private void Rebuild()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add(Loc.T("TrayShow"), null, (_, _) => _show());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Loc.T(_recording ? "StopRec" : "StartRec"), null, (_, _) => _toggleRecord());
        // Pause is only clickable while recording.
        menu.Items.Add(Loc.T(_paused ? "Resume" : "Pause"), null, (_, _) => _togglePause()).Enabled = _recording;
        menu.Items.Add(Loc.T(_muted ? "UnmuteBtn" : "MuteBtn"), null, (_, _) => _toggleMute());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Loc.T("TrayExit"), null, (_, _) => _exit());

        // The new menu is attached before the old one is disposed, so the icon always has a menu.
        var old = _icon.ContextMenuStrip;
        _icon.ContextMenuStrip = menu;
        old?.Dispose();
    }

    private static Icon LoadIcon(string name)
    {
        using var stream = System.Windows.Application.GetResourceStream(
            new Uri($"pack://application:,,,/Assets/{name}")).Stream;
        // Takes the image closest to the system small-icon size from the .ico resource.
        return new Icon(stream, SystemInformation.SmallIconSize);
    }

    public void Dispose()
    {
        Loc.I.LanguageChanged -= Rebuild;
        _icon.Visible = false;
        // The icon frees neither its menu nor the images it shows.
        var menu = _icon.ContextMenuStrip;
        // The menu is read before the icon is disposed, then freed after it.
        _icon.Dispose();
        menu?.Dispose();
        _normal.Dispose(); _rec.Dispose(); _mute.Dispose(); _recMute.Dispose();
    }
}
