/*
 * Immutable records for link previews, mentions and styled spans located by start and length.
 */
namespace SignalCpf.Core.Models;

public sealed record LinkPreview(string Url, string Title, string Description, string? ImagePath = null);

public sealed record MessageMention(int Start, int Length, string Aci);

/// <summary>
/// Unknown comes first, so default(MessageTextStyleKind) is Unknown.
/// </summary>
public enum MessageTextStyleKind { Unknown, Bold, Italic, Spoiler, Strikethrough, Monospace }

public sealed record MessageTextStyle(int Start, int Length, MessageTextStyleKind Kind);
