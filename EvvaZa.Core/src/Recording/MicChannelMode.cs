namespace EvvaZa.Core.Recording;

/// <summary>Channels of the microphone track; Auto follows the device.</summary>
public enum MicChannelMode { Auto, Mono, Stereo }
