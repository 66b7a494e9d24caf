/*
 * Three sample encodings a WAV file can hold: 16-bit, 24-bit, or 32-bit float.
 */
namespace EvvaZa.Core.Output;

public enum WavSampleFormat { Pcm16, Pcm24, Float32 }
