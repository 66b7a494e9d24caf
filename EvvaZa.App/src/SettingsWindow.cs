/*
 * Provides a WPF window that edits the app's shared settings: global hotkeys, microphone channel
 * mode, close-to-tray and autostart. Every handler writes straight into App.Settings and calls
 * App.SaveSettings, so there is no separate apply or cancel step. While a hotkey box has focus,
 * all global hotkeys are unregistered so any combination can be typed. A key press stores the
 * combination and clears focus, and losing focus re-registers the hotkeys and redraws every box
 * with its taken or risky warning. ShellSelect opens Explorer on a folder with chosen files
 * selected, using shell item-ID lists that it frees itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvvaZa.Core.Recording;
using EvvaZa.Core.Windows;

namespace EvvaZa.App;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Reads App.Settings on every use, so every handler changes the one shared settings object.
    /// </summary>
    private static AppSettings S => App.Settings;

    /// <summary>
    /// Stays true while the constructor sets the radio buttons, so the Checked events this raises
    /// do not write or save settings.
    /// </summary>
    private bool _loading = true;

    public SettingsWindow()
    {
        InitializeComponent();

        ShowHotkeys();
        (S.MicChannels == MicChannelMode.Mono ? rbChMono
            : S.MicChannels == MicChannelMode.Stereo ? rbChStereo : rbChAuto).IsChecked = true;
        chkTray.IsChecked = S.CloseToTray;
        // Shows the state the autostart helper reports, not a stored flag.
        chkAutostart.IsChecked = App.Autostart.IsEnabled;

        _loading = false;
    }

    // ---- горячие клавиши ----
    private void ShowHotkeys()
    {
        // The hotkey id is the key in App.HotkeyOk. Its number must match the Tag of the matching
        // text box and clear button in the XAML.
        Bind(hkMute, errMute, S.HotkeyMute, App.HkMute);
        Bind(hkRecord, errRecord, S.HotkeyRecord, App.HkRecord);
        Bind(hkPause, errPause, S.HotkeyPause, App.HkPause);
    }

    /// <summary>Обычная клавиша без Ctrl/Alt/Win: такое сочетание перехватит набор текста.</summary>
    private static bool IsRisky(string text)
    {
        Hotkey hk;
        // A string that fails to parse, or an empty hotkey, is never flagged as risky.
        try { hk = Hotkey.Parse(text); }
        catch { return false; }
        if (hk.IsEmpty) return false;
        if ((hk.Modifiers & ~KeyModifiers.Shift) != 0) return false; // с Ctrl/Alt/Win сочетание безопасно
        // Example: Shift with A has only Shift as modifier and code 0x41, so it is risky; Ctrl
        // with A returns false at the line above.
        var vk = hk.VirtualKey;
        return vk is (>= 0x30 and <= 0x39)                  // 0-9
                  or (>= 0x41 and <= 0x5A)                  // A-Z
                  or (>= 0x60 and <= 0x6F)                  // цифровой блок в целом
                  or (>= 0xBA and <= 0xE2)                  // OEM-знаки
                  or (>= 0x21 and <= 0x28) or 0x2E          // навигация
                  or 0x08 or 0x09 or 0x0D or 0x20;          // Backspace Tab Enter Space
    }

    /// <summary>
    /// The box shows a prompt until a key is pressed.
    /// </summary>
    private void Hk_GotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // пока пишешь; иначе уже занятое сочетание просто не введёшь — перехватит сама запись
        App.UnregisterHotkeys();
        ((TextBox)sender).Text = Loc.T("HkPress");
    }

    /// <summary>
    /// Runs after Escape, after a stored key, or when the user clicks elsewhere, and restores the
    /// saved text.
    /// </summary>
    private void Hk_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        App.RegisterHotkeys();
        ShowHotkeys();
    }

    private void Hk_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Marks every key handled so nothing is typed into the box; it only ever shows a formatted
        // combination.
        e.Handled = true;
        var box = (TextBox)sender;
        var key = e.Key == Key.System ? e.SystemKey : e.Key; // Alt даёт System
        // Escape leaves the setting unchanged; clearing focus runs Hk_LostFocus, which restores
        // the hotkeys.
        if (key == Key.Escape) { Keyboard.ClearFocus(); return; }
        // A bare modifier press is ignored, so the user can hold Ctrl, Alt, Shift or Win first;
        // the combination is recorded on the first other key.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
            return;

        // Keyboard.Modifiers holds the modifiers pressed at the moment of this key.
        Set(box, new Hotkey(Keyboard.Modifiers, KeyInterop.VirtualKeyFromKey(key)).ToString());
    }

    private void Set(TextBox box, string text)
    {
        // The Tag is a string from the XAML; a value that is not a number throws, and an id that
        // matches no case changes nothing but still saves.
        switch (int.Parse((string)box.Tag))
        {
            case App.HkMute: S.HotkeyMute = text; break;
            case App.HkRecord: S.HotkeyRecord = text; break;
            case App.HkPause: S.HotkeyPause = text; break;
        }
        App.SaveSettings();
        // Clearing focus fires Hk_LostFocus, which registers the hotkeys again with the new value
        // and redraws the boxes.
        Keyboard.ClearFocus();
    }

    private void HkClear_Click(object sender, RoutedEventArgs e)
    {
        // An empty string means no hotkey. The button does not move focus into a box, so this
        // handler registers and redraws itself.
        switch (int.Parse((string)((Button)sender).Tag))
        {
            case App.HkMute: S.HotkeyMute = ""; break;
            case App.HkRecord: S.HotkeyRecord = ""; break;
            case App.HkPause: S.HotkeyPause = ""; break;
        }
        App.SaveSettings();
        App.RegisterHotkeys();
        ShowHotkeys();
    }

    // ---- микрофон ----
    private void Channels_Checked(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Reads all three buttons whichever one raised the event; when neither Mono nor Stereo is
        // checked, Auto is stored.
        S.MicChannels = rbChMono.IsChecked == true ? MicChannelMode.Mono
            : rbChStereo.IsChecked == true ? MicChannelMode.Stereo : MicChannelMode.Auto;
        App.SaveSettings();
    }

    // ---- прочее ----
    private void Tray_Click(object sender, RoutedEventArgs e)
    {
        S.CloseToTray = chkTray.IsChecked == true;
        App.SaveSettings();
    }

    private void Autostart_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (chkAutostart.IsChecked == true)
                App.Autostart.Enable(Environment.ProcessPath!);
            else
                App.Autostart.Disable();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "EvvaZa", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Syncs the tick with the real state, so a failed enable or disable puts the checkbox
        // back.
        chkAutostart.IsChecked = App.Autostart.IsEnabled;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Bind(TextBox box, TextBlock err, string text, int id)
    {
        box.Text = string.IsNullOrEmpty(text) ? Loc.T("HkNone") : text;

        // A hotkey counts as taken only when it is set and HotkeyOk holds false for its id; an id
        // missing from HotkeyOk counts as fine.
        var taken = !string.IsNullOrEmpty(text) && !App.HotkeyOk.GetValueOrDefault(id, true);
        var risky = !taken && IsRisky(text);
        // The text is set even when hidden; only the visibility line below decides whether a
        // warning shows.
        err.Text = Loc.T(taken ? "HkTaken" : "HkRisky");
        err.Foreground = (System.Windows.Media.Brush)FindResource(taken ? "Rec" : "Warn");
        err.Visibility = (taken || risky) ? Visibility.Visible : Visibility.Collapsed;
    }
}

/// <summary>
/// Открывает папку в проводнике и выделяет в ней файлы через API оболочки.
/// </summary>
internal static class ShellSelect
{
    // выделять можно только элементы из той же папки, что и открываемая

    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint ILCreateFromPathW(string path);

    [System.Runtime.InteropServices.DllImport("shell32.dll")]
    private static extern void ILFree(nint pidl);

    [System.Runtime.InteropServices.DllImport("shell32.dll")]
    private static extern int SHOpenFolderAndSelectItems(
        nint pidlFolder, uint cidl, nint[] apidl, uint flags);

    /// <summary>Открывает папку первого файла и выделяет в ней файлы из этой папки.</summary>
    public static bool OpenAndSelect(IReadOnlyList<string> files)
    {
        // The list must hold at least one path; the first path's directory is the folder that
        // opens.
        var folder = Path.GetDirectoryName(files[0]);
        if (folder is null) return false;

        var items = new List<nint>();
        var parent = nint.Zero;
        try
        {
            parent = ILCreateFromPathW(folder);
            if (parent == nint.Zero) return false;

            // Directories are compared ignoring case: with C:\a\x.wav first, c:\A\y.wav is
            // selected and C:\b\z.wav is skipped.
            foreach (var f in files)
                if (string.Equals(Path.GetDirectoryName(f), folder, StringComparison.OrdinalIgnoreCase))
                {
                    var item = ILCreateFromPathW(f);
                    if (item != nint.Zero) items.Add(item);
                }

            if (items.Count == 0) return false;
            // The call returns an HRESULT, and 0 means success.
            return SHOpenFolderAndSelectItems(parent, (uint)items.Count, items.ToArray(), 0) == 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Runs on every exit, early returns included, so each item-ID list created above is
            // freed.
            foreach (var item in items) ILFree(item);
            if (parent != nint.Zero) ILFree(parent);
        }
    }
}
