/*
 * Settings model saved as indented JSON. AppSettings holds language, folder, device, gain,
 * processing, output, split, hotkey and tray options with their defaults, plus a list of
 * RecentFolder entries. Load and Save read and write the whole object at a given path and ignore
 * I/O and parse errors.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Shapes;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using EvvaZa.Core.Dsp;
using EvvaZa.Core.Output;
using EvvaZa.Core.Recording;
using EvvaZa.Core.Windows;

namespace EvvaZa.App;

/// Последние использованные папки для вывода. Имя, набранное в каждой из них, сохраняется:
/// выбираешь папку в быстром списке — имя подставляется тем, что в ней было в прошлый раз.
public sealed class RecentFolder
{
    public string Path { get; set; } = "";
    public string? LastName { get; set; }
}

public sealed class AppSettings
{
    /// <summary>
    /// JsonStringEnumConverter writes enums such as OutputFormat and SplitMode by name rather than
    /// number, and indentation keeps the file readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public string Language { get; set; } = "ru";
    public string Folder { get; set; } = "";
    public List<RecentFolder> RecentFolders { get; set; } = new();
    public string KeptName { get; set; } = "";
    public bool NameFromFolder { get; set; }
    public bool KeepName { get; set; }
    public string? SystemDeviceId { get; set; }
    public string? MicDeviceId { get; set; }
    public double SystemGainDb { get; set; }
    public double MicGainDb { get; set; }
    public bool MicAutoLevel { get; set; }
    public bool EchoCancellation { get; set; }
    public NoiseSuppression NoiseSuppression { get; set; }
    public bool Mixed { get; set; } = true;
    public bool Separate { get; set; }
    public OutputFormat Format { get; set; } = OutputFormat.Wav16;
    public MicChannelMode MicChannels { get; set; }

    /// <summary>
    /// SplitMinutes is meant for SplitMode.ByTime, while SplitSizeInGb chooses the unit in which
    /// SplitSize is read.
    /// </summary>
    public bool SplitEnabled { get; set; }
    public SplitMode SplitMode { get; set; } = SplitMode.ByTime;
    public int SplitMinutes { get; set; } = 60;
    public double SplitSize { get; set; } = 2;
    public bool SplitSizeInGb { get; set; } = true;
    public string HotkeyMute { get; set; } = "";
    public string HotkeyRecord { get; set; } = "";
    public string HotkeyPause { get; set; } = "";
    public bool CloseToTray { get; set; } = true;

    public static AppSettings Load(string path)
    {
        // A missing file, invalid JSON or a literal null all yield a fresh instance. Properties
        // absent from the file keep their initializer defaults, for example Mixed = true and
        // SplitMinutes = 60.
        try { if (File.Exists(path)) return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Json) ?? new(); }
        catch { }
        return new AppSettings();
    }

    public void Save(string path)
    {
        // Write errors are swallowed, so the caller gets no signal when saving fails.
        try { File.WriteAllText(path, JsonSerializer.Serialize(this, Json)); }
        catch { }
    }
}
