/*
 * Three ways to split a recording: not at all, by time, or by size.
 */
namespace EvvaZa.Core.Recording;

public enum SplitMode { None, ByTime, BySize }
