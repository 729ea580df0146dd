/*
 * Builds and recognises multi-device CallLogEvent sync messages that clear call history or mark
 * calls read, per call or per conversation. Each Try builder rejects the latest call-history item
 * when it has no call id, a non-positive timestamp or no peer id from
 * CallEventWire.TryPeerIdBytes. Otherwise it fills the type, timestamp, conversation id and call
 * id, and the matching Sync method wraps the event in Content.SyncMessage. On the receiving side
 * the Is predicates check the type, and TryConversationIds maps peer bytes back to candidate local
 * conversation ids.
 */
using Google.Protobuf;
using SignalCpf.Core.Models;
using SignalCpf.LibSignal.Native;

namespace SignalCpf.Core.Util;

/// <summary>
/// Multi-device sync for destructive call-log actions (Signal-Android LogEvent kinds).
/// </summary>
public static class CallLogEventWire
{
    public static Belvevio.Content? TryClearSync(CallHistoryItem latest)
    {
        var ev = TryClear(latest);
        return ev is null
            ? null
            : new Belvevio.Content
            {
                SyncMessage = new Belvevio.SyncMessage { CallLogEvent = ev },
            };
    }

    public static Belvevio.SyncMessage.Types.CallLogEvent? TryClear(CallHistoryItem latest)
    {
        // The timestamp must be positive, so the ulong cast below cannot wrap a negative value,
        // and a call id of 0 is treated as absent. The same checks guard the other two builders.
        if (latest.CallId == 0 || latest.TimestampMs <= 0)
        {
            return null;
        }

        // A null peer makes the whole event null, and with it the Content returned by
        // TryClearSync.
        var peer = CallEventWire.TryPeerIdBytes(latest);
        if (peer is null)
        {
            return null;
        }

        return new Belvevio.SyncMessage.Types.CallLogEvent
        {
            Type = Belvevio.SyncMessage.Types.CallLogEvent.Types.Type.Clear,
            Timestamp = (ulong)latest.TimestampMs,
            ConversationId = ByteString.CopyFrom(peer),
            CallId = latest.CallId,
        };
    }

    /// <summary>
    /// An event with a zero timestamp is not treated as a clear, even if its type matches.
    /// </summary>
    public static bool IsClear(Belvevio.SyncMessage.Types.CallLogEvent ev) =>
        ev.Type == Belvevio.SyncMessage.Types.CallLogEvent.Types.Type.Clear && ev.Timestamp > 0;

    public static Belvevio.Content? TryMarkedAsReadSync(CallHistoryItem latest)
    {
        var ev = TryMarkedAsRead(latest);
        return ev is null
            ? null
            : new Belvevio.Content
            {
                SyncMessage = new Belvevio.SyncMessage { CallLogEvent = ev },
            };
    }

    /// <summary>
    /// Official <c>LogEvent.MARK_AS_READ</c>: a per-call read-state update. Conversation ID is set
    /// to the peer.
    /// </summary>
    public static Belvevio.SyncMessage.Types.CallLogEvent? TryMarkedAsRead(CallHistoryItem latest)
    {
        if (latest.CallId == 0 || latest.TimestampMs <= 0)
        {
            return null;
        }

        var peer = CallEventWire.TryPeerIdBytes(latest);
        if (peer is null)
        {
            return null;
        }

        return new Belvevio.SyncMessage.Types.CallLogEvent
        {
            Type = Belvevio.SyncMessage.Types.CallLogEvent.Types.Type.MarkedAsRead,
            Timestamp = (ulong)latest.TimestampMs,
            ConversationId = ByteString.CopyFrom(peer),
            CallId = latest.CallId,
        };
    }

    public static bool IsMarkedAsRead(Belvevio.SyncMessage.Types.CallLogEvent ev) =>
        ev.Type == Belvevio.SyncMessage.Types.CallLogEvent.Types.Type.MarkedAsRead
        && ev.Timestamp > 0;

    public static Belvevio.Content? TryMarkedAsReadInConversationSync(CallHistoryItem latest)
    {
        var ev = TryMarkedAsReadInConversation(latest);
        return ev is null
            ? null
            : new Belvevio.Content
            {
                SyncMessage = new Belvevio.SyncMessage { CallLogEvent = ev },
            };
    }

    /// <summary>
    /// Official <c>LogEvent.MARK_AS_READ_IN_CONVERSATION</c>: conversation-level read-state.
    /// </summary>
    public static Belvevio.SyncMessage.Types.CallLogEvent? TryMarkedAsReadInConversation(CallHistoryItem latest)
    {
        if (latest.CallId == 0 || latest.TimestampMs <= 0)
        {
            return null;
        }

        var peer = CallEventWire.TryPeerIdBytes(latest);
        if (peer is null)
        {
            return null;
        }

        return new Belvevio.SyncMessage.Types.CallLogEvent
        {
            Type = Belvevio.SyncMessage.Types.CallLogEvent.Types.Type.MarkedAsReadInConversation,
            Timestamp = (ulong)latest.TimestampMs,
            ConversationId = ByteString.CopyFrom(peer),
            CallId = latest.CallId,
        };
    }

    /// <summary>
    /// Unlike IsClear and IsMarkedAsRead, this predicate also rejects an event whose conversation
    /// id is empty.
    /// </summary>
    public static bool IsMarkedAsReadInConversation(Belvevio.SyncMessage.Types.CallLogEvent ev) =>
        ev.Type == Belvevio.SyncMessage.Types.CallLogEvent.Types.Type.MarkedAsReadInConversation
        && ev.Timestamp > 0
        && (ev.ConversationId?.Length ?? 0) > 0;

    /// <summary>
    /// Candidate local conversation ids for a sync peer: a 16-byte peer maps to its UUID string;
    /// a 32-byte peer maps to the group identifier and to <c>calllink:&lt;room-id hex&gt;</c>.
    /// </summary>
    public static IReadOnlyList<string> TryConversationIds(Google.Protobuf.ByteString? peer)
    {
        // Null or empty peer bytes yield no candidates, as does any length other than 16 or 32.
        if (peer is null || peer.IsEmpty)
        {
            return [];
        }

        var raw = peer.ToByteArray();
        if (raw.Length == 16)
        {
            try
            {
                // The 16 bytes are read big-endian into a GUID and formatted in the hyphenated D
                // form; an ArgumentException from the conversion yields no candidates.
                var guid = Compat.GuidCompat.FromBytes(raw, bigEndian: true);
                return [guid.ToString("D")];
            }
            catch (ArgumentException)
            {
                return [];
            }
        }

        if (raw.Length == 32)
        {
            // Both readings of a 32-byte peer are returned: the group-identifier form and the
            // calllink: id. The latter matches CallLinkUrl.TryConversationId when the bytes are a
            // derived room id.
            return
            [
                GroupV2Native.FromGroupIdentifier(raw),
                CallLinkUrl.ConversationPrefix + Convert.ToHexString(raw).ToLowerInvariant(),
            ];
        }

        return [];
    }
}
