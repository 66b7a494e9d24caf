using Microsoft.Win32;

namespace EvvaZa.App;

/// <summary>Start with Windows: a value in the current user's Run key that starts the exe in the tray.</summary>
public sealed class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private readonly string _name;

    public Autostart(string name) => _name = name;

    public bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(_name) is string;
        }
    }

    public void Enable(string exePath)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        key.SetValue(_name, Command(exePath));
    }

    public void Disable()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        key?.DeleteValue(_name, throwOnMissingValue: false);
    }

    /// <summary>Where autostart is on and the exe has moved, points it at the new path.</summary>
    public void RefreshPath(string? exePath)
    {
        if (exePath is null) return;
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        if (key?.GetValue(_name) is string current && current != Command(exePath)) Enable(exePath);
    }

    private static string Command(string exePath) => $"\"{exePath}\" --tray";
}
