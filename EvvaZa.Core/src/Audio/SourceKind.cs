namespace EvvaZa.Core.Audio;

/// <summary>System = loopback of an output device, Microphone = a capture device.</summary>
public enum SourceKind { System, Microphone }
