namespace EvvaZa.Core.Audio;

/// <summary>
/// One source's audio on the shared clock: capture writes into <see cref="Buffer"/>, the engine
/// reads from it. Inactive while no device delivers.
/// </summary>
public sealed class SourceTrack
{
    public SourceTrack(string name, AudioClock clock)
    {
        Name = name;
        Clock = clock;
    }

    public string Name { get; }
    public AudioClock Clock { get; }
    public TrackBuffer Buffer { get; } = new();
    public bool IsActive { get; internal set; }
}
