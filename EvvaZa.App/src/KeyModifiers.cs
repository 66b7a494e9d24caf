namespace EvvaZa.App;

/// <summary>Hotkey modifiers; the values of Win32's MOD_ flags and of WPF's ModifierKeys.</summary>
[Flags]
public enum KeyModifiers
{
    None = 0,
    Alt = 1,
    Control = 2,
    Shift = 4,
    Win = 8,
}
