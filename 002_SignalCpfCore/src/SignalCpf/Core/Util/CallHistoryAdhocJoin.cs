using SignalCpf.Core.Models;

namespace SignalCpf.Core.Util;

/// <summary>
/// Mirrors Desktop persisting an accepted ad-hoc/group join: CallHistoryItem(wasDeclined=false),
/// which then syncs Event.Accepted via SyncType.Update.
/// </summary>
public static class CallHistoryAdhocJoin
{
    /// <summary>
    /// Whether Desktop's accepted-call sync can run for this session.
    /// Requires a real room <c>callId</c> (era id), connected media, and no pending knock/start.
    /// </summary>
    public static bool CanAccept(DirectCallSession session)
    {
        if (!session.IsCallLink || session.WaitingForApproval)
            return false;
        if (session.Phase != DirectCallPhase.Connected)
            return false;
        if (string.IsNullOrWhiteSpace(session.GroupEraId) || session.CallId == 0)
            return false;
        // This rejects a session whose CallId was not derived from its current GroupEraId.
        return session.CallId == DirectCallCoordinator.CallIdFromEra(session.GroupEraId);
    }

    /// <summary>Upserted history row to persist and sync as Event.Accepted.</summary>
    public static CallHistoryItem ToAccepted(DirectCallSession session, CallHistoryItem? existing)
    {
        // The existing positive timestamp is kept so the upsert does not move the row; otherwise
        // the session start is used.
        var timestampMs = existing is not null && existing.TimestampMs > 0
            ? existing.TimestampMs
            : session.StartedAtMs;

        // These fields satisfy TryAccepted: Accepted is true, and the conversation id keeps the
        // type inferred as AdHocCall.
        return new CallHistoryItem(
            session.CallId,
            session.ConversationId,
            session.PeerServiceId,
            IsOutgoing: false,
            DirectCallMediaKind.Group,
            Accepted: true,
            DirectCallEndReason.LocalHangup,
            timestampMs);
    }
}
