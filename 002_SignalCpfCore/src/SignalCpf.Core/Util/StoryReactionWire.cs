/*
 * Validates emoji reactions to stories and builds them as a `DataMessage` that carries both a
 * Reaction and the story context that `StoryReplyWire` produces. A user may react exactly when
 * they may reply. `IsReaction` is also what `StoryReplyWire` relies on to classify reply
 * notifications.
 */
using System;
using Google.Protobuf;
using Belvevio;
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Util;

/// <summary>Story 表情回应（DataMessage.Reaction + storyContext）</summary>
public static class StoryReactionWire
{
    /// <summary>表情长度上限（含 ZWJ 等）</summary>
    public const int MaxEmojiChars = 32;

    public static bool CanReact(StoryItem item, string localAci, long nowMs)
    {
        return StoryReplyWire.CanReply(item, localAci, nowMs);
    }

    /// <summary>去首尾空白；过长或含空白/换行返回 null</summary>
    public static string? TryNormalizeEmoji(string? emoji)
    {
        if (string.IsNullOrWhiteSpace(emoji))
        {
            return null;
        }

        // The length limit counts UTF-16 chars after trimming, so a long emoji joined by ZWJ
        // sequences can reach 32 quickly.
        var e = emoji.Trim();
        if (e.Length > MaxEmojiChars)
        {
            return null;
        }

        // Only spaces, '\n' and '\r' inside the trimmed text are rejected; other whitespace such
        // as tabs is not checked here.
        if (e.Contains('\n') || e.Contains('\r') || e.Contains(' '))
        {
            return null;
        }

        return e;
    }

    public static bool IsReaction(ChatMessage? message)
    {
        if (message is null || message.IsDeleted || message.StoryContext is null)
        {
            return false;
        }

        // Any short body with no spaces passes, so "ok" counts as a reaction while "hello world"
        // does not. `IsReactionNotification` narrows this further.
        var normalized = TryNormalizeEmoji(message.Body);
        return normalized is not null && normalized == message.Body.Trim();
    }

    public static DataMessage Create(StoryItem item, string emoji, long nowMs)
    {
        // The emoji is used as given, and Remove is always false. The target is the item's author
        // and its timestamp, cast to an unsigned value.
        var reaction = new DataMessage.Types.Reaction
        {
            Emoji = emoji,
            Remove = false,
            TargetAuthorAci = item.AuthorServiceId,
            TargetSentTimestamp = (ulong)item.TimestampMs
        };
        // The binary author id is added only when the author string parses as a GUID; its bytes
        // are written in big-endian order.
        if (Guid.TryParse(item.AuthorServiceId, out var aci))
        {
            reaction.TargetAuthorAciBinary = ByteString.CopyFrom(aci.ToByteArray(bigEndian: true));
        }

        // The message timestamp is the send time, and the story context is built from the same
        // item as the reaction target.
        return new DataMessage
        {
            Timestamp = (ulong)nowMs,
            Reaction = reaction,
            StoryContext = StoryReplyWire.ToProto(StoryReplyWire.Create(item))
        };
    }
}
