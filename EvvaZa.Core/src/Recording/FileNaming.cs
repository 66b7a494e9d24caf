namespace EvvaZa.Core.Recording;

public static class FileNaming
{
    /// <summary>Аудиорасширения, которые снимаются с введённого имени.</summary>
    private static readonly string[] AudioExtensions = [".mp3", ".wav"];

    /// <summary>
    /// Uses dashes because ':' is not allowed in Windows file names. A time of 14:05:09 becomes
    /// 14-05-09.
    /// </summary>
    public static string Default(DateTime t) => t.ToString("yyyy-MM-dd HH-mm-ss");

    public static string Sanitize(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Invalid characters become '_' first. Trailing dots and spaces are trimmed afterwards
        // because Windows drops them from file names.
        string s = StripAudioExtension(new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()))
            .TrimEnd('.', ' ');
        // A name that is empty after cleaning gets the timestamp name.
        return s.Length == 0 ? Default(DateTime.Now) : s;
    }

    /// <summary>
    /// Расширение программа ставит сама, поэтому имя с .mp3 на конце превращалось бы в name.mp3.mp3.
    /// Снимает такие расширения с конца имени, в том числе повторённые.
    /// </summary>
    public static string StripAudioExtension(string name)
    {
        string s = name.Trim();
        bool stripped;
        do
        {
            stripped = false;
            string trimmed = s.TrimEnd('.', ' ');
            foreach (string ext in AudioExtensions)
                if (trimmed.Length > ext.Length && trimmed.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                {
                    s = trimmed[..^ext.Length].TrimEnd();
                    stripped = true;
                    break;
                }
        } while (stripped);
        return s;
    }

    /// <summary>
    /// Пути «голова+метка+номер+суффикс+ext» с первым номером, при котором ни один файл ещё не занят.
    /// Номер ставится перед суффиксом дорожки, чтобы дорожки одного набора имели общую основу.
    /// </summary>
    public static IReadOnlyList<string> BuildSet(string folder, string baseName, string? partLabel,
                                                 int part, IReadOnlyList<string> trackSuffixes, string extension)
    {
        string head = partLabel is null ? baseName : $"{baseName} {partLabel}{part}";
        // Stops only when every track path in the set is free. From n = 2 a " (2)" is added after
        // the part label, before the track suffix.
        for (int n = 1; ; n++)
        {
            string h = n == 1 ? head : $"{head} ({n})";
            var paths = trackSuffixes.Select(t => Path.Combine(folder, h + t + extension)).ToList();
            if (paths.All(p => !File.Exists(p))) return paths;
        }
    }
}
