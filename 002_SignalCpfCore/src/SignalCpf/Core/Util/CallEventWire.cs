/*
 * Converts call records to and from the protobuf call event carried inside a sync message.
 * Outbound, TryCreate (from an ended session) and TryDelete, TryObserved and TryAccepted (from a
 * history row) each check the call id and timestamp, pick a call type with TypeOf, and encode the
 * conversation id with TryConversationIdBytes. Each returns null if any step fails, and the
 * Try…Sync wrappers wrap a non-null event in a Content. Inbound, TryHistory filters events,
 * decodes the id with TryConversationId and builds a history row. The call type decides the id
 * encoding: group and ad-hoc ids are 32 raw bytes parsed from hex, while direct calls use 16 UUID
 * bytes.
 */
using Google.Protobuf;
using SignalCpf.Core.Compat;
using SignalCpf.Core.Models;
using SignalCpf.LibSignal.Native;
using Belvevio;

namespace SignalCpf.Core.Util;

/// <summary>
/// Wire mapping for <c>Content.syncMessage.callEvent</c> (Desktop CallLinkTable conversationId bytes).
/// </summary>
public static class CallEventWire
{
    /// <summary>
    /// Passes null through unchanged, so a caller gets no Content at all rather than an empty sync
    /// message; the three wrappers below follow the same pattern.
    /// </summary>
    public static Content? TrySync(DirectCallSession ended, bool accepted, DirectCallEndReason reason)
    {
        var ev = TryCreate(ended, accepted, reason);
        return ev is null ? null : new Content { SyncMessage = new SyncMessage { CallEvent = ev } };
    }

    public static Content? TryDeleteSync(CallHistoryItem item)
    {
        var ev = TryDelete(item);
        return ev is null ? null : new Content { SyncMessage = new SyncMessage { CallEvent = ev } };
    }

    public static Content? TryObservedSync(CallHistoryItem item)
    {
        var ev = TryObserved(item);
        return ev is null ? null : new Content { SyncMessage = new SyncMessage { CallEvent = ev } };
    }

    public static Content? TryAcceptedSync(CallHistoryItem item)
    {
        var ev = TryAccepted(item);
        return ev is null ? null : new Content { SyncMessage = new SyncMessage { CallEvent = ev } };
    }

    /// <summary>Builds a Delete event for one history row (Desktop <c>SyncType.Delete</c>).</summary>
    public static SyncMessage.Types.CallEvent? TryDelete(CallHistoryItem item)
    {
        // The timestamp is later cast to ulong, so rejecting values ≤ 0 keeps a negative time from
        // wrapping into a huge unsigned value.
        if (item.CallId == 0 || item.TimestampMs <= 0)
            return null;

        var type = TypeOf(item);
        // Direction here follows the row's IsOutgoing, whereas TryObserved and TryAccepted always
        // send Incoming.
        var convIdBytes = TryConversationIdBytes(item.ConversationId, item.PeerServiceId, type);
        if (convIdBytes is null)
            return null;

        return new SyncMessage.Types.CallEvent
        {
            ConversationId = ByteString.CopyFrom(convIdBytes),
            CallId = item.CallId,
            Timestamp = (ulong)item.TimestampMs,
            Type = type,
            Direction = item.IsOutgoing
                ? SyncMessage.Types.CallEvent.Types.Direction.Outgoing
                : SyncMessage.Types.CallEvent.Types.Direction.Incoming,
            Event = SyncMessage.Types.CallEvent.Types.Event.Delete,
        };
    }

    /// <summary>
    /// Builds <c>Event.Observed</c> for an incoming ad-hoc link ring. Does not sync acceptance —
    /// Desktop only syncs <c>Accepted</c> once the local session actually connects.
    /// </summary>
    public static SyncMessage.Types.CallEvent? TryObserved(CallHistoryItem item)
    {
        if (item.CallId == 0 || item.TimestampMs <= 0)
            return null;
        // Only call-link rows qualify; TypeOf(item) returns AdHocCall only when a room id can be
        // read from the conversation id.
        if (TypeOf(item) != SyncMessage.Types.CallEvent.Types.Type.AdHocCall)
            return null;

        var convIdBytes = TryConversationIdBytes(item.ConversationId, item.PeerServiceId, TypeOf(item));
        if (convIdBytes is null)
            return null;

        return new SyncMessage.Types.CallEvent
        {
            ConversationId = ByteString.CopyFrom(convIdBytes),
            CallId = item.CallId,
            Timestamp = (ulong)item.TimestampMs,
            Type = SyncMessage.Types.CallEvent.Types.Type.AdHocCall,
            Direction = SyncMessage.Types.CallEvent.Types.Direction.Incoming,
            Event = SyncMessage.Types.CallEvent.Types.Event.Observed,
        };
    }

    public static SyncMessage.Types.CallEvent? TryAccepted(CallHistoryItem item)
    {
        // Unlike TryObserved, this also requires the row to be marked accepted.
        if (item.CallId == 0 || item.TimestampMs <= 0 || !item.Accepted)
            return null;
        if (TypeOf(item) != SyncMessage.Types.CallEvent.Types.Type.AdHocCall)
            return null;

        var convIdBytes = TryConversationIdBytes(item.ConversationId, item.PeerServiceId, TypeOf(item));
        if (convIdBytes is null)
            return null;

        return new SyncMessage.Types.CallEvent
        {
            ConversationId = ByteString.CopyFrom(convIdBytes),
            CallId = item.CallId,
            Timestamp = (ulong)item.TimestampMs,
            Type = SyncMessage.Types.CallEvent.Types.Type.AdHocCall,
            Direction = SyncMessage.Types.CallEvent.Types.Direction.Incoming,
            Event = SyncMessage.Types.CallEvent.Types.Event.Accepted,
        };
    }

    /// <summary>Conversation id bytes for a history row (UUID, kind-0x05 group, or kind-0x05 ERK).</summary>
    public static byte[]? TryPeerIdBytes(CallHistoryItem item) =>
        TryConversationIdBytes(item.ConversationId, item.PeerServiceId, TypeOf(item));

    public static SyncMessage.Types.CallEvent? TryCreate(
        DirectCallSession ended, bool accepted, DirectCallEndReason reason)
    {
        // The session start time becomes the event timestamp, so it must be positive before the
        // ulong cast.
        if (ended.CallId == 0 || ended.StartedAtMs <= 0)
            return null;

        // Sessions still waiting for approval were never joined locally.
        if (ended.WaitingForApproval)
            return null;

        // Maps the outcome to an event kind: accepted gives Accepted, a Declined end reason gives
        // NotAccepted, and any other reason for an unaccepted call (for example Missed) gives
        // null, so no event is produced.
        var eventKind = accepted
            ? SyncMessage.Types.CallEvent.Types.Event.Accepted
            : reason == DirectCallEndReason.Declined
                ? SyncMessage.Types.CallEvent.Types.Event.NotAccepted
                : (SyncMessage.Types.CallEvent.Types.Event?)null;

        if (eventKind is null)
            return null;

        var type = TypeOf(ended);
        var convIdBytes = TryConversationIdBytes(ended.ConversationId, ended.PeerServiceId, type);
        if (convIdBytes is null)
            return null;

        // Ad-hoc calls are always Incoming. For example, an outgoing video call yields Outgoing,
        // but an outgoing call-link session yields Incoming.
        var direction = type != SyncMessage.Types.CallEvent.Types.Type.AdHocCall && ended.IsOutgoing
            ? SyncMessage.Types.CallEvent.Types.Direction.Outgoing
            : SyncMessage.Types.CallEvent.Types.Direction.Incoming;

        return new SyncMessage.Types.CallEvent
        {
            ConversationId = ByteString.CopyFrom(convIdBytes),
            CallId = ended.CallId,
            Timestamp = (ulong)ended.StartedAtMs,
            Type = type,
            Direction = direction,
            Event = eventKind.Value,
        };
    }

    public static CallHistoryItem? TryHistory(SyncMessage.Types.CallEvent ev)
    {
        // Delete and UnknownEvent never produce a history row; TryHistory returns null for them.
        if (ev.CallId == 0 || ev.Timestamp == 0)
            return null;
        if (ev.Event == SyncMessage.Types.CallEvent.Types.Event.UnknownEvent
            || ev.Event == SyncMessage.Types.CallEvent.Types.Event.Delete)
            return null;
        // Desktop CallSyncEventHandler.handleCallEvent ignores live Observed rings.
        if (ev.Event == SyncMessage.Types.CallEvent.Types.Event.Observed
            && ev.Type != SyncMessage.Types.CallEvent.Types.Type.AdHocCall)
            return null;

        // A null or blank result also covers an id whose byte length does not fit its type.
        var conversationId = TryConversationId(ev);
        if (string.IsNullOrWhiteSpace(conversationId))
            return null;

        // AudioCall and any unrecognised type both map to Audio media.
        var media = ev.Type switch
        {
            SyncMessage.Types.CallEvent.Types.Type.VideoCall => DirectCallMediaKind.Video,
            SyncMessage.Types.CallEvent.Types.Type.GroupCall => DirectCallMediaKind.Group,
            SyncMessage.Types.CallEvent.Types.Type.AdHocCall => DirectCallMediaKind.Group,
            _ => DirectCallMediaKind.Audio,
        };

        var accepted = ev.Event == SyncMessage.Types.CallEvent.Types.Event.Accepted;
        // Accepted maps to RemoteHangup and NotAccepted to Missed. The Missed reason on an
        // incoming, unaccepted, non-link row is what makes CallHistoryUnseen treat it as unseen.
        var reason = ev.Event switch
        {
            SyncMessage.Types.CallEvent.Types.Event.Accepted => DirectCallEndReason.RemoteHangup,
            SyncMessage.Types.CallEvent.Types.Event.NotAccepted => DirectCallEndReason.Missed,
            _ => DirectCallEndReason.LocalHangup,
        };

        // Ad-hoc link CallEvents are always treated as incoming, whatever Direction they carry.
        var isOutgoing = ev.Type != SyncMessage.Types.CallEvent.Types.Type.AdHocCall
            && ev.Direction == SyncMessage.Types.CallEvent.Types.Direction.Outgoing;
        // The decoded id fills both the conversation and the peer field. For a direct call, both
        // therefore hold the same UUID string.
        return new CallHistoryItem(
            ev.CallId,
            conversationId,
            conversationId,
            isOutgoing,
            media,
            accepted,
            reason,
            (long)ev.Timestamp);
    }

    public static string? TryConversationId(SyncMessage.Types.CallEvent ev)
    {
        if (ev.ConversationId is null || ev.ConversationId.IsEmpty)
            return null;

        var bytes = ev.ConversationId.ToByteArray();
        // The accepted lengths are fixed per type. A 32-byte ad-hoc id becomes "calllink:" plus 64
        // lowercase hex characters, a 32-byte group id goes through GroupV2Native, and 16 bytes on
        // an audio or video call become a hyphenated UUID. Any other type or length returns null.
        return ev.Type switch
        {
            SyncMessage.Types.CallEvent.Types.Type.AdHocCall when bytes.Length == 32 =>
                "calllink:" + Convert.ToHexString(bytes).ToLowerInvariant(),
            SyncMessage.Types.CallEvent.Types.Type.GroupCall when bytes.Length == 32 =>
                GroupV2Native.FromGroupIdentifier(bytes),
            SyncMessage.Types.CallEvent.Types.Type.AudioCall or
                SyncMessage.Types.CallEvent.Types.Type.VideoCall when bytes.Length == 16 =>
                GuidCompat.FromBytes(bytes, true).ToString("D"),
            _ => null,
        };
    }

    /// <summary>
    /// Precedence is call link, then group, then video, then audio, so a call-link session with
    /// Group media is still AdHocCall.
    /// </summary>
    private static SyncMessage.Types.CallEvent.Types.Type TypeOf(DirectCallSession ended)
    {
        if (ended.IsCallLink)
            return SyncMessage.Types.CallEvent.Types.Type.AdHocCall;
        if (ended.IsGroup || ended.Media == DirectCallMediaKind.Group)
            return SyncMessage.Types.CallEvent.Types.Type.GroupCall;
        if (ended.Media == DirectCallMediaKind.Video)
            return SyncMessage.Types.CallEvent.Types.Type.VideoCall;
        return SyncMessage.Types.CallEvent.Types.Type.AudioCall;
    }

    private static SyncMessage.Types.CallEvent.Types.Type TypeOf(CallHistoryItem item)
    {
        // A row has no call-link flag, so the type is inferred from the conversation id. A row
        // with Group media but a non-group id still gets GroupCall, and TryGroupIdBytes then
        // returns null because the "group:" prefix is missing.
        if (CallLinkStorage.TryRoomIdFromConversation(item.ConversationId) is not null)
            return SyncMessage.Types.CallEvent.Types.Type.AdHocCall;
        if (GroupV2Native.IsGroupConversationId(item.ConversationId)
            || item.Media == DirectCallMediaKind.Group)
            return SyncMessage.Types.CallEvent.Types.Type.GroupCall;
        if (item.Media == DirectCallMediaKind.Video)
            return SyncMessage.Types.CallEvent.Types.Type.VideoCall;
        return SyncMessage.Types.CallEvent.Types.Type.AudioCall;
    }

    private static byte[]? TryConversationIdBytes(
        string conversationId,
        string peerServiceId,
        SyncMessage.Types.CallEvent.Types.Type type)
    {
        // Direct calls try peerServiceId first and fall back to conversationId.
        return type switch
        {
            SyncMessage.Types.CallEvent.Types.Type.GroupCall => TryGroupIdBytes(conversationId),
            SyncMessage.Types.CallEvent.Types.Type.AdHocCall => TryRoomIdBytes(conversationId),
            _ => TryDirectUuid(peerServiceId, conversationId),
        };
    }

    private static byte[]? TryRoomIdBytes(string conversationId)
    {
        var roomHex = CallLinkStorage.TryRoomIdFromConversation(conversationId);
        // A room id must be exactly 64 hex characters to yield 32 bytes.
        return TryHex(roomHex, 32);
    }

    private static byte[]? TryGroupIdBytes(string conversationId)
    {
        // The prefix match ignores case. Ids of the form "group:mk:…" are rejected, and the
        // remainder must be 64 hex characters.
        if (!conversationId.StartsWith("group:", StringComparison.OrdinalIgnoreCase))
            return null;
        var id = conversationId["group:".Length..];
        if (id.StartsWith("mk:", StringComparison.OrdinalIgnoreCase))
            return null;
        return TryHex(id, 32);
    }

    private static byte[]? TryDirectUuid(string peerServiceId, string conversationId)
    {
        // Candidates are tried in order, skipping blank, PNI-prefixed, call-link and group ids.
        // The first one AciBytes accepts wins, and an ArgumentException moves on to the next
        // candidate.
        foreach (var candidate in new[] { peerServiceId, conversationId })
        {
            if (string.IsNullOrWhiteSpace(candidate)
                || candidate.StartsWith("PNI:", StringComparison.OrdinalIgnoreCase)
                || candidate.StartsWith("calllink:", StringComparison.OrdinalIgnoreCase)
                || GroupV2Native.IsGroupConversationId(candidate))
            {
                continue;
            }

            try
            {
                return AciBytes.ToUuidBytes(candidate);
            }
            catch (ArgumentException)
            {
            }
        }

        return null;
    }

    private static byte[]? TryHex(string? hex, int byteLength)
    {
        // The length check runs before parsing. With byteLength 32, a 63-character string returns
        // null at once, and one with a non-hex character fails in FromHexString and is caught
        // below.
        if (string.IsNullOrWhiteSpace(hex) || hex.Length != byteLength * 2)
            return null;
        try
        {
            return Convert.FromHexString(hex);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
