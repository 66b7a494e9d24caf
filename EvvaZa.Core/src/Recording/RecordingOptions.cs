/*
 * Settings for one recording, fixed at creation through init. Only Folder and BaseName must be
 * supplied; by default just the mixed track is written, as medium-quality MP3.
 */
using EvvaZa.Core.Output;

namespace EvvaZa.Core.Recording;

public sealed class RecordingOptions
{
    public required string Folder { get; init; }
    public required string BaseName { get; init; }
    public bool Mixed { get; init; } = true;
    public bool Separate { get; init; }
    public OutputFormat Format { get; init; } = OutputFormat.Mp3Medium;
    public MicChannelMode MicChannels { get; init; }

    public SplitMode Split { get; init; }
    /// <summary>
    /// Read only when Split is ByTime.
    /// </summary>
    public TimeSpan SplitEvery { get; init; } = TimeSpan.FromHours(1);
    /// <summary>
    /// A 2 GiB default, read only when Split is BySize.
    /// </summary>
    public long SplitSizeBytes { get; init; } = 2L * 1024 * 1024 * 1024;

    // подписи в именах файлов: метка части и суффиксы дорожек
    public string PartLabel { get; init; } = "ч";
    /// <summary>
    /// Empty, so the mixed file carries the bare base name.
    /// </summary>
    public string MixSuffix { get; init; } = "";
    public string SystemSuffix { get; init; } = " - система";
    public string MicSuffix { get; init; } = " - микрофон";
}
