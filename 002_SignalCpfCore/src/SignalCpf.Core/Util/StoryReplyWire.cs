/*
 * Holds the rules and conversions for story replies. These cover who may reply, where a reply is
 * stored and delivered, and the conversion of the story context to and from protobuf. They also
 * cover matching replies to a story, deletion rights, hiding in group chats, badge and
 * notification decisions, and preview text. `MessageStoryContext` (author id plus sent timestamp)
 * links a reply to its story. `Create` and `ToProto` build it for sending, `FromProto` reads it on
 * receipt, and `Matches`, `ShouldList` and `TryGetTarget` use it to look replies up.
 */
using System;
using System.Linq;
using Google.Protobuf;
using Belvevio;
using SignalCpf.Core.Compat;
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Util;

/// <summary>
/// Story 回复协议（DataMessage.storyContext + 群场景投递目标）。
/// </summary>
public static class StoryReplyWire
{
    public const string PreviewPrefix = "回复动态：";

    public static bool CanReply(StoryItem? item, string localAci, long nowMs)
    {
        // A reply needs an incoming story that allows replies, has a timestamp and author, has not
        // expired, and was not written by the local ACI (compared ignoring case). A group story
        // also needs a conversation id, because `ConversationId` returns it for group items.
        if (item is null || !item.AllowsReplies || item.IsOutgoing)
        {
            return false;
        }

        if (item.TimestampMs <= 0 || string.IsNullOrWhiteSpace(item.AuthorServiceId))
        {
            return false;
        }

        if (StoryExpire.IsExpired(item.ExpiresAtMs, nowMs))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(localAci)
            && string.Equals(item.AuthorServiceId, localAci, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (item.IsGroup && string.IsNullOrWhiteSpace(item.ConversationId))
        {
            return false;
        }

        return true;
    }

    /// <summary>发送落库用的对话 ID（1:1=作者 ACI；群=群组标识）</summary>
    public static string ConversationId(StoryItem item) =>
        item.IsGroup ? item.ConversationId : item.AuthorServiceId;

    /// <summary>1:1 消息投递目标；群走群组标识</summary>
    public static string? RecipientServiceId(StoryItem item) =>
        item.IsGroup ? null : item.AuthorServiceId;

    /// <summary>
    /// The author is trimmed, so the context compares equal to trimmed ids stored elsewhere.
    /// </summary>
    public static MessageStoryContext Create(StoryItem item) =>
        new(item.AuthorServiceId.Trim(), item.TimestampMs);

    public static DataMessage.Types.StoryContext ToProto(MessageStoryContext ctx)
    {
        // A negative sent time is clamped to 0 before the unsigned cast. Both the string and, when
        // it parses, the big-endian binary author id are written.
        var proto = new DataMessage.Types.StoryContext
        {
            AuthorAci = ctx.AuthorServiceId,
            SentTimestamp = (ulong)Math.Max(0, ctx.SentAtMs)
        };
        if (Guid.TryParse(ctx.AuthorServiceId, out var aci))
        {
            proto.AuthorAciBinary = ByteString.CopyFrom(aci.ToByteArray(bigEndian: true));
        }

        return proto;
    }

    public static MessageStoryContext? FromProto(DataMessage.Types.StoryContext? proto)
    {
        if (proto is null)
        {
            return null;
        }

        var author = proto.AuthorAci;
        // The string author wins. The binary form is used only when the string is blank and
        // exactly 16 bytes long, and an all-zero GUID is ignored.
        if (string.IsNullOrWhiteSpace(author) && proto.AuthorAciBinary.Length == 16)
        {
            var guid = GuidCompat.FromBytes(proto.AuthorAciBinary.Span, bigEndian: true);
            if (guid != Guid.Empty)
            {
                author = guid.ToString();
            }
        }

        // A context with no author or a zero timestamp is dropped as null.
        if (string.IsNullOrWhiteSpace(author) || proto.SentTimestamp == 0)
        {
            return null;
        }

        return new MessageStoryContext(author.Trim(), (long)proto.SentTimestamp);
    }

    /// <summary>Story 回复正文的预览文本</summary>
    public static string FormatPreview(string? body)
    {
        // A blank body gives the bare reply label; otherwise the prefix is followed by the trimmed
        // text.
        var text = string.IsNullOrWhiteSpace(body) ? "" : body.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return "回复动态";
        }

        return PreviewPrefix + text;
    }

    /// <summary>气泡引用块标题；原动态 Story 命中时用动态内容前缀替换。</summary>
    public static string FormatQuoteLabel(bool storyFound, string? storyPreview)
    {
        // A story that cannot be found shows the expired label. A found story with a blank preview
        // shows the bare reply label.
        if (!storyFound)
        {
            return "动态已过期";
        }

        if (string.IsNullOrWhiteSpace(storyPreview))
        {
            return "回复动态";
        }

        return PreviewPrefix + storyPreview.Trim();
    }

    /// <summary>线程作者 + 时间戳匹配</summary>
    public static bool Matches(MessageStoryContext? ctx, string? authorServiceId, long timestampMs)
    {
        if (ctx is null || timestampMs <= 0 || string.IsNullOrWhiteSpace(authorServiceId))
        {
            return false;
        }

        // The timestamp must match exactly, and the author is compared ignoring case but without
        // trimming.
        if (ctx.SentAtMs != timestampMs)
        {
            return false;
        }

        return string.Equals(ctx.AuthorServiceId, authorServiceId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>消息是否为某条 Story 的回复（按 storyContext）</summary>
    public static bool ShouldList(ChatMessage? message, string? authorServiceId, long timestampMs)
    {
        return message is not null
               && !message.IsDeleted
               && Matches(message.StoryContext, authorServiceId, timestampMs);
    }

    /// <summary>「仅我删除」：只允许删自己发送的回复</summary>
    public static bool CanDeleteForMe(ChatMessage? reply, string? selfAci)
    {
        // Deleting requires a live reply with a story context, a message id and a conversation id.
        if (reply is null || reply.IsDeleted || reply.StoryContext is null)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(reply.Id) || string.IsNullOrWhiteSpace(reply.ConversationId))
        {
            return false;
        }

        // Outgoing replies may always be deleted. An incoming one may be deleted only when its
        // sender equals `selfAci`, compared ignoring case.
        if (reply.IsOutgoing)
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(selfAci)
               && string.Equals(reply.SenderServiceId, selfAci, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>发出的回复 24 小时内可为所有人删除。</summary>
    public static bool CanDeleteForEveryone(ChatMessage? reply, string? selfAci, long nowMs)
    {
        // The window is inclusive: a reply sent at 1,000 may be deleted at 86,401,000 but not 1 ms
        // later. A send time after `nowMs` gives a negative difference and is allowed.
        const long twentyFourHours = 24L * 60 * 60 * 1000;
        return CanDeleteForMe(reply, selfAci)
               && reply!.SentAtMs > 0
               && nowMs - reply.SentAtMs <= twentyFourHours;
    }

    /// <summary>从消息取回复目标帖（供气泡「原始动态」）。</summary>
    public static bool TryGetTarget(
        ChatMessage? message,
        out string authorServiceId,
        out long timestampMs)
    {
        // The out values are reset first so that a false return never leaks partial data.
        authorServiceId = "";
        timestampMs = 0;
        if (message is null || message.IsDeleted || message.StoryContext is null)
        {
            return false;
        }

        var ctx = message.StoryContext;
        if (string.IsNullOrWhiteSpace(ctx.AuthorServiceId) || ctx.SentAtMs <= 0)
        {
            return false;
        }

        authorServiceId = ctx.AuthorServiceId;
        timestampMs = ctx.SentAtMs;
        return true;
    }

    /// <summary>群聊中的 Story 回复不在会话消息列表中显示。</summary>
    public static bool ShouldHideFromConversation(ChatMessage? message, bool conversationIsGroup)
    {
        // This hides every message with a story context in group chats, including reactions, and
        // no messages in 1:1 chats.
        return message?.StoryContext is not null && conversationIsGroup;
    }

    /// <summary>
    /// 计算 Story 回复徽章是否显示：1:1 只看自己的回复，群聊看任意回复。
    /// </summary>
    /// <param name="isGroup">会话是否群聊。</param>
    /// <param name="hasReplies">群聊时是否存在该 Story 的任意回复。</param>
    /// <param name="hasRepliesFromSelf">当前用户是否发出过该 Story 的回复。</param>
    public static bool ShouldShowReplyBadge(bool isGroup, bool hasReplies, bool hasRepliesFromSelf)
    {
        // In 1:1 chats only the user's own replies count. In groups, any reply shows the badge.
        if (!isGroup)
        {
            return hasRepliesFromSelf;
        }

        return hasReplies || hasRepliesFromSelf;
    }

    /// <summary>Story 回复徽章 flags key（作者 ID 小写）。</summary>
    public static string FlagsKey(string authorServiceId, long timestampMs) =>
        $"{authorServiceId.Trim().ToLowerInvariant()}\n{timestampMs}";

    /// <summary>
    /// 是否弹原生通知（无配置项）。
    /// 群聊：原 Story 存在，且来自当前用户，或自己先前已回复过该 Story。
    /// 1:1：storyContext 一律通知。
    /// </summary>
    public static bool ShouldNotify(bool isGroup, bool storyFound, bool storyFromSelf, bool hasPreviousReplyFromSelf)
    {
        // In 1:1 chats every story reply notifies. In groups, the story must be found and either
        // be the user's own or one the user already replied to.
        if (!isGroup)
        {
            return true;
        }

        if (!storyFound)
        {
            return false;
        }

        if (storyFromSelf)
        {
            return true;
        }

        return hasPreviousReplyFromSelf;
    }

    /// <summary>通知正文：表情回应走「用 👍 回应了你的动态」，否则为回复正文。</summary>
    public static string FormatNotificationBody(ChatMessage? message, bool storyFromSelf)
    {
        if (message is null)
        {
            return "回复动态";
        }

        // A reaction to the user's own story gets the full sentence; otherwise only the bare emoji
        // is shown.
        if (IsReactionNotification(message))
        {
            var emoji = message.Body.Trim();
            return storyFromSelf ? $"用 {emoji} 回应了你的动态" : emoji;
        }

        var text = string.IsNullOrWhiteSpace(message.Body) ? "" : message.Body.Trim();
        return string.IsNullOrEmpty(text) ? "回复动态" : text;
    }

    private static bool IsReactionNotification(ChatMessage message)
    {
        if (!StoryReactionWire.IsReaction(message))
        {
            return false;
        }

        var text = message.Body.Trim();
        // Any letter or digit makes the body count as a text reply, so "ok", which passes
        // `IsReaction`, is shown as text.
        foreach (var c in text)
        {
            if (char.IsLetter(c) || char.IsDigit(c))
            {
                return false;
            }
        }

        return true;
    }
}
