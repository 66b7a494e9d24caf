using System.Windows.Input;

namespace EvvaZa.App;

/// <summary>
/// A key with its modifiers, kept in the settings as text such as "Ctrl+Shift+F9"
/// (<see cref="ToString"/> and <see cref="Parse"/> are inverses; "" is the empty hotkey).
/// </summary>
public readonly struct Hotkey
{
    private static readonly (KeyModifiers Flag, string Name)[] Names =
        [(KeyModifiers.Control, "Ctrl"), (KeyModifiers.Alt, "Alt"), (KeyModifiers.Shift, "Shift"), (KeyModifiers.Win, "Win")];

    public Hotkey(ModifierKeys modifiers, int virtualKey)
    {
        Modifiers = (KeyModifiers)modifiers;
        VirtualKey = virtualKey;
    }

    public KeyModifiers Modifiers { get; }
    public int VirtualKey { get; }
    public bool IsEmpty => VirtualKey == 0;

    public override string ToString()
    {
        if (IsEmpty) return "";
        var mods = Modifiers;
        var parts = Names.Where(n => mods.HasFlag(n.Flag)).Select(n => n.Name).ToList();
        parts.Add(KeyInterop.KeyFromVirtualKey(VirtualKey).ToString());
        return string.Join("+", parts);
    }

    /// <exception cref="FormatException">The text names no key, or a part it doesn't know.</exception>
    public static Hotkey Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return default;
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        var modifiers = KeyModifiers.None;
        foreach (var part in parts[..^1])
        {
            var name = Names.FirstOrDefault(n => n.Name.Equals(part, StringComparison.OrdinalIgnoreCase));
            if (name.Name is null) throw new FormatException($"Unknown modifier \"{part}\" in \"{text}\".");
            modifiers |= name.Flag;
        }
        if (!Enum.TryParse(parts[^1], true, out Key key) || key == Key.None || int.TryParse(parts[^1], out _))
            throw new FormatException($"Unknown key in \"{text}\".");
        return new Hotkey((ModifierKeys)modifiers, KeyInterop.VirtualKeyFromKey(key));
    }
}
