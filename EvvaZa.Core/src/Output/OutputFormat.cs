/*
 * Five choices of file encoding: WAV at two sample depths, MP3 at three settings.
 */
namespace EvvaZa.Core.Output;

public enum OutputFormat { Wav16, Wav24, Mp3High, Mp3Medium, Mp3Compact }
