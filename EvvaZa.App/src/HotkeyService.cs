using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace EvvaZa.App;

/// <summary>
/// System-wide hotkeys (RegisterHotKey) on a hidden window of the UI thread.
/// </summary>
public sealed class HotkeyService : IDisposable
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    private const int WmHotkey = 0x0312;
    private const uint ModNoRepeat = 0x4000;

    private readonly HwndSource _window;
    private readonly HashSet<int> _registered = [];

    public HotkeyService()
    {
        // A hidden window (no styles, never shown) that receives WM_HOTKEY.
        _window = new HwndSource(0, 0, 0, 0, 0, "EvvaZa hotkeys", 0);
        _window.AddHook(WndProc);
    }

    public event Action<int>? Pressed;

    /// <summary>
    /// Replaces the hotkey of that id. An empty hotkey only unregisters. Without repeat a held key
    /// fires once. False when Windows refuses it (another program has it).
    /// </summary>
    public bool Register(int id, Hotkey hotkey, bool repeat)
    {
        Unregister(id);
        if (hotkey.IsEmpty) return true;
        uint modifiers = (uint)hotkey.Modifiers | (repeat ? 0 : ModNoRepeat);
        if (!RegisterHotKey(_window.Handle, id, modifiers, (uint)hotkey.VirtualKey)) return false;
        _registered.Add(id);
        return true;
    }

    public void Unregister(int id)
    {
        if (_registered.Remove(id)) UnregisterHotKey(_window.Handle, id);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WmHotkey)
        {
            handled = true;
            Pressed?.Invoke((int)wParam);
        }
        return 0;
    }

    public void Dispose()
    {
        foreach (int id in _registered.ToList()) Unregister(id);
        _window.RemoveHook(WndProc);
        _window.Dispose();
    }
}
