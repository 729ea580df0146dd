/*
 * Records describing one story entry; its trailing parameters default to no payload, no local
 * path, unviewed and no replies.
 */
namespace SignalCpf.Core.Models;

public sealed record StoryItem(
    string AuthorServiceId,
    long TimestampMs,
    long ExpiresAtMs,
    bool IsOutgoing,
    bool IsGroup,
    string? ConversationId,
    string? Preview,
    bool AllowsReplies,
    byte[]? Payload = null,
    string? LocalPath = null,
    bool Viewed = false,
    bool HasReplies = false,
    bool HasRepliesFromSelf = false)
{
}

/// <summary>
/// Value-type pair matching StoryItem's two reply flags.
/// </summary>
public readonly record struct StoryReplyFlags(bool HasReplies, bool HasRepliesFromSelf);
