/*
 * Tracks at most one call session, 1:1 or group, in Active, and turns each network, timer or user
 * event into a DirectCallEffect that tells the caller what to send, whether to ring and how a call
 * ended. Each public method first checks that the event fits the current session and phase; if it
 * does not, it returns the unchanged session or an empty idle effect. Sessions are records
 * replaced through `with`, and End is the only place that clears Active. The _groupPeekHadDevices
 * flag links group peeks to End, so that an empty peek ends a group call only after a device has
 * been seen.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Util;

/// <summary>
/// Voice/video signaling state machine. It has no TUI or UDP dependencies; network and media layers
/// receive explicit effects instead of reaching into each other directly.
/// </summary>
public sealed class DirectCallCoordinator
{
    /// <summary>
    /// Offers older than this many seconds, whether group or 1:1, are dropped without creating a
    /// session.
    /// </summary>
    public const int StaleOfferSeconds = 120;
    /// <summary>
    /// Hangup type codes passed into the effect. Hangup and Decline choose between Normal and
    /// Declined.
    /// </summary>
    public const int HangupNormal = 0;
    public const int HangupAccepted = 1;
    public const int HangupDeclined = 2;
    public const int HangupBusy = 3;

    /// <summary>
    /// Clock used to stamp session start times. It is injectable, so a test can pass a fixed value.
    /// </summary>
    private readonly Func<long> _unixMs;
    /// <summary>
    /// Set when a group peek reports devices. It is reset when an incoming group session is created
    /// and in End, so it only ever describes the current group call.
    /// </summary>
    private bool _groupPeekHadDevices;

    public DirectCallCoordinator(bool canEstablishMedia, Func<long>? unixMs = null)
    {
        CanEstablishMedia = canEstablishMedia;
        // Without an injected clock, the current UTC time in Unix milliseconds is used.
        _unixMs = unixMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    public bool CanEstablishMedia { get; set; }
    public bool CanJoinGroup { get; set; }

    public DirectCallSession? Active { get; private set; }

    public DirectCallEffect IncomingOffer(
        string peerServiceId, int senderDeviceId, ulong callId,
        DirectCallMediaKind media, uint ageSec, bool isGroup)
    {
        // CallId 0 is refused here because elsewhere 0 means "any call", as in RemoteHangup and
        // RemoteBusy.
        if (isGroup || string.IsNullOrWhiteSpace(peerServiceId) || callId == 0)
            return Idle("不是 1:1 通话");
        if (ageSec > StaleOfferSeconds)
            return Idle("来电已过期");
        // While a call is active, a repeat of the same offer from the same peer does nothing. A
        // different offer gets a Busy reply to the sender's device, or to no specific device when
        // the device id is not positive. The new offer's callId goes last, and Active is left as
        // it was.
        if (Active is { } active)
        {
            if (active.CallId == callId && string.Equals(active.PeerServiceId, peerServiceId, StringComparison.OrdinalIgnoreCase))
                return new DirectCallEffect(active, DirectCallSendKind.None, HangupNormal, null, false, DirectCallEndReason.LocalHangup);
            return new DirectCallEffect(active, DirectCallSendKind.Busy, HangupNormal, senderDeviceId <= 0 ? null : senderDeviceId,
                false, DirectCallEndReason.LocalHangup, false, null, callId);
        }
        // Both the conversation id and the peer are the caller's service id.
        var session = new DirectCallSession(
            callId, peerServiceId, peerServiceId, senderDeviceId, false, media,
            DirectCallPhase.IncomingRinging, _unixMs());
        Active = session;
        return new DirectCallEffect(session, shouldRing: true);
    }

    public DirectCallEffect IncomingGroupCall(
        string conversationId, string? starterServiceId, string? eraId, uint ageSec)
    {
        // For group calls, the conversation id takes the place of the peer.
        if (string.IsNullOrWhiteSpace(conversationId))
            return Idle("不是群通话");
        // An empty era id is treated as the end of the group call. It ends the session only when
        // Active is a group call for the same conversation; otherwise an idle effect is returned
        // and Active is left unchanged.
        if (string.IsNullOrWhiteSpace(eraId))
        {
            if (Active is { IsGroup: true } activeGroup
                && string.Equals(activeGroup.ConversationId, conversationId, StringComparison.OrdinalIgnoreCase))
            {
                return End(DirectCallEndReason.RemoteHangup);
            }
            return Idle();
        }
        if (ageSec > StaleOfferSeconds)
            return Idle("来电已过期");
        // The era id is hashed or parsed into a numeric call id; see CallIdFromEra.
        ulong callId = CallIdFromEra(eraId);
        // A second ring for the current group, or any group ring during another call, simply
        // returns the current session. No busy reply is sent for group calls.
        if (Active is { } active)
        {
            if (active.IsGroup && string.Equals(active.ConversationId, conversationId, StringComparison.OrdinalIgnoreCase))
            {
                _ = active.CallId;
                return new DirectCallEffect(active);
            }
            return new DirectCallEffect(active);
        }

        // The starter's service id is the peer when it is known; otherwise the conversation id is
        // used. The remote device id is 0 because group rings come from no single device.
        string peer = string.IsNullOrWhiteSpace(starterServiceId) ? conversationId : starterServiceId!;
        _groupPeekHadDevices = false;
        var session = new DirectCallSession(
            callId,
            conversationId,
            peer,
            0,
            false,
            DirectCallMediaKind.Group,
            DirectCallPhase.IncomingRinging,
            _unixMs(),
            IsGroup: true);
        Active = session;
        return new DirectCallEffect(session, shouldRing: true);
    }

    public DirectCallEffect RemoteHangup(string peerServiceId, ulong callId)
    {
        if (Active is null)
            return Idle();
        // A callId of 0 matches any active call. Otherwise both the call id and the peer must
        // match, or the hangup is ignored.
        if (callId != 0 && Active.CallId != callId)
            return new DirectCallEffect(Active);
        if (!string.Equals(Active.PeerServiceId, peerServiceId, StringComparison.OrdinalIgnoreCase))
            return new DirectCallEffect(Active);
        bool missed = Active.Phase is DirectCallPhase.OutgoingRinging or DirectCallPhase.IncomingRinging;
        bool accepted = Active.Phase is DirectCallPhase.Connected or DirectCallPhase.Connecting;
        // The result is Missed only when an incoming call was still ringing. Every other case is
        // RemoteHangup. For example, a hangup during IncomingRinging gives Missed with
        // accepted=false, and a hangup during Connected gives RemoteHangup with accepted=true.
        var reason = accepted && Active.IsOutgoing
            ? DirectCallEndReason.RemoteHangup
            : missed && !Active.IsOutgoing
                ? DirectCallEndReason.Missed
                : DirectCallEndReason.RemoteHangup;
        return End(reason, accepted);
    }

    public DirectCallEffect RemoteBusy(string peerServiceId, ulong callId)
    {
        // Only outgoing calls can be ended by a Busy reply. The call id and peer then have to
        // match in the same way as in RemoteHangup.
        if (Active is not { IsOutgoing: true })
            return Active is null ? Idle() : new DirectCallEffect(Active);
        if (callId != 0 && Active.CallId != callId)
            return new DirectCallEffect(Active);
        if (!string.Equals(Active.PeerServiceId, peerServiceId, StringComparison.OrdinalIgnoreCase))
            return new DirectCallEffect(Active);
        return End(DirectCallEndReason.Busy);
    }

    public DirectCallEffect Decline()
    {
        // A decline applies only while an incoming call is ringing. Group declines end the call
        // locally and send no message, while 1:1 declines send a Hangup of type Declined.
        if (Active is not { Phase: DirectCallPhase.IncomingRinging })
            return Active is null ? Idle() : new DirectCallEffect(Active);
        if (Active.IsGroup)
            return End(DirectCallEndReason.Declined);
        return End(DirectCallEndReason.Declined, false, DirectCallSendKind.Hangup,
            HangupDeclined, Active.RemoteDeviceId <= 0 ? null : Active.RemoteDeviceId);
    }

    public DirectCallEffect Hangup()
    {
        if (Active is null)
            return Idle();
        // Group calls never send a Hangup message. Ending a group call during IncomingRinging
        // counts as Declined.
        if (Active.IsGroup)
        {
            bool groupAccepted = Active.Phase is DirectCallPhase.Connected or DirectCallPhase.Connecting;
            bool endedFromRing = Active.Phase == DirectCallPhase.IncomingRinging;
            return End(endedFromRing ? DirectCallEndReason.Declined : DirectCallEndReason.LocalHangup, groupAccepted);
        }
        // Hanging up a ringing incoming 1:1 call is reported as Declined and sends HangupDeclined.
        // In any other phase it is LocalHangup with HangupNormal. The accepted flag is true only
        // for Connecting or Connected.
        bool accepted = Active.Phase is DirectCallPhase.Connected or DirectCallPhase.Connecting;
        var reason = Active.Phase == DirectCallPhase.IncomingRinging
            ? DirectCallEndReason.Declined
            : DirectCallEndReason.LocalHangup;
        int hangupType = Active.Phase == DirectCallPhase.IncomingRinging
            ? HangupDeclined
            : HangupNormal;
        return End(
            reason,
            accepted,
            DirectCallSendKind.Hangup,
            hangupType,
            Active.RemoteDeviceId <= 0 ? null : Active.RemoteDeviceId);
    }

    public DirectCallEffect Accept()
    {
        // Accepting works only while an incoming call is ringing. It moves the session to
        // Connecting, and MarkConnected later moves it to Connected.
        if (Active is not { Phase: DirectCallPhase.IncomingRinging } active)
            return Active is null ? Idle() : new DirectCallEffect(Active);
        if (active.IsGroup)
        {
            // When the matching capability flag is off, the session stays ringing and the effect
            // carries an error, so the user can still decline or let the call time out.
            if (!CanJoinGroup)
                return new DirectCallEffect(active, error: "群通话尚未接上");
            active = active with { Phase = DirectCallPhase.Connecting };
            Active = active;
            return new DirectCallEffect(active);
        }
        if (!CanEstablishMedia)
            return new DirectCallEffect(active, error: "需要 RingRTC 通话引擎才能接听。");
        active = active with { Phase = DirectCallPhase.Connecting };
        Active = active;
        return new DirectCallEffect(active);
    }

    public DirectCallEffect TryStartOutgoing(
        string peerServiceId, DirectCallMediaKind media, bool isGroup,
        bool isNoteToSelf, ulong? callId = null)
    {
        // An outgoing group call goes straight to Connecting and never rings. The media kind is
        // always Group, and a Video request is kept only in the Video flag.
        if (isGroup)
        {
            if (!CanJoinGroup)
                return Idle("群通话尚未接上");
            if (string.IsNullOrWhiteSpace(peerServiceId))
                return Idle("只能给群打电话");
            if (Active is not null)
                return new DirectCallEffect(Active, error: "已有通话进行中");
            var groupSession = new DirectCallSession(
                callId ?? NewCallId(),
                peerServiceId, peerServiceId,
                0,
                true,
                DirectCallMediaKind.Group,
                DirectCallPhase.Connecting,
                _unixMs(),
                IsGroup: true,
                Video: media == DirectCallMediaKind.Video);
            Active = groupSession;
            return new DirectCallEffect(groupSession);
        }
        // 1:1 calls need a peer and cannot be placed to oneself. They start in OutgoingRinging,
        // with a caller-supplied callId or a new random one.
        if (isNoteToSelf || string.IsNullOrWhiteSpace(peerServiceId))
            return Idle("只能给 1:1 联系人打电话");
        if (Active is not null)
            return new DirectCallEffect(Active, error: "已有通话进行中");
        if (!CanEstablishMedia)
            return Idle("需要 RingRTC 通话引擎才能发起通话。");
        var session = new DirectCallSession(
            callId ?? NewCallId(), peerServiceId, peerServiceId, 0,
            true, media, DirectCallPhase.OutgoingRinging, _unixMs());
        Active = session;
        return new DirectCallEffect(session);
    }

    public DirectCallEffect TryStartCallLink(
        byte[] rootKey,
        byte[]? adminPasskey = null,
        string? name = null)
    {
        if (!CanJoinGroup)
            return Idle("通话链接尚未接上");
        // The root key must have exactly CallLinkUrl.RootKeyLength bytes, and a conversation id
        // must be derivable from it. Both checks run before the busy check.
        if (rootKey == null || rootKey.Length != CallLinkUrl.RootKeyLength)
            return Idle("通话链接无效");
        var conversationId = CallLinkUrl.TryConversationId(rootKey);
        if (string.IsNullOrWhiteSpace(conversationId))
            return Idle("通话链接无效");
        if (Active is not null)
            return new DirectCallEffect(Active, error: "已有通话进行中");
        // Call-link sessions are group sessions keyed by the derived conversation id. An empty
        // admin passkey is stored as null, and the name is trimmed, with blank names stored as
        // null.
        var session = new DirectCallSession(
            NewCallId(),
            conversationId!,
            conversationId!,
            0,
            true,
            DirectCallMediaKind.Group,
            DirectCallPhase.Connecting,
            _unixMs(),
            IsGroup: true,
            IsCallLink: true,
            CallLinkRootKey: rootKey,
            CallLinkAdminPasskey: adminPasskey != null && adminPasskey.Length > 0
                ? adminPasskey
                : null,
            CallLinkName: string.IsNullOrWhiteSpace(name) ? null : name!.Trim());
        Active = session;
        return new DirectCallEffect(session);
    }

    public DirectCallEffect BindCallLinkName(string? name)
    {
        if (Active is not { IsCallLink: true } session)
            return Active is null ? Idle() : new DirectCallEffect(Active);
        // Names are normalized the same way as in TryStartCallLink, so binding an equal name
        // leaves Active unchanged.
        var normalized = string.IsNullOrWhiteSpace(name) ? null : name!.Trim();
        if (string.Equals(session.CallLinkName, normalized, StringComparison.Ordinal))
            return new DirectCallEffect(session);
        session = session with { CallLinkName = normalized };
        Active = session;
        return new DirectCallEffect(session);
    }

    public DirectCallEffect BindGroupEra(string? eraId)
    {
        if (Active is not { IsGroup: true } session)
            return Active is null ? Idle() : new DirectCallEffect(Active);
        // A blank era id leaves the session as it is. Otherwise the call id is replaced by the
        // value derived from the era, and the raw era id is kept alongside it.
        if (string.IsNullOrWhiteSpace(eraId))
            return new DirectCallEffect(session);
        ulong normalized = CallIdFromEra(eraId);
        if (session.CallId == normalized)
            return new DirectCallEffect(session);
        session = session with { CallId = normalized, GroupEraId = eraId };
        Active = session;
        return new DirectCallEffect(session);
    }

    public DirectCallEffect BindLocalDemux(uint demuxId)
    {
        if (Active is not { IsGroup: true } session)
            return Active is null ? Idle() : new DirectCallEffect(Active);
        // A demux id of 0 is ignored, as is a repeat of the id already stored.
        if (demuxId == 0 || session.LocalDemuxId == demuxId)
            return new DirectCallEffect(session);
        session = session with { LocalDemuxId = demuxId };
        Active = session;
        return new DirectCallEffect(session);
    }

    /// <summary>Call-link admission hold: admission requested but the SFU has not connected.</summary>
    public DirectCallEffect MarkWaitingForApproval()
    {
        if (Active is not { IsCallLink: true } session)
            return Active is null ? Idle() : new DirectCallEffect(Active);
        if (session.WaitingForApproval)
            return new DirectCallEffect(session);
        session = session with { WaitingForApproval = true };
        Active = session;
        return new DirectCallEffect(session);
    }

    /// <summary>SFU media connected (WebRTC). Clears link admission hold; local-only state.</summary>
    public DirectCallEffect MarkConnected()
    {
        if (Active is null)
            return Idle();
        // Only the ringing and Connecting phases move to Connected. Any other phase, including
        // Connected itself, returns the session unchanged.
        if (Active.Phase is DirectCallPhase.OutgoingRinging or DirectCallPhase.IncomingRinging or DirectCallPhase.Connecting)
        {
            var session = Active with
            {
                Phase = DirectCallPhase.Connected,
                WaitingForApproval = false,
            };
            Active = session;
            return new DirectCallEffect(session);
        }
        return new DirectCallEffect(Active);
    }

    public DirectCallEffect Fail(string? error = null)
    {
        // With no session, the effect carries the given error or a default group-join error.
        if (Active is null)
            return Idle(error ?? "群通话加入失败");
        // A 1:1 failure only reports the error and keeps the call alive. A group failure ends the
        // call with reason Failed and replaces the effect's error when one was given.
        if (!Active.IsGroup)
        {
            return new DirectCallEffect(Active, error: error);
        }
        var ended = End(DirectCallEndReason.Failed);
        return string.IsNullOrWhiteSpace(error) ? ended : ended with { Error = error };
    }

    /// <summary>
    /// Timer-driven local miss, separate from remote hangup.
    /// </summary>
    public DirectCallEffect MissedLocalTimeout()
    {
        if (Active is not { Phase: DirectCallPhase.IncomingRinging })
            return Active is null ? Idle() : new DirectCallEffect(Active);
        return End(DirectCallEndReason.Missed);
    }

    /// <summary>Peek reports zero right after call creation; an empty peek ends the call only after a device has appeared.</summary>
    public DirectCallEffect ApplyGroupPeek(
        int deviceCount,
        int pendingCount = 0,
        IReadOnlyList<CallLinkPendingJoiner>? pendingJoiners = null,
        IReadOnlyList<CallLinkPendingJoiner>? activeJoiners = null)
    {
        if (Active is not { IsGroup: true } session)
            return Active is null ? Idle() : new DirectCallEffect(Active);
        // Peeks are applied only in the ringing, Connecting and Connected phases.
        if (session.Phase is not (DirectCallPhase.OutgoingRinging or DirectCallPhase.IncomingRinging
            or DirectCallPhase.Connecting or DirectCallPhase.Connected))
        {
            return new DirectCallEffect(session);
        }
        // Missing joiner lists count as empty. Empty lists are stored as null, and SameJoiners
        // treats null as empty, so repeating a peek with no joiners does not count as a change.
        var pending = pendingJoiners ?? Array.Empty<CallLinkPendingJoiner>();
        var active = activeJoiners ?? Array.Empty<CallLinkPendingJoiner>();
        bool changed = session.ParticipantCount != deviceCount
            || session.PendingCount != pendingCount
            || !SameJoiners(session.PendingJoiners, pending)
            || !SameJoiners(session.ActiveJoiners, active);
        // Take the peek sequence 0, 2, 0. The first 0 keeps the session. The 2 stores
        // ParticipantCount=2 and sets the flag. The last 0 ends the call with RemoteHangup. A
        // non-zero pendingCount alone also updates the session, but it does not set the flag.
        if (deviceCount > 0 || pendingCount > 0)
        {
            if (deviceCount > 0)
                _groupPeekHadDevices = true;
            if (!changed)
                return new DirectCallEffect(session);
            session = session with
            {
                ParticipantCount = deviceCount,
                PendingCount = pendingCount,
                PendingJoiners = pending.Count > 0 ? pending : null,
                ActiveJoiners = active.Count > 0 ? active : null,
            };
            Active = session;
            return new DirectCallEffect(session);
        }
        // While call-link admission is pending, an empty peek never ends the call, and the stored
        // counts stay as they were.
        if (session.WaitingForApproval)
            return new DirectCallEffect(session);
        if (_groupPeekHadDevices)
            return End(DirectCallEndReason.RemoteHangup);
        return new DirectCallEffect(session);
    }

    /// <summary>
    /// Compares the two lists in order, by DemuxId and ordinal Label, so the same joiners in a
    /// different order count as different.
    /// </summary>
    private static bool SameJoiners(
        IReadOnlyList<CallLinkPendingJoiner>? left,
        IReadOnlyList<CallLinkPendingJoiner> right)
    {
        left ??= Array.Empty<CallLinkPendingJoiner>();
        if (left.Count != right.Count)
            return false;
        for (int i = 0; i < left.Count; i++)
        {
            if (left[i].DemuxId != right[i].DemuxId
                || !string.Equals(left[i].Label, right[i].Label, StringComparison.Ordinal))
            {
                return false;
            }
        }
        return true;
    }

    public static ulong NewCallId()
    {
        // Eight random bytes are read as a ulong in the machine's byte order.
        Span<byte> bytes = stackalloc byte[8];
        RandomNumberGenerator.Fill(bytes);
        return BitConverter.ToUInt64(bytes);
    }

    public static ulong CallIdFromEra(string? eraId)
    {
        if (string.IsNullOrWhiteSpace(eraId))
            return 0;
        // Exactly 16 hex digits are parsed directly; for example, "00000000000000ff" gives 255. A
        // parsed value of 0 becomes ulong.MaxValue, so 0 keeps its "no call id" meaning.
        if (eraId.Length == 16 && ulong.TryParse(
                eraId,
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture,
                out ulong parsed))
        {
            return parsed == 0 ? ulong.MaxValue : parsed;
        }
        // Any other era id is hashed with SHA-256 over its UTF-8 bytes, and the first 8 bytes of
        // the hash are read as a little-endian value.
        using var sha = SHA256.Create();
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(eraId));
        return (ulong)BinaryPrimitives.ReadInt64LittleEndian(hash.AsSpan(0, 8));
    }

    private DirectCallEffect End(
        DirectCallEndReason reason,
        bool accepted = false,
        DirectCallSendKind send = DirectCallSendKind.None,
        int hangupType = HangupNormal,
        int? destDevice = null)
    {
        // Active and the peek flag are cleared before the null check, so every end path leaves the
        // coordinator idle. The returned session is the previous one with Phase set to Idle.
        var previous = Active;
        Active = null;
        _groupPeekHadDevices = false;
        if (previous is null)
            return Idle();
        var ended = previous with { Phase = DirectCallPhase.Idle };
        return new DirectCallEffect(
            ended, send, hangupType, destDevice, true, reason, accepted);
    }

    /// <summary>
    /// An effect with no session and an optional error message; the coordinator's state is not
    /// touched.
    /// </summary>
    private static DirectCallEffect Idle(string? error = null)
        => new(null, error: error);
}
