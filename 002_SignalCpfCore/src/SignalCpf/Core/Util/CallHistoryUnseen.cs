using SignalCpf.Core.Models;

namespace SignalCpf.Core.Util;

/// <summary>Which call-history rows count as unseen missed calls (Desktop Calls notification badge).</summary>
public static class CallHistoryUnseen
{
    /// <summary>Whether a row upserted from a sync event should start unseen (desktop badge).</summary>
    public static bool IsUnseenOnInsert(CallHistoryItem item) =>
        !item.IsOutgoing && !item.Accepted
        && CallLinkStorage.TryRoomIdFromConversation(item.ConversationId) is null
        && item.EndReason == DirectCallEndReason.Missed;
}
