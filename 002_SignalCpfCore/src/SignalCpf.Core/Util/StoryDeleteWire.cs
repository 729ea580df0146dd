/*
 * Rules and message builders for deleting one's own story for everyone and syncing that to other
 * devices. CanDelete gates the action. Create builds the Delete DataMessage carrying the story's
 * sent timestamp, and DirectRecipients lists who receives it. CreateRecipientUpdate builds the
 * sync Sent message marked as a recipient update. On receipt, ShouldApply requires an author and a
 * positive target timestamp, and ShouldApplyRecipientUpdate accepts an update only when no
 * recipients remain.
 */
using Belvevio;
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Util;

/// <summary>动态"为所有人删除"（DataMessage.Delete）+ 多设备同步的纯函数。</summary>
public static class StoryDeleteWire
{
    /// <summary>只有自己发出、未过期且发出不超过 1 天的动态可删除。</summary>
    public static bool CanDelete(StoryItem? item, string selfAci, long nowMs)
    {
        if (item is not { IsOutgoing: true, TimestampMs: > 0 })
            return false;
        if (string.IsNullOrWhiteSpace(item.AuthorServiceId) || string.IsNullOrWhiteSpace(selfAci))
            return false;
        // The author is matched against the own ACI case-insensitively.
        if (!string.Equals(item.AuthorServiceId, selfAci, StringComparison.OrdinalIgnoreCase))
            return false;
        if (StoryExpire.IsExpired(item.ExpiresAtMs, nowMs))
            return false;
        // Both the expiry check and the 24-hour window from TimestampMs must pass. A zero
        // ExpiresAtMs counts as not expired, which leaves only the window.
        return nowMs - item.TimestampMs <= StoryExpire.DurationMs;
    }

    /// <summary>收到的删除须带作者与目标时间戳才处理。</summary>
    public static bool ShouldApply(string? authorServiceId, long targetSentTimestamp)
        => !string.IsNullOrWhiteSpace(authorServiceId) && targetSentTimestamp > 0;

    /// <summary>剩余收件人为空时才应用同步来的收件人更新。</summary>
    public static bool ShouldApplyRecipientUpdate(
        System.Collections.Generic.IEnumerable<SyncMessage.Types.Sent.Types.StoryMessageRecipient>? remaining)
        => remaining is null || !remaining.Any();


    /// <summary>只构造 DataMessage（Delete），调用方装壳（1-1 / 群）后发送。</summary>
    public static DataMessage Create(long targetSentTimestamp, long nowMs)
        => new()
        {
            Timestamp = (ulong)nowMs,
            Delete = new DataMessage.Types.Delete
            {
                TargetSentTimestamp = (ulong)targetSentTimestamp
            }
        };

    /// <summary>多设备同步用的 IsRecipientUpdate Sent 壳。</summary>
    public static SyncMessage.Types.Sent CreateRecipientUpdate(long storyTimestampMs)
        => new()
        {
            Timestamp = (ulong)storyTimestampMs,
            IsRecipientUpdate = true
        };

    /// <summary>动态删除的直接收件人集（去重、保序）：“我的动态”收件人加上各有效自定义清单的收件人。</summary>
    public static IReadOnlyList<string> DirectRecipients(
        IEnumerable<Conversation> conversations,
        string? localAci,
        StoryDistributionList? myStory,
        IEnumerable<StoryDistributionList>? customLists = null)
    {
        // Recipients are kept in first-seen order and compared case-insensitively, so an ID in
        // both My Story and a custom list appears once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var dest = new List<string>();
        void AddRange(IReadOnlyList<string> ids)
        {
            foreach (var id in ids)
                if (seen.Add(id))
                    dest.Add(id);
        }

        AddRange(StorySend.RecipientsForMyStory(conversations, localAci, myStory));

        // With no custom lists, only the My Story recipients are returned. BlockedDirectIds is
        // computed once and shared by every active list.
        if (customLists is null)
            return dest;
        var blocked = StorySend.BlockedDirectIds(conversations);
        foreach (var list in customLists)
        {
            if (!StorySend.IsActiveCustomList(list))
                continue;
            AddRange(StorySend.RecipientsForList(list.RecipientServiceIds, localAci, blocked));
        }

        return dest;
    }
}
