namespace EvvaZa.Core.Output;

/// <summary>One output file of a recording; input is always interleaved stereo.</summary>
public interface ITrackWriter : IDisposable
{
    string Path { get; }
    long BytesWritten { get; }
    void Write(ReadOnlySpan<float> stereo, int frames);
}
