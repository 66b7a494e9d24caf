/*
 * Serves every piece of interface text in Russian or English from a single static table. The one
 * shared instance holds the current language. Code fetches strings through the static T and F
 * methods, and WPF bindings use the instance indexer. All three read the same table and the shared
 * instance's language, so assigning Lang changes what every later lookup returns. After a language
 * switch, bound indexer properties are told to re-read, and then LanguageChanged lets windows that
 * set text in code refill it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace EvvaZa.App;

/// <summary>
/// Язык интерфейса. Живет в коде, а не в xaml - меняется без пересоздания окон.
/// Окна берут строки из Loc.I и подписываются на LanguageChanged.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    /// <summary>
    /// Created during static initialization, before Strings, because static field initializers run
    /// in textual order. This is harmless only while the implicit constructor touches nothing in
    /// Strings. T always reads this instance's language, so even the indexer on some other Loc
    /// instance answers in I's language, not its own.
    /// </summary>
    public static Loc I { get; } = new();
    /// <summary>The program's name, the same in every language.</summary>
    public const string AppName = "EvvaZa";
    /// <summary>
    /// Holds only "ru" or "en", because the setter normalizes every assignment. It starts as "ru",
    /// so text is Russian until something assigns Lang.
    /// </summary>
    private string _lang = "ru";
    /// <summary>ru или en. Любое другое значение (в том числе пустое) = ru.</summary>
    public string Lang
    {
        // Returns the normalized code, so a caller that assigned "de" reads back "ru", not "de".
        get => _lang;
        // Assignment order matters: the field is updated first, then bindings are notified, then
        // code subscribers. Both notifications therefore see the new language when their handlers
        // call T.
        set
        {
            // The early return compares the raw value with the stored code, before normalization.
            // For example, while _lang is "ru", assigning "de" passes this check, _lang stays
            // "ru", and both notifications still fire. Assigning "en" twice fires them only once.
            if (_lang == value) return;
            // Matching is exact and case-sensitive: "EN" or "en-US" becomes "ru". A null value
            // also becomes "ru", because null == "en" is false.
            _lang = value == "en" ? "en" : "ru";
            // индексатор "[]" говорит WPF перечитать все привязки к индексатору
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            // Raised after the binding refresh, so windows that build text in code update after
            // the XAML bindings. Handlers run synchronously on the thread that assigned Lang.
            LanguageChanged?.Invoke();
        }
    }
    /// <summary>
    /// Raised only with the name "Item[]" in this class. Only listeners of the indexer (the WPF
    /// binding engine) react to it; no change notification is raised for Lang itself.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// A parameterless event for code-built text such as tray menus and hints. Subscribers must
    /// call T or F again in the handler; strings they stored earlier keep the old language.
    /// </summary>
    public event System.Action? LanguageChanged;

    /// <summary>Индексатор для WPF-привязок. {Binding L[Key]} перечитывает сам.</summary>
    public string this[string key] => T(key);

    /// <summary>
    /// Resolves a key in two steps: a dictionary lookup, then a pick between the two halves of the
    /// tuple based on the shared language. It never throws for an unknown key. The indexer and F
    /// both go through this method, so all lookup rules live here.
    /// </summary>
    public static string T(string key)
    {
        // An unknown key comes back unchanged. For example, T("Nope") returns "Nope" in either
        // language, so a mistyped key shows up on screen as its own name rather than failing. Keys
        // use the dictionary's default ordinal, case-sensitive comparison, so "Free" and "Free_"
        // are separate entries. A null key makes TryGetValue throw ArgumentNullException.
        if (!Strings.TryGetValue(key, out var p)) return key;
        // Checks only for "en"; anything else selects the Russian text, which matches the
        // invariant on _lang.
        return I._lang == "en" ? p.en : p.ru;
    }

    /// <summary>Строка с подстановкой. Плейсхолдеры те же {0},{1} что у string.Format.</summary>
    public static string F(string key, params object[] args) => string.Format(T(key), args);

    /// <summary>
    /// Maps each key to a (ru, en) pair; both halves must carry the same placeholders, because F
    /// formats whichever half T picked with the same arguments. The index-initializer syntax
    /// assigns entries one by one, so a duplicated key silently keeps its last pair instead of
    /// throwing. Custom numeric formats run through string.Format. For example, "Auto" uses
    /// {0:+0;-0;0}: 3 gives "auto +3 dB", -2 gives "auto -2 dB", 0 gives "auto 0 dB", and 2.6
    /// rounds to "auto +3 dB". "SyncOk" uses {0:0.0}, so 0.46 shows as "±0.5 ms". A brace meant as
    /// text would need doubling ({{ }}) in any entry passed to F, or string.Format throws
    /// FormatException. Passing fewer arguments than the highest placeholder also throws.
    /// </summary>
    private static readonly Dictionary<string, (string ru, string en)> Strings = new()
    {
        // окно и общее
        ["Settings"] = ("Настройки", "Settings"),
        ["About"] = ("О программе", "About"),
        ["Minimize"] = ("Свернуть", "Minimize"),
        ["Close"] = ("Закрыть", "Close"),

        // имя записи
        ["NameAndFolder"] = ("ИМЯ ЗАПИСИ И ПАПКА", "RECORDING NAME AND FOLDER"),
        ["ResetName"] = ("Вернуть имя по времени", "Reset to time-based name"),
        ["Browse"] = ("Обзор…", "Browse…"),
        ["OpenFolder"] = ("Открыть папку в Проводнике", "Open folder in Explorer"),
        ["ChooseFolder"] = ("Папка для записей", "Folder for recordings"),
        ["NameLocked"] = ("Имя нельзя менять, пока идет запись", "The name can't be changed while recording"),
        ["KeepName"] = ("Запомнить имя", "Keep name"),
        ["KeepNameTip"] = ("Имя остается в поле без номера, даже после перезапуска.\nЕсли такое имя в папке уже есть, запись получит следующий номер: \"Имя-1\", \"Имя-2\"…",
            "The name stays in the field without a number, even after a restart.\nIf the folder already has this name, the recording gets the next number: \"Name-1\", \"Name-2\"…"),
        ["NameTakenHint"] = ("Такой файл уже есть - запишется как \"{0}\"", "This file already exists - will be saved as \"{0}\""),
        ["NameFromFolder"] = ("Имя из папки", "Name from folder"),
        ["NameFromFolderTip"] = ("При выборе папки и при запуске в поле встает имя последней записи в эту папку",
            "When you pick a folder, and on startup, the field gets the name of the last recording in that folder"),
        ["RecentFolders"] = ("Последние папки (до 10). Серым - имя последней записи в папке",
            "Recent folders (up to 10). Grey - the name of the last recording there"),

        // устройства
        ["SystemSound"] = ("СИСТЕМНЫЙ ЗВУК", "SYSTEM SOUND"),
        ["Microphone"] = ("МИКРОФОН", "MICROPHONE"),
        ["Default"] = ("По умолчанию: {0}", "Default: {0}"),
        ["DefaultNone"] = ("По умолчанию", "Default"),
        ["Active"] = ("активно", "active"),
        ["Muted"] = ("заглушен", "muted"),
        ["DeviceOff"] = ("✕ Отключено (не записывать)", "✕ Off (don't record)"),
        ["Off"] = ("отключено", "off"),
        ["OnlyMic"] = ("● Записывается только микрофон", "● Recording the microphone only"),
        ["OnlySys"] = ("● Записывается только системный звук", "● Recording system sound only"),
        ["BothOff"] = ("● Оба источника отключены", "● Both sources are off"),
        ["ErrBothOff"] = ("Системный звук и микрофон отключены - записывать нечего.\nВыберите устройство хотя бы в одном из списков.",
            "System sound and microphone are both off - there is nothing to record.\nPick a device in at least one of the lists."),
        ["NoDevice"] = ("нет устройства", "no device"),
        ["Level"] = ("Уровень", "Level"),
        ["Gain"] = ("Усиление", "Gain"),

        // обработка (микрофон)
        ["AutoLevel"] = ("Автоуровень", "Auto level"),
        ["AutoLevelTip"] = ("Сам держит голос на ровной громкости, как в Discord", "Keeps your voice at an even level, like Discord does"),
        ["EchoCancel"] = ("Подавление эха", "Echo cancellation"),
        ["EchoCancelTip"] = ("Убирает звук колонок, попавший в микрофон. С наушниками не нужно. Первые 1-2 секунды после включения - обучение.",
            "Removes speaker sound picked up by the mic. Not needed with headphones. Takes 1-2 seconds to adapt after turning on."),
        ["Denoise"] = ("Шумодав", "Denoise"),
        ["NsOff"] = ("Выкл", "Off"),
        ["NsLow"] = ("Мягко", "Soft"),
        ["NsHigh"] = ("Сильно", "Strong"),
        ["NsTip"] = ("Убирает постоянный шум: шипение, гул, вентилятор", "Removes steady noise: hiss, hum, fans"),
        ["Auto"] = ("авто {0:+0;-0;0} dB", "auto {0:+0;-0;0} dB"),

        // режим записи
        ["RecordMode"] = ("РЕЖИМ ЗАПИСИ", "RECORDING MODE"),
        ["Mixed"] = ("Сведение (один файл)", "Mix (one file)"),
        ["Separate"] = ("Раздельные дорожки", "Separate tracks"),
        ["TwoFiles"] = ("2 файла", "2 files"),

        // качество
        ["Quality"] = ("КАЧЕСТВО", "QUALITY"),
        ["Compact"] = ("Компакт", "Compact"),
        ["QualityHintWav"] = ("WAV 16 бит, без потерь · ~{0} МБ/час на дорожку", "WAV 16-bit, lossless · ~{0} MB/hour per track"),
        ["QualityHintMp3"] = ("≈ {0} kbps · ~{1} МБ/час на дорожку", "≈ {0} kbps · ~{1} MB/hour per track"),

        // разбивка
        ["Split"] = ("РАЗБИВКА НА ЧАСТИ", "SPLIT INTO PARTS"),
        ["SplitEvery"] = ("По времени, каждые", "By time, every"),
        ["Min"] = ("мин", "min"),
        ["SplitUpTo"] = ("По размеру, до", "By size, up to"),
        ["MB"] = ("МБ", "MB"),
        ["GB"] = ("ГБ", "GB"),
        ["SplitHint"] = ("Все дорожки режутся в одной точке:", "All tracks are cut at the same point:"),
        ["SplitOffHint"] = ("Запись идет одним файлом на дорожку.", "One file per track."),

        // проверка
        ["Check"] = ("ПРОВЕРКА", "CHECK"),
        ["Test10"] = ("▶ Тест 10 сек", "▶ Test 10 s"),
        ["Test10Tip"] = ("Записывает 10 секунд с текущими настройками и проигрывает - слышно ровно то, что попадет в файл",
            "Records 10 seconds with current settings and plays them back - exactly what the file will sound like"),
        ["TestRecording"] = ("● Запись теста… {0}", "● Recording test… {0}"),
        ["TestPlaying"] = ("■ Остановить", "■ Stop"),
        ["Listen"] = ("🎧 Слушать микрофон", "🎧 Monitor mic"),
        ["ListenStop"] = ("🎧 Хватит слушать", "🎧 Stop monitoring"),
        ["ListenTip"] = ("Микрофон после обработки - в наушники, с задержкой ~0.3 с. Через колонки будет эхо.",
            "Processed mic to your headphones, ~0.3 s delay. Speakers will cause echo."),
        ["Ready"] = ("Готово к записи", "Ready to record"),
        ["Recording"] = ("Идет запись", "Recording"),
        ["RecordingPart"] = ("Идет запись · часть {0}", "Recording · part {0}"),
        ["Paused"] = ("Пауза", "Paused"),
        ["PartLabel"] = ("ч", "part"),
        ["Saved"] = ("Сохранено файлов: {0}", "Files saved: {0}"),

        // кнопки
        ["StartRec"] = ("Начать запись", "Start recording"),
        ["StopRec"] = ("Остановить запись", "Stop recording"),
        ["StopRecHold"] = ("Остановить запись - удерживайте кнопку", "Stop recording - press and hold"),
        ["Pause"] = ("Пауза", "Pause"),
        ["Resume"] = ("Продолжить", "Resume"),
        ["UnmuteBtn"] = ("Включить микрофоны", "Unmute microphones"),
        ["MuteBtn"] = ("Заглушить все", "Mute all"),
        ["MutedTitle"] = ("Все микрофоны заглушены системно", "All microphones are muted system-wide"),
        ["MutedHint"] = ("Устройств: {0} · нажмите кнопку или {1}, чтобы включить", "Devices: {0} · press the button or {1} to unmute"),
        ["UnmutedTitle"] = ("Микрофоны включены", "Microphones are on"),
        ["UnmutedHint"] = ("Кнопка или {0} - заглушить все микрофоны во всей системе", "Button or {0} mutes every microphone system-wide"),
        ["ExtMutedTitle"] = ("Микрофон выключен в Windows - не этой программой", "Microphone is muted in Windows - not by this program"),
        ["ExtMutedHint"] = ("Его заглушили вручную или другой программой. Пока он выключен, дорожка микрофона пишет тишину.",
            "It was muted manually or by another program. While muted, the mic track records silence."),
        ["ExtUnmuteBtn"] = ("Включить микрофон", "Unmute microphone"),
        ["MutedHintNoKey"] = ("Устройств: {0} · нажмите кнопку, чтобы включить", "Devices: {0} · press the button to unmute"),
        ["UnmutedHintNoKey"] = ("Кнопка заглушает все микрофоны во всей системе. Горячую клавишу можно назначить в ⚙",
            "The button mutes every microphone system-wide. A hotkey can be set in ⚙"),
        ["NoHotkey"] = ("горячую клавишу", "the hotkey"),
        ["SyncOk"] = ("● Синхронизация: ±{0:0.0} мс", "● Sync: ±{0:0.0} ms"),
        ["MicMissing"] = ("● Микрофон не подключен - пишется тишина", "● No microphone - recording silence"),
        ["SysMissing"] = ("● Нет устройства вывода - системный звук не пишется", "● No output device - system sound is silent"),
        ["FormatInfo"] = ("48 кГц · файлов: {0}", "48 kHz · files: {0}"),
        ["Free"] = ("Свободно: {0} (~{1} ч)", "Free: {0} (~{1} h)"),

        // трей
        ["TrayShow"] = ("Показать окно", "Show window"),
        ["TrayExit"] = ("Выход", "Exit"),
        ["TrayRecording"] = ("Идет запись", "Recording"),
        ["TrayMuted"] = ("Микрофоны заглушены", "Microphones muted"),
        ["TrayHidden"] = ("Программа работает в трее. Выход - через меню значка.", "Still running in the tray. Use the icon menu to exit."),

        // горячие клавиши
        ["Hotkeys"] = ("ГОРЯЧИЕ КЛАВИШИ", "HOTKEYS"),
        ["HkMute"] = ("Мут всех микрофонов", "Mute all microphones"),
        ["HkRecord"] = ("Старт / стоп записи", "Start / stop recording"),
        ["HkPause"] = ("Пауза", "Pause"),
        ["HkHint"] = ("Щелкните поле и нажмите клавишу или сочетание. Esc - отмена, ✕ - убрать.",
            "Click a field and press a key or a combination. Esc cancels, ✕ removes."),
        ["HkPress"] = ("нажмите клавишу…", "press a key…"),
        ["HkNone"] = ("не задана", "not set"),
        ["HkClear"] = ("Убрать клавишу", "Remove the key"),
        ["HkRisky"] = ("эта клавиша перестанет печататься в других программах", "this key will stop typing in other programs"),
        ["HkTaken"] = ("занято другой программой", "taken by another program"),
        ["HkTakenShort"] = ("(занято другой программой - смените в ⚙)", "(taken by another program - change it in ⚙)"),
        ["HkNeedMod"] = ("нужны Ctrl, Alt, Shift или Win", "use Ctrl, Alt, Shift or Win"),

        // настройки
        ["MicTrack"] = ("ДОРОЖКА МИКРОФОНА", "MICROPHONE TRACK"),
        ["Mono"] = ("Моно", "Mono"),
        ["Stereo"] = ("Стерео", "Stereo"),
        ["AutoCh"] = ("Авто", "Auto"),
        ["Other"] = ("ПРОЧЕЕ", "OTHER"),
        ["CloseToTray"] = ("Крестик сворачивает в трей", "Close button minimizes to tray"),
        ["Autostart"] = ("Запускать вместе с Windows (в трее)", "Start with Windows (in tray)"),

        // о программе
        ["Version"] = ("Версия {0}", "Version {0}"),
        ["Author"] = ("Автор", "Author"),
        ["Site"] = ("Сайт", "Website"),
        ["Support"] = ("Поддержать", "Support"),
        ["SupportAuthor"] = ("♥ Поддержать автора на Patreon", "♥ Support the author on Patreon"),
        ["SupportLava"] = ("или Lava - для России", "or Lava - for Russia"),
        ["ForRussia"] = (" - для России", " - for Russia"),
        ["QrHide"] = ("скрыть QR", "hide QR"),
        ["UsdtTip"] = ("Нажмите, чтобы скопировать адрес. Только USDT в сети TRON (TRC20)!",
            "Click to copy the address. USDT on the TRON network (TRC20) only!"),
        ["Free_"] = ("Программа распространяется бесплатно", "This program is free"),
        ["Licenses"] = ("Использует NAudio (MIT) и LAME (LGPL).", "Uses NAudio (MIT) and LAME (LGPL)."),
        ["Copied"] = ("Скопировано", "Copied"),

        // сообщения об ошибках и диалоги
        ["ErrNoMode"] = ("Выберите хотя бы один режим: сведение или раздельные дорожки.", "Choose at least one mode: mix or separate tracks."),
        ["ErrFolder"] = ("Не получается писать в папку:\n{0}\n\nВыберите другую папку.", "Can't write to the folder:\n{0}\n\nPlease choose another folder."),
        ["ErrRecording"] = ("Запись остановлена из-за ошибки:\n{0}", "Recording stopped due to an error:\n{0}"),
        ["ErrStart"] = ("Не удалось начать запись:\n{0}", "Couldn't start recording:\n{0}"),
        ["ConfirmExit"] = ("Идет запись. Остановить ее и выйти?", "Recording is in progress. Stop it and exit?"),
        ["RecoveredMics"] = ("Прошлый раз программа закрылась, не сняв мут. Микрофоны возвращены в исходное состояние: {0}.",
            "Last time the program closed while muted. Microphones restored: {0}."),

        // суффиксы имен дорожек
        ["SufMix"] = ("", ""),
        ["SufSys"] = (" - система", " - system"),
        ["SufMic"] = (" - микрофон", " - mic"),
    };
}
