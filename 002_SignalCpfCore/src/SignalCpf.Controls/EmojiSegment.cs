/*
 * One piece of the segmenter's output, tagged as plain text or emoji.
 */
namespace SignalCpf.Controls;

public readonly record struct EmojiSegment(EmojiSegmentKind Kind, string Value);
