/*
 * Connects call signaling, a call-state coordinator, an optional 1:1 media engine and group-call
 * media to stored call history and emitted client events. Inbound call messages are routed by
 * kind: offers, answers, ICE, hangup and busy go to the engine and coordinator, and opaque
 * payloads go to the active group call. Every coordinator transition passes through ApplyAsync,
 * which restarts the ringing countdown and group peek loop, sends busy or hangup replies, writes
 * history, syncs outcomes to linked devices and emits the session event. Engine and group-call
 * callbacks re-enter the same path, often fire-and-forget. Before acting, they check that the
 * active session still matches.
 */
using Google.Protobuf;
using Ringrtc.GroupCall;
using Belvevio;
using SignalCpf.Core.Models;
using SignalCpf.Core.Util;
using SignalCpf.LibSignal.Native;
using SignalCpf.Storage;

namespace SignalCpf.Client.Handlers;

/// <summary>
/// Owns one coordinator for its whole lifetime. The coordinator decides every phase change, and
/// this class performs the side effects: network sends, storage writes, events, engine and group
/// media calls.
/// </summary>
internal sealed class CallingHandler
{
    /// <summary>
    /// Store used for call history, call links, conversations, group members and identity keys.
    /// </summary>
    private readonly IMessageStore _messages;
    private readonly ClientState _state;
    /// <summary>
    /// Single source of the active session. Every handler reads `_calls.Active` at the moment it
    /// runs, not a captured copy, except where a session is passed in explicitly.
    /// </summary>
    private readonly DirectCallCoordinator _calls;
    /// <summary>
    /// Null when no 1:1 media engine exists. Every use is null-conditional or checks IsReady first.
    /// </summary>
    private readonly IRingRtcEngine? _engine;
    /// <summary>
    /// Optional ICE server fetch shared by 1:1 proceed and group join. Failures in either place
    /// fall back to an empty server list.
    /// </summary>
    private readonly Func<CancellationToken, Task<IReadOnlyList<CallingIceServer>>>? _fetchIce;
    /// <summary>
    /// Optional HTTP peek by conversation id. Without it, RestartGroupPeek never starts a loop.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<GroupCallPeekInfo?>>? _peekGroup;
    /// <summary>
    /// Optional group join transport. Its presence fixes CanJoinGroup at construction and gates
    /// every JoinGroupMediaAsync start.
    /// </summary>
    private readonly Func<GroupCallJoinParams, CancellationToken, Task<GroupCallJoinInfo?>>? _joinGroup;
    /// <summary>
    /// Non-null while a ringing countdown is running. It is cancelled and cleared whenever a
    /// transition leaves IncomingRinging.
    /// </summary>
    private CancellationTokenSource? _incomingTimeout;
    /// <summary>
    /// Non-null while a peek loop runs for a group session in a ringing or connecting phase.
    /// </summary>
    private CancellationTokenSource? _groupPeekLoop;
    /// <summary>
    /// Current group media instance. It is replaced on each join. The Failed handler compares
    /// against it by reference so that callbacks from an older instance are ignored.
    /// </summary>
    private RingRtcGroupCall? _groupCall;

    /// <summary>True after an inbound offer has been fed to the engine for the current session.</summary>
    private bool _engineHasRemoteOffer;
    /// <summary>
    /// Set only after SetSelfUuid succeeds. From then on, EnsureSelfUuid returns immediately.
    /// </summary>
    private bool _selfUuidSet;

    public CallingHandler(
        IMessageStore messages,
        ClientState state,
        IRingRtcEngine? engine = null,
        Func<CancellationToken, Task<IReadOnlyList<CallingIceServer>>>? fetchIce = null,
        Func<string, CancellationToken, Task<GroupCallPeekInfo?>>? peekGroup = null,
        Func<GroupCallJoinParams, CancellationToken, Task<GroupCallJoinInfo?>>? joinGroup = null)
    {
        _messages = messages;
        _state = state;
        _engine = engine;
        _fetchIce = fetchIce;
        _peekGroup = peekGroup;
        _joinGroup = joinGroup;
        // Initial media readiness comes from the engine now. SyncMediaGate re-reads IsReady before
        // starts, accepts and CanEstablishMedia reads.
        _calls = new DirectCallCoordinator(engine?.IsReady == true)
        {
            CanJoinGroup = joinGroup is not null
        };
        // Engine callbacks re-enter this class: outgoing signals are sent as call messages,
        // proceed requests fetch ICE servers, and state and end notices become coordinator
        // transitions.
        if (_engine is not null)
        {
            _engine.OutgoingSignal += OnEngineSignal;
            _engine.NeedsProceed += OnNeedsProceed;
            _engine.CallStateChanged += OnEngineCallState;
            _engine.CallEnded += OnEngineCallEnded;
            _engine.VideoPreview += OnEngineVideoPreview;
        }
    }

    public DirectCallCoordinator Coordinator => _calls;
    /// <summary>
    /// Sends a call message to a service id. The int is a target device id, or null when no single
    /// device is targeted. When this delegate is null, no busy, hangup or engine signal is sent.
    /// </summary>
    public Func<Content, string, int?, CancellationToken, Task>? SendCallContent { get; set; }
    /// <summary>
    /// Used for group media keys and leaving notices, which are fanned out to each group member.
    /// </summary>
    public Func<Content, string, CancellationToken, Task>? SendDroppableCallContent { get; set; }
    /// <summary>
    /// Receives the conversation id and the new era (conference) id. It is only called for outgoing
    /// non-call-link group calls after join.
    /// </summary>
    public Func<string, string, CancellationToken, Task>? SendGroupCallUpdate { get; set; }
    /// <summary>
    /// Sends a CallEvent sync to linked devices. When null, history is still stored locally but not
    /// synced.
    /// </summary>
    public Func<Content, CancellationToken, Task>? SendCallEventSync { get; set; }
    /// <summary>
    /// Run after a clear-log sync. Any exception is swallowed, so the clear still completes and
    /// emits its event.
    /// </summary>
    public Func<CancellationToken, Task>? DeleteCallLinksForClear { get; set; }

    /// <summary>True when the local RingRTC engine is ready for 1:1 media.</summary>
    public bool CanEstablishMedia
    {
        get
        {
            // Reading this property also refreshes the coordinator's media gate as a side effect.
            SyncMediaGate();
            return _calls.CanEstablishMedia;
        }
    }

    /// <summary>True when the local RingRTC engine is ready for group call setup.</summary>
    public bool CanJoinGroup => _calls.CanJoinGroup;

    public async Task HandleInboundAsync(InboundCallEnvelope inbound, CancellationToken ct)
    {
        CallMessage call = inbound.Message;
        // A destination device id of 0 means the message is not device-specific. Otherwise the
        // message is dropped when it names another device. It is kept when the local device id is
        // unknown (0).
        if (call.DestinationDeviceId != 0)
        {
            uint localDevice = (uint)(_state.Snapshot().Account?.DeviceId ?? 0);
            if (localDevice != 0 && call.DestinationDeviceId != localDevice)
            {
                return;
            }
        }

        // Exactly one branch runs, checked in this order: offer, answer, ICE, hangup, busy,
        // opaque. A message carrying several kinds is handled only as the first one found.
        if (call.Offer is not null)
        {
            // The coordinator sees the offer first, along with its media kind and message age, and
            // may ring, reply busy or ignore it. Only afterwards is the offer fed to the engine,
            // which sets the flag AcceptAsync checks.
            DirectCallEffect effect = _calls.IncomingOffer(
                inbound.SenderServiceId,
                inbound.SenderDeviceId,
                call.Offer.Id,
                CallMessageWire.MediaFromOffer(call.Offer),
                inbound.AgeSec, isGroup: false);
            await ApplyAsync(effect, inbound.SenderServiceId, call.Offer.Id, ct);
            await FeedEngineOfferAsync(inbound, call.Offer, ct);
            return;
        }

        // Answers go only to the engine. The coordinator learns about the connection later through
        // OnEngineCallState.
        if (call.Answer is not null)
        {
            await FeedEngineAnswerAsync(inbound, call.Answer, ct);
            return;
        }

        // A batch of ICE candidates. It goes only to the engine and causes no coordinator
        // transition.
        if (call.IceUpdate.Count > 0)
        {
            FeedEngineIce(inbound, call);
            return;
        }

        if (call.Hangup is not null)
        {
            // A hangup is reported both to the engine and to the coordinator. The hangup type and
            // device id are passed to the engine as ints.
            _engine?.ReceivedHangup(
                inbound.SenderServiceId,
                inbound.SenderDeviceId,
                call.Hangup.Id,
                (int)call.Hangup.Type,
                (int)call.Hangup.DeviceId);
            await ApplyAsync(_calls.RemoteHangup(inbound.SenderServiceId, call.Hangup.Id), inbound.SenderServiceId, call.Hangup.Id, ct);
            return;
        }

        if (call.Busy is not null)
        {
            // Busy is handled like hangup: the engine is told first, then the coordinator
            // transition is applied.
            _engine?.ReceivedBusy(inbound.SenderServiceId, inbound.SenderDeviceId, call.Busy.Id);
            await ApplyAsync(_calls.RemoteBusy(inbound.SenderServiceId, call.Busy.Id), inbound.SenderServiceId, call.Busy.Id, ct);
            return;
        }

        // Opaque data is only parsed when non-empty. It changes group media keys or leave state
        // but never the session phase.
        if (call.Opaque?.Data is { Length: > 0 })
        {
            HandleGroupCallOpaque(call.Opaque.Data.ToByteArray());
        }
    }

    public async Task HandleGroupCallUpdateAsync(string conversationId, string? eraId, string senderServiceId, uint ageSec, CancellationToken ct)
    {
        // The call id is read after the transition, so it belongs to the session this update just
        // created or refreshed. It is 0 when no session is active.
        DirectCallEffect effect = _calls.IncomingGroupCall(conversationId, senderServiceId, eraId, ageSec);
        await ApplyAsync(effect, senderServiceId, _calls.Active?.CallId ?? 0, ct);
    }

    /// <summary>Applies a <c>SyncMessage.CallEvent</c> from another linked device: inserts (or updates)
    /// the local call-history row, or deletes it for a Delete event.</summary>
    public async Task HandleSyncCallEventAsync(SyncMessage.Types.CallEvent ev, CancellationToken ct)
    {
        // A Delete needs both a non-blank conversation id and a non-zero call id. Otherwise the
        // event is ignored with no event emitted.
        if (ev.Event == SyncMessage.Types.CallEvent.Types.Event.Delete)
        {
            string? conversationId = CallEventWire.TryConversationId(ev);
            if (string.IsNullOrWhiteSpace(conversationId) || ev.CallId == 0)
            {
                return;
            }

            await _messages.DeleteCallHistoryAsync(ev.CallId, conversationId, ct);
            await _state.EmitAsync(new SidecarEvent.CallHistoryChanged(), ct);
            return;
        }

        // Events that cannot be turned into a history row return null and are dropped silently.
        CallHistoryItem? item = CallEventWire.TryHistory(ev);
        if (item is null)
        {
            return;
        }

        // An "Observed" event must not overwrite an existing accepted record.
        if (ev.Event == SyncMessage.Types.CallEvent.Types.Event.Observed)
        {
            CallHistoryItem? existing = await _messages.GetCallHistoryAsync(item.CallId, item.ConversationId, ct);
            if (existing is not null && existing.Accepted)
            {
                return;
            }
        }

        // Insert-or-update keyed by call id and conversation, followed by one CallHistoryChanged
        // event.
        await _messages.UpsertCallHistoryAsync(item, ct);
        await _state.EmitAsync(new SidecarEvent.CallHistoryChanged(), ct);
    }

    /// <summary>Applies a <c>SyncMessage.CallLogEvent</c> from another linked device: clear/mark-read.</summary>
    public async Task HandleSyncCallLogEventAsync(SyncMessage.Types.CallLogEvent ev, CancellationToken ct)
    {
        if (CallLogEventWire.IsClear(ev))
        {
            // Deletes rows up to the event timestamp (cast from unsigned to long) and call id.
            // Call links are then deleted on a best-effort basis before the change is emitted.
            await _messages.ClearCallHistoryBeforeAsync((long)ev.Timestamp, ev.CallId, ct);
            if (DeleteCallLinksForClear != null)
            {
                try
                {
                    await DeleteCallLinksForClear(ct);
                }
                catch
                {
                    // best-effort
                }
            }

            await _state.EmitAsync(new SidecarEvent.CallHistoryChanged(), ct);
            return;
        }

        // Marks every row up to the timestamp and call id as read, across all conversations.
        if (CallLogEventWire.IsMarkedAsRead(ev))
        {
            await _messages.MarkCallHistoryReadBeforeAsync((long)ev.Timestamp, ev.CallId, ct);
            await _state.EmitAsync(new SidecarEvent.CallHistoryChanged(), ct);
            return;
        }

        // Only the per-conversation mark-read kind remains. Any other log event kind is ignored.
        if (!CallLogEventWire.IsMarkedAsReadInConversation(ev))
        {
            return;
        }

        // The conversation id field is parsed into a list. If nothing can be parsed, nothing is
        // changed.
        IReadOnlyList<string> conversationIds = CallLogEventWire.TryConversationIds(ev.ConversationId);
        if (conversationIds.Count == 0)
        {
            return;
        }

        await _messages.MarkCallHistoryReadInConversationBeforeAsync(conversationIds, (long)ev.Timestamp, ev.CallId, ct);
        await _state.EmitAsync(new SidecarEvent.CallHistoryChanged(), ct);
    }

    /// <summary>Applies a <c>SyncMessage.CallLinkUpdate</c> from another linked device: persists the
    /// call-link record when it carries a valid 16-byte root key, merged onto any stored row.</summary>
    public async Task HandleSyncCallLinkUpdateAsync(SyncMessage.Types.CallLinkUpdate update, CancellationToken ct)
    {
        // The root key must be exactly 16 bytes. A missing or shorter key drops the update before
        // anything is parsed.
        if (update.RootKey is not { Length: 16 })
        {
            return;
        }

        // The incoming row carries only the root key and the optional admin passkey (an empty
        // passkey becomes null). Merge combines it with any stored row for the same key.
        CallLinkRow? incoming = CallLinkStorage.TryCreate(
            update.RootKey.ToByteArray(),
            update.AdminPasskey.Length > 0 ? update.AdminPasskey.ToByteArray() : null,
            deletedAtMs: 0,
            name: null,
            restrictions: null,
            expirationUnixSeconds: 0);
        if (incoming is null)
        {
            return;
        }

        CallLinkRow? existing = await _messages.GetCallLinkByRootKeyAsync(incoming.RootKey, ct);
        await _messages.UpsertCallLinkAsync(CallLinkStorage.Merge(existing, incoming), ct);
        await _state.EmitAsync(new SidecarEvent.CallHistoryChanged(), ct);
    }

    public async Task<DirectCallEffect> StartOutgoingAsync(
        string peerServiceId,
        DirectCallMediaKind media,
        bool isGroup,
        bool isNoteToSelf,
        CancellationToken ct)
    {
        SyncMediaGate();
        ulong? callId = null;
        // An engine call id is only created for a 1:1 call with a ready engine. Otherwise callId
        // stays null and the coordinator's own session id is used.
        if (!isGroup && _calls.CanEstablishMedia && _engine is { IsReady: true })
        {
            EnsureSelfUuid();
            // The device id is at least 1. A missing account or a device id of 0 both become 1.
            int deviceId = Math.Max(1, _state.Snapshot().Account?.DeviceId ?? 1);
            callId = _engine.CreateOutgoingCall(peerServiceId, media == DirectCallMediaKind.Video, deviceId);
        }

        DirectCallEffect effect = _calls.TryStartOutgoing(peerServiceId, media, isGroup, isNoteToSelf, callId);
        // The call id prefers the engine id, then the active session id, then 0.
        await ApplyAsync(effect, peerServiceId, callId ?? _calls.Active?.CallId ?? 0, ct);
        // Group media is joined fire-and-forget with the caller's token. If that token is
        // cancelled, JoinGroupMediaAsync disposes the media without failing the session.
        if (effect.Session is { IsGroup: true, Phase: DirectCallPhase.Connecting } && _joinGroup is not null)
        {
            _ = JoinGroupMediaAsync(effect.Session, ct);
        }

        return effect;
    }

    /// <summary>Starts or joins a call-link group call using its root key.</summary>
    public async Task<DirectCallEffect> StartCallLinkAsync(byte[] rootKey, CancellationToken ct, byte[]? adminPasskey = null)
    {
        SyncMediaGate();
        // A stored link, if any, only supplies the room name to the new session.
        CallLinkRow? link = await _messages.GetCallLinkByRootKeyAsync(rootKey, ct);
        // Arguments are evaluated left to right, so `_calls.Active` is read after TryStartCallLink
        // has run and reflects the new session.
        DirectCallEffect effect = await ApplyAsync(
            _calls.TryStartCallLink(rootKey, adminPasskey, link?.Name),
            _calls.Active?.PeerServiceId,
            _calls.Active?.CallId ?? 0,
            ct);
        if (effect.Session is { IsCallLink: true, Phase: DirectCallPhase.Connecting } && _joinGroup is not null)
        {
            _ = JoinGroupMediaAsync(effect.Session, ct);
        }

        return effect;
    }

    public Task<DirectCallEffect> AcceptAsync(CancellationToken ct)
    {
        SyncMediaGate();
        // For a ringing 1:1 call with no ready engine, or no offer fed to it, the gate is turned
        // off just before Accept. This way the coordinator accepts knowing media cannot be set up.
        if (_calls.Active is { IsGroup: false, Phase: DirectCallPhase.IncomingRinging }
            && (_engine is null || !_engine.IsReady || !_engineHasRemoteOffer))
        {
            _calls.CanEstablishMedia = false;
        }

        DirectCallEffect effect = _calls.Accept();
        // The engine is told to accept only when the coordinator actually moved the 1:1 session to
        // Connecting.
        if (effect.Session is { IsGroup: false, Phase: DirectCallPhase.Connecting } && _engine is { IsReady: true })
        {
            _engine.Accept(effect.Session.CallId);
        }
        else if (effect.Session is { IsGroup: true, Phase: DirectCallPhase.Connecting } && _joinGroup is not null)
        {
            _ = JoinGroupMediaAsync(effect.Session, ct);
        }

        // Peer and call id come from the resulting session, because Accept may end or replace it.
        return ApplyAsync(effect, effect.Session?.PeerServiceId, effect.Session?.CallId ?? 0, ct);
    }

    public Task<DirectCallEffect> DeclineAsync(CancellationToken ct)
    {
        DirectCallSession? session = _calls.Active;
        ulong callId = session?.CallId ?? 0;
        // The engine hangs up only for a 1:1 session with a known non-zero call id.
        if (session is { IsGroup: false } && callId != 0)
        {
            _engine?.Hangup(callId);
        }

        // Group media is torn down and the offer flag reset before the coordinator transition, so
        // no stale media or offer survives the declined call.
        DisposeGroupMedia();
        _engineHasRemoteOffer = false;
        return ApplyAsync(_calls.Decline(), session?.PeerServiceId, callId, ct);
    }

    public Task<DirectCallEffect> HangupAsync(CancellationToken ct)
    {
        DirectCallSession? session = _calls.Active;
        ulong callId = session?.CallId ?? 0;
        if (session is { IsGroup: false } && callId != 0)
        {
            _engine?.Hangup(callId);
        }

        if (session is { IsGroup: true })
        {
            // The current group call is captured and passed in before DisposeGroupMedia clears the
            // field. The leaving notice therefore still sees its local demux id.
            _ = SendLeavingSignalingAsync(session, _groupCall, ct);
        }

        DisposeGroupMedia();
        _engineHasRemoteOffer = false;
        return ApplyAsync(_calls.Hangup(), session?.PeerServiceId, callId, ct);
    }

    public void SetMuted(bool muted)
    {
        // Toggles go to whichever media exists: the 1:1 engine, the group call, or both.
        _engine?.SetMuted(muted);
        _groupCall?.SetMuted(muted);
    }

    public void SetCameraMuted(bool muted)
    {
        _engine?.SetCameraMuted(muted);
        _groupCall?.SetCameraMuted(muted);
    }

    public void SetScreenSharing(bool sharing)
    {
        _engine?.SetScreenSharing(sharing);
        _groupCall?.SetScreenSharing(sharing);
    }

    public void SetRaisedHand(bool raise)
    {
        // Raised hands exist only in group media. The call does nothing without one.
        _groupCall?.SetRaisedHand(raise);
    }

    public void SendReaction(string value)
    {
        _groupCall?.SendReaction(value);
    }

    /// <summary>Approves the pending joiner matching <paramref name="demuxId"/> (0 = first joiner)
    /// on a call-link room that requires admin approval.</summary>
    public void ApproveCallLinkJoiner(uint demuxId = 0)
    {
        // A demux id of 0 selects the first pending joiner. If none is pending, 0 is passed on.
        if (demuxId == 0)
        {
            demuxId = FirstPendingDemuxId();
        }

        _groupCall?.ApprovePending(demuxId);
    }

    /// <summary>Denies the pending joiner matching <paramref name="demuxId"/> (0 = first joiner).</summary>
    public void DenyCallLinkJoiner(uint demuxId = 0)
    {
        if (demuxId == 0)
        {
            demuxId = FirstPendingDemuxId();
        }

        _groupCall?.DenyPending(demuxId);
    }

    /// <summary>Removes an active participant from the call-link room.</summary>
    public void RemoveCallLinkParticipant(uint demuxId = 0)
    {
        // A demux id of 0 selects the first active participant other than this device.
        if (demuxId == 0)
        {
            demuxId = FirstOtherDemuxId();
        }

        _groupCall?.RemoveClient(demuxId);
    }

    /// <summary>Blocks a call-link room participant.</summary>
    public void BlockCallLinkParticipant(uint demuxId = 0)
    {
        if (demuxId == 0)
        {
            demuxId = FirstOtherDemuxId();
        }

        _groupCall?.BlockClient(demuxId);
    }

    /// <summary>Sends a per-client remote-mute request.</summary>
    public void RemoteMuteParticipant(uint demuxId = 0)
    {
        if (demuxId == 0)
        {
            demuxId = FirstOtherDemuxId();
        }

        _groupCall?.SendRemoteMute(demuxId);
    }

    private uint FirstPendingDemuxId()
    {
        IReadOnlyList<CallLinkPendingJoiner>? pending = _calls.Active?.PendingJoiners;
        // Returns 0 when there is no session, no list, or an empty list.
        return pending is { Count: > 0 } ? pending[0].DemuxId : 0;
    }

    /// <summary>
    /// Example: active joiners with demux ids [0, 5, 9] and local demux 5 return 9. Id 0 is
    /// skipped, and so is the local id. A list with no other match returns 0.
    /// </summary>
    private uint FirstOtherDemuxId()
    {
        DirectCallSession? session = _calls.Active;
        IReadOnlyList<CallLinkPendingJoiner>? active = session?.ActiveJoiners;
        if (active is null)
        {
            return 0;
        }

        uint localDemux = session!.LocalDemuxId;
        foreach (CallLinkPendingJoiner joiner in active)
        {
            if (joiner.DemuxId != 0 && joiner.DemuxId != localDemux)
            {
                return joiner.DemuxId;
            }
        }

        return 0;
    }

    /// <summary>
    /// Central path for every transition. Order matters: timers first, then the outbound reply,
    /// then history and sync, then media disposal, then the session event, the error and the ring
    /// notification.
    /// </summary>
    private async Task<DirectCallEffect> ApplyAsync(
        DirectCallEffect effect,
        string? peerServiceId,
        ulong callId,
        CancellationToken ct,
        bool fromPeek = false)
    {
        // Both background tasks are adjusted to the new phase before anything else. When fromPeek
        // is true, a running countdown or loop is kept rather than restarted.
        RestartIncomingTimer(effect.Session, fromPeek);
        RestartGroupPeek(effect.Session, fromPeek);
        // The session's peer and call id win over the caller's values, which are only fallbacks.
        await SendIfNeededAsync(effect, peerServiceId ?? effect.Session?.PeerServiceId, effect.Session?.CallId ?? callId, ct);
        if (effect.RecordHistory && effect.Session is { } ended)
        {
            CallHistoryItem? existing = null;
            long timestampMs = ended.StartedAtMs;
            // For call links, the existing row's timestamp is kept when it is positive, so a later
            // end does not move the entry.
            if (ended.IsCallLink)
            {
                // keep the row (and its call bubble) sorted where the call was joined
                existing = await _messages.GetCallHistoryAsync(ended.CallId, ended.ConversationId, ct);
                if (existing is { TimestampMs: > 0 })
                {
                    timestampMs = existing.TimestampMs;
                }
            }

            await _messages.UpsertCallHistoryAsync(
                new CallHistoryItem(
                    CallId: ended.CallId,
                    ConversationId: ended.ConversationId,
                    PeerServiceId: ended.PeerServiceId,
                    IsOutgoing: !ended.IsCallLink && ended.IsOutgoing,
                    Media: ended.Media,
                    Accepted: effect.HistoryAccepted,
                    EndReason: effect.HistoryEndReason,
                    TimestampMs: timestampMs),
                ct);
            await _state.EmitAsync(new SidecarEvent.CallHistoryChanged(), ct);

            // Broadcast the outcome to our other linked devices, unless an accepted record
            // already existed.
            if (existing is null || !existing.Accepted)
            {
                await SendCallEventIfNeededAsync(ended, effect, ct);
            }
        }

        // a group call that was only observed is recorded as accepted once joined
        if (effect.Session is { } joined)
        {
            await AcceptAdhocIfJoinedAsync(joined, ct);
        }

        // Any group media is disposed only after history has been written, and only for
        // transitions that end a call.
        if (effect.RecordHistory)
        {
            DisposeGroupMedia();
        }

        // An Idle session is reported as null, so listeners see "no call" rather than an idle
        // object.
        await _state.EmitAsync(new SidecarEvent.CallSessionChanged(effect.Session is { Phase: not DirectCallPhase.Idle } ? effect.Session : null), ct);
        if (!string.IsNullOrWhiteSpace(effect.Error))
        {
            await _state.EmitAsync(new SidecarEvent.Error("CALLS", effect.Error!), ct);
        }

        // A ring notification uses the conversation title when one is stored, otherwise the peer
        // service id. Its label is picked from group, video or voice media.
        if (effect.AnnounceIncoming && effect.Session is { } incoming)
        {
            Conversation? peer = await _messages.GetConversationAsync(incoming.ConversationId, ct);
            string title = peer?.Title ?? incoming.PeerServiceId;
            string mediaLabel = incoming.IsGroup || incoming.Media == DirectCallMediaKind.Group
                ? "群通话"
                : incoming.Media == DirectCallMediaKind.Video ? "视频通话" : "语音通话";
            await _state.EmitAsync(new SidecarEvent.DesktopNotification(title, $"来电：{mediaLabel}", incoming.ConversationId), ct);
        }

        return effect;
    }

    private async Task SendIfNeededAsync(DirectCallEffect effect, string? peerServiceId, ulong callId, CancellationToken ct)
    {
        // Nothing is sent when the effect needs no reply, the peer is blank, or no send delegate
        // is set.
        if (effect.Send == DirectCallSendKind.None || string.IsNullOrWhiteSpace(peerServiceId))
        {
            return;
        }

        if (SendCallContent is null)
        {
            return;
        }

        // The local device id is at least 1. It is used as the hangup's device id.
        uint localDeviceId = (uint)Math.Max(1, _state.Snapshot().Account?.DeviceId ?? 1);
        // A destination of 0 or null targets no single device. A positive value is passed through.
        uint? destinationDeviceId = effect.DestinationDeviceId is > 0 ? (uint?)effect.DestinationDeviceId : null;
        // The signaling id prefers the effect's explicit id, then the session id, then the
        // caller's id.
        ulong signalingId = effect.SignalingCallId ?? effect.Session?.CallId ?? callId;
        // Any send kind other than Busy is sent as a hangup carrying the effect's hangup type.
        Content content = effect.Send == DirectCallSendKind.Busy
            ? CallMessageWire.Busy(signalingId, destinationDeviceId)
            : CallMessageWire.Hangup(signalingId, effect.HangupType, localDeviceId, destinationDeviceId);
        await SendCallContent(content, peerServiceId, effect.DestinationDeviceId, ct);
    }

    /// <summary>Sends the local device's <c>SyncMessage.CallEvent</c> outcome to other linked devices.
    /// Best-effort: a failed send never breaks the call teardown.</summary>
    private async Task SendCallEventIfNeededAsync(DirectCallSession ended, DirectCallEffect effect, CancellationToken ct)
    {
        if (SendCallEventSync is null)
        {
            return;
        }

        // When the session cannot be expressed as a sync event, nothing is sent.
        Content? content = CallEventWire.TrySync(ended, effect.HistoryAccepted, effect.HistoryEndReason);
        if (content is null)
        {
            return;
        }

        try
        {
            await SendCallEventSync(content, ct);
        }
        catch
        {
            // best-effort — call teardown must not fail because a linked-device sync send failed
        }
    }

    private void RestartIncomingTimer(DirectCallSession? session, bool fromPeek = false)
    {
        // Any phase other than IncomingRinging, or no session, cancels and clears the countdown.
        if (session is null || session.Phase != DirectCallPhase.IncomingRinging)
        {
            _incomingTimeout?.Cancel();
            _incomingTimeout = null;
            return;
        }

        // A peek refresh or an already running timer keeps the current countdown.
        if (fromPeek || _incomingTimeout is not null)
        {
            return;
        }

        // Starts a 60-second countdown that applies MissedLocalTimeout for the session captured
        // here. Cancellation by a later transition ends the task quietly.
        var timeout = new CancellationTokenSource();
        _incomingTimeout = timeout;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(60), timeout.Token);
                await ApplyAsync(_calls.MissedLocalTimeout(), session.PeerServiceId, session.CallId, CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    private void RestartGroupPeek(DirectCallSession? session, bool fromPeek = false)
    {
        // The loop runs only for group sessions in OutgoingRinging, IncomingRinging or Connecting.
        // Any other state stops it.
        if (session is not { IsGroup: true } || !IsGroupPeekPhase(session.Phase))
        {
            _groupPeekLoop?.Cancel();
            _groupPeekLoop = null;
            return;
        }

        // a Peek refresh must not stop or restart the loop, or the cadence reset +
        // immediate peek would run again → a feedback loop
        if (fromPeek || _peekGroup is null || _groupPeekLoop is not null)
        {
            return;
        }

        // The token is captured so that a later cancel ends only this loop instance.
        var loop = new CancellationTokenSource();
        _groupPeekLoop = loop;
        string conversationId = session.ConversationId;
        _ = Task.Run(() => PeekGroupLoopAsync(conversationId, loop.Token));
    }

    /// <summary>
    /// Peeks immediately, then every 10 seconds. It stops when cancelled or when the active session
    /// no longer is a group session for this conversation in a peek phase.
    /// </summary>
    private async Task PeekGroupLoopAsync(string conversationId, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await PeekOnceAsync(conversationId, ct);
                if (!IsActiveGroupPeek(conversationId))
                {
                    return;
                }

                await Task.Delay(TimeSpan.FromSeconds(10), ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task PeekOnceAsync(string conversationId, CancellationToken ct)
    {
        // The session is checked again so that a late NeedHttpPeek or loop tick does nothing after
        // the session changed.
        if (!IsActiveGroupPeek(conversationId))
        {
            return;
        }

        if (_peekGroup is null)
        {
            return;
        }

        GroupCallPeekInfo? info;
        try
        {
            // Both cancellation and any other peek failure are swallowed. A failed peek simply
            // skips this round.
            info = await _peekGroup(conversationId, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch
        {
            return;
        }

        if (info is { } result)
        {
            // Results fetched over HTTP are also forwarded to the group call through observe.
            await ApplyPeekInfoAsync(result, observe: true);
        }
    }

    /// <summary>Mirrors a peek snapshot (roster, counts, joiners) into the active session, and
    /// persists group-call state for call-link rooms.</summary>
    private async Task ApplyPeekInfoAsync(GroupCallPeekInfo info, bool observe, bool bindEra = false)
    {
        string? peer = _calls.Active?.PeerServiceId;
        ulong callId = _calls.Active?.CallId ?? 0;
        // Only group-call PeekUpdated callbacks bind the era. HTTP peeks leave the era unchanged.
        if (bindEra && !string.IsNullOrWhiteSpace(info.EraId))
        {
            // fromPeek is true, so these transitions keep the running countdown and peek loop.
            await ApplyAsync(_calls.BindGroupEra(info.EraId), peer, callId, CancellationToken.None, fromPeek: true);
        }

        await ApplyAsync(
            _calls.ApplyGroupPeek(info.DeviceCount, info.PendingCount, info.Joiners, info.Peers),
            peer,
            callId,
            CancellationToken.None,
            fromPeek: true);
        // Call-link name, restrictions and expiry from the peek are persisted before the observed
        // call is recorded.
        await PersistCallLinkStateFromPeekAsync(info);

        // A call seen in a call-link room only by peeking is persisted once a call actually
        // exists, so its bubble survives leaving.
        DirectCallSession? session = _calls.Active;
        // A call-link session that is not connected records an observed call once the peek shows
        // an era and at least one device.
        if (session is { IsCallLink: true }
            && session.Phase != DirectCallPhase.Connected
            && !string.IsNullOrWhiteSpace(info.EraId)
            && info.DeviceCount > 0)
        {
            try
            {
                await ObserveAdhocCallAsync(session.ConversationId, info.EraId, CancellationToken.None);
            }
            catch
            {
                // best-effort: a peek refresh must never fail over bookkeeping
            }
        }

        // When observe is false, the peek came from the group call itself, and it is not fed back
        // to it.
        if (observe)
        {
            _groupCall?.ObservePeek(info);
        }
    }

    /// <summary>Records a group call that the local user only observed in a call-link room, once per
    /// call id and conversation, and syncs it to the other linked devices.</summary>
    public async Task ObserveAdhocCallAsync(string conversationId, string eraId, CancellationToken ct)
    {
        // Only call-link conversations qualify: the conversation id must yield a room id, and the
        // era must be non-blank.
        if (string.IsNullOrWhiteSpace(conversationId) || string.IsNullOrWhiteSpace(eraId)
            || CallLinkStorage.TryRoomIdFromConversation(conversationId) is null)
        {
            return;
        }

        // The call id is derived from the era string. 0 means no usable id.
        ulong callId = DirectCallCoordinator.CallIdFromEra(eraId);
        if (callId == 0)
        {
            return;
        }

        // Any existing row for this call id and conversation stops the insert, so the observation
        // is recorded at most once.
        if (await _messages.GetCallHistoryAsync(callId, conversationId, ct) is not null)
        {
            return;
        }

        // Recorded as an incoming, unaccepted group call with end reason LocalHangup and the
        // current time. The conversation id also serves as the peer id.
        CallHistoryItem item = new(
            CallId: callId,
            ConversationId: conversationId,
            PeerServiceId: conversationId,
            IsOutgoing: false,
            Media: DirectCallMediaKind.Group,
            Accepted: false,
            EndReason: DirectCallEndReason.LocalHangup,
            TimestampMs: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        await _messages.UpsertCallHistoryAsync(item, ct);
        await _state.EmitAsync(new SidecarEvent.CallHistoryChanged(), ct);
        if (SendCallEventSync is not null && CallEventWire.TryObservedSync(item) is { } content)
        {
            try
            {
                await SendCallEventSync(content, ct);
            }
            catch
            {
                // best-effort
            }
        }
    }

    /// <summary>When the local user joins a group call that was only observed, records the same call id
    /// as accepted and syncs it to the other linked devices.</summary>
    private async Task AcceptAdhocIfJoinedAsync(DirectCallSession session, CancellationToken ct)
    {
        // Runs after every transition that carries a session. CanAccept decides whether this
        // session qualifies.
        if (!CallHistoryAdhocJoin.CanAccept(session))
        {
            return;
        }

        CallHistoryItem? existing = await _messages.GetCallHistoryAsync(session.CallId, session.ConversationId, ct);
        // A row that is already accepted is left unchanged and not synced again.
        if (existing?.Accepted == true)
        {
            return;
        }

        // Builds the accepted row from the session and the existing row, if any.
        CallHistoryItem item = CallHistoryAdhocJoin.ToAccepted(session, existing);
        await _messages.UpsertCallHistoryAsync(item, ct);
        await _state.EmitAsync(new SidecarEvent.CallHistoryChanged(), ct);

        if (SendCallEventSync is null)
        {
            return;
        }

        Content? content = CallEventWire.TryAcceptedSync(item);
        if (content is null)
        {
            return;
        }

        try
        {
            await SendCallEventSync(content, ct);
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>Persists the call-link state carried by a peek (name/restrictions/expiration)
    /// onto the local call-link row, emitting a <see cref="SidecarEvent.CallHistoryChanged"/>
    /// and updating the session's name when it changed. No-op unless this is a
    /// call-link session and the peek carried at least one field.</summary>
    private async Task PersistCallLinkStateFromPeekAsync(GroupCallPeekInfo info)
    {
        DirectCallSession? active = _calls.Active;
        // Requires an active call-link session whose root key is exactly 16 bytes.
        if (active is not { IsCallLink: true } || active.CallLinkRootKey is not { Length: 16 } rootKey)
        {
            return;
        }

        // A peek with no name, no restrictions and no positive expiry changes nothing.
        if (info.CallLinkEncryptedName is null
            && info.CallLinkRestrictions is null
            && info.CallLinkExpirationUnixSeconds <= 0)
        {
            return;
        }

        string? name = null;
        if (info.CallLinkEncryptedName is not null)
        {
            // The name is decrypted with the session root key. A failed decryption leaves it null.
            name = CallLinkNameCipher.TryDecryptFromBase64(rootKey, info.CallLinkEncryptedName);
        }

        CallLinkRow? incoming = CallLinkStorage.TryCreate(
            rootKey,
            active.CallLinkAdminPasskey,
            deletedAtMs: 0,
            name: name,
            restrictions: info.CallLinkRestrictions,
            expirationUnixSeconds: info.CallLinkExpirationUnixSeconds);
        if (incoming is null)
        {
            return;
        }

        // CancellationToken.None is used throughout, because peek callbacks pass no token.
        CallLinkRow? existing = await _messages.GetCallLinkByRootKeyAsync(rootKey, CancellationToken.None);
        await _messages.UpsertCallLinkAsync(CallLinkStorage.Merge(existing, incoming), CancellationToken.None);
        await _state.EmitAsync(new SidecarEvent.CallHistoryChanged(), CancellationToken.None);

        // Only re-bind the session name when it actually differs from what the session carries.
        string? resolvedName = !string.IsNullOrWhiteSpace(name) ? name : existing?.Name;
        if (!string.IsNullOrWhiteSpace(resolvedName)
            && !string.Equals(_calls.Active?.CallLinkName, resolvedName, StringComparison.Ordinal))
        {
            await ApplyAsync(_calls.BindCallLinkName(resolvedName), active.PeerServiceId, active.CallId, CancellationToken.None, fromPeek: true);
        }
    }

    private bool IsActiveGroupPeek(string conversationId)
    {
        // Conversation ids compare case-insensitively. The phase is read again from the current
        // active session.
        return _calls.Active is { IsGroup: true } session
            && string.Equals(session.ConversationId, conversationId, StringComparison.OrdinalIgnoreCase)
            && IsGroupPeekPhase(_calls.Active.Phase);
    }

    private static bool IsGroupPeekPhase(DirectCallPhase phase)
    {
        return phase is DirectCallPhase.OutgoingRinging or DirectCallPhase.IncomingRinging or DirectCallPhase.Connecting;
    }

    private bool IsSameGroupSession(DirectCallSession started)
    {
        // Matching is by conversation id only. Callbacks use this to ignore events once another
        // conversation's call, a 1:1 call or no call is active.
        return _calls.Active is { IsGroup: true } session
            && string.Equals(session.ConversationId, started.ConversationId, StringComparison.OrdinalIgnoreCase);
    }

    private async Task JoinGroupMediaAsync(DirectCallSession session, CancellationToken ct)
    {
        if (_joinGroup is null)
        {
            return;
        }

        // Any previous group media is disposed before a new instance is created.
        DisposeGroupMedia();
        IReadOnlyList<CallingIceServer> iceServers = Array.Empty<CallingIceServer>();
        if (_fetchIce is not null)
        {
            try
            {
                iceServers = await _fetchIce(ct);
            }
            catch
            {
                iceServers = Array.Empty<CallingIceServer>();
            }
        }

        var groupCall = new RingRtcGroupCall();
        // The field is set before any handler is attached or join starts. Hangup, toggles and
        // disposal can therefore reach this instance during the join.
        _groupCall = groupCall;
        string peer = session.PeerServiceId;
        groupCall.Connected += () =>
        {
            if (IsSameGroupSession(session))
            {
                // Connected and WaitingForApproval only move the coordinator when the active group
                // session is still the one being joined.
                _ = ApplyAsync(_calls.MarkConnected(), peer, _calls.Active?.CallId ?? 0, CancellationToken.None);
            }
        };
        groupCall.WaitingForApproval += () =>
        {
            if (IsSameGroupSession(session))
            {
                _ = ApplyAsync(_calls.MarkWaitingForApproval(), peer, _calls.Active?.CallId ?? 0, CancellationToken.None);
            }
        };
        groupCall.Failed += error =>
        {
            // Failures from a replaced instance are ignored. For the current one, the field is
            // cleared before the session is failed.
            if (!ReferenceEquals(_groupCall, groupCall))
            {
                return;
            }

            _groupCall = null;
            if (IsSameGroupSession(session))
            {
                _ = ApplyAsync(_calls.Fail(error), peer, _calls.Active?.CallId ?? 0, CancellationToken.None);
            }
        };
        // Empty frames are dropped. Frames are tagged with the current active call id, or 0.
        groupCall.VideoPreview += (local, jpeg) =>
        {
            if (jpeg is not { Length: > 0 } || !IsSameGroupSession(session))
            {
                return;
            }
            _ = _state.EmitAsync(
                new SidecarEvent.CallVideoFrame(_calls.Active?.CallId ?? 0, local, jpeg),
                CancellationToken.None);
        };
        groupCall.RaisedHandsChanged += (count, local) =>
        {
            if (!IsSameGroupSession(session))
            {
                return;
            }
            _ = _state.EmitAsync(
                new SidecarEvent.CallRaisedHands(_calls.Active?.CallId ?? 0, count, local),
                CancellationToken.None);
        };
        groupCall.SpeakerChanged += demux =>
        {
            // Demux id 0 is never forwarded for speaker, remote-mute, heartbeat, leaving or
            // reaction events.
            if (!IsSameGroupSession(session) || demux == 0)
            {
                return;
            }
            _ = _state.EmitAsync(
                new SidecarEvent.CallSpeaker(_calls.Active?.CallId ?? 0, demux),
                CancellationToken.None);
        };
        groupCall.ForwardingVideoChanged += demuxIds =>
        {
            if (!IsSameGroupSession(session))
            {
                return;
            }
            _ = _state.EmitAsync(
                new SidecarEvent.CallForwardingVideo(_calls.Active?.CallId ?? 0, demuxIds),
                CancellationToken.None);
        };
        groupCall.PeekUpdated += info =>
        {
            if (!IsSameGroupSession(session))
            {
                return;
            }
            // Group-side peeks bind the era and re-send media keys, so members who just joined
            // receive the current secret.
            _ = ApplyPeekInfoAsync(info, observe: false, bindEra: true);
            _ = SendMediaKeysAsync(session, groupCall, CancellationToken.None);
        };
        groupCall.NeedHttpPeek += () =>
        {
            if (!IsSameGroupSession(session))
            {
                return;
            }
            // The group call can ask for an out-of-band HTTP peek of the same conversation.
            _ = PeekOnceAsync(session.ConversationId, CancellationToken.None);
        };
        groupCall.RemoteMuted += demux =>
        {
            if (!IsSameGroupSession(session) || demux == 0)
            {
                return;
            }
            _ = _state.EmitAsync(
                new SidecarEvent.CallRemoteMuted(_calls.Active?.CallId ?? 0, demux),
                CancellationToken.None);
        };
        groupCall.HeartbeatReceived += (demux, audioMuted, videoMuted, sharing) =>
        {
            if (!IsSameGroupSession(session) || demux == 0)
            {
                return;
            }
            _ = _state.EmitAsync(
                new SidecarEvent.CallHeartbeat(_calls.Active?.CallId ?? 0, demux, audioMuted, videoMuted, sharing),
                CancellationToken.None);
        };
        groupCall.LeavingReceived += demux =>
        {
            if (!IsSameGroupSession(session) || demux == 0)
            {
                return;
            }
            _ = _state.EmitAsync(
                new SidecarEvent.CallLeaving(_calls.Active?.CallId ?? 0, demux),
                CancellationToken.None);
        };
        groupCall.ReactionReceived += (demux, value) =>
        {
            if (!IsSameGroupSession(session) || demux == 0 || string.IsNullOrWhiteSpace(value))
            {
                return;
            }
            _ = _state.EmitAsync(
                new SidecarEvent.CallReaction(_calls.Active?.CallId ?? 0, demux, value),
                CancellationToken.None);
        };

        // A group id is bound only when the conversation id yields a non-empty one.
        byte[]? groupId = GroupCallOpaqueWire.TryGroupId(session.ConversationId);
        if (groupId is { Length: > 0 })
        {
            groupCall.BindGroupId(groupId);
        }

        try
        {
            // The join callback wraps the call-link root key and admin passkey into the join
            // parameters with the ICE credentials and DHE public key.
            GroupCallJoinInfo? info = await groupCall.JoinAsync(
                iceServers,
                (iceUfrag, icePwd, dhePublicKey, joinCt) => _joinGroup(new GroupCallJoinParams(session.ConversationId, iceUfrag, icePwd, dhePublicKey, session.CallLinkRootKey, session.CallLinkAdminPasskey), joinCt),
                ct,
                session.Video,
                session.IsCallLink);
            // A null join result, or a session that changed during the join, stops here without
            // binding anything.
            if (info is not { } joinInfo || !IsSameGroupSession(session))
            {
                return;
            }

            // A non-zero demux id from the join is stored on the session. Participant actions use
            // it to skip this device.
            if (joinInfo.DemuxId != 0)
            {
                await ApplyAsync(_calls.BindLocalDemux(joinInfo.DemuxId), peer, _calls.Active?.CallId ?? 0, ct);
            }

            // send media keys right after joining, without waiting for a peek result
            _ = SendMediaKeysAsync(session, groupCall, ct);

            // The conference id becomes the session's era.
            if (!string.IsNullOrWhiteSpace(joinInfo.ConferenceId))
            {
                await ApplyAsync(_calls.BindGroupEra(joinInfo.ConferenceId), peer, _calls.Active?.CallId ?? 0, ct);
            }

            // only outgoing group calls announce the new era to the members
            if (session.IsOutgoing && !session.IsCallLink
                && SendGroupCallUpdate is not null && !string.IsNullOrWhiteSpace(joinInfo.ConferenceId))
            {
                try
                {
                    await SendGroupCallUpdate(session.ConversationId, joinInfo.ConferenceId, ct);
                }
                catch
                {
                    // best-effort: the call still connects; the peer's phone just won't ring
                }
            }
        }
        catch (OperationCanceledException)
        {
            DisposeGroupMedia();
        }
        catch
        {
            DisposeGroupMedia();
            if (IsSameGroupSession(session))
            {
                // The error label depends on whether this is a call-link or a regular group call.
                await ApplyAsync(
                    _calls.Fail(session.IsCallLink ? "通话链接加入失败" : "群通话加入失败"),
                    peer,
                    _calls.Active?.CallId ?? 0,
                    CancellationToken.None);
            }
        }
    }

    private void DisposeGroupMedia()
    {
        // The field is cleared before Dispose, so handlers that compare _groupCall no longer match
        // this instance.
        RingRtcGroupCall? groupCall = _groupCall;
        _groupCall = null;
        groupCall?.Dispose();
    }

    /// <summary>Parses a group-call <see cref="CallMessage.Types.Opaque"/> message and feeds
    /// peer media keys and leave notices to the group call.</summary>
    private void HandleGroupCallOpaque(byte[] data)
    {
        // Unparseable data is dropped. One message may carry both a media key and a leave notice.
        if (!GroupCallOpaqueWire.TryParse(data, out DeviceToDevice? msg) || msg is null)
        {
            return;
        }

        DeviceToDevice.Types.MediaKey? mediaKey = msg.MediaKey;
        // A key is accepted only with a 32-byte secret and a non-zero demux id. Its ratchet
        // counter is passed on as a byte.
        if (mediaKey is not null && mediaKey.Secret.Length == 32 && mediaKey.DemuxId != 0)
        {
            _groupCall?.AddReceiveSecret(mediaKey.DemuxId, (byte)mediaKey.RatchetCounter, mediaKey.Secret.ToByteArray());
        }

        DeviceToDevice.Types.Leaving? leaving = msg.Leaving;
        // A leave notice needs a non-zero demux id and a non-empty group id.
        if (leaving is not null && leaving.DemuxId != 0 && msg.GroupId.Length > 0)
        {
            _groupCall?.ObserveLeaving(leaving.DemuxId, msg.GroupId.Span);
        }
    }

    /// <summary>Sends this device's group media secret to the other group members.</summary>
    private async Task SendMediaKeysAsync(DirectCallSession session, RingRtcGroupCall group, CancellationToken ct)
    {
        if (SendDroppableCallContent is null)
        {
            return;
        }

        byte[]? groupId = GroupCallOpaqueWire.TryGroupId(session.ConversationId);
        if (groupId is null)
        {
            return;
        }

        // Nothing can be sent before the join has assigned a local demux id.
        uint localDemux = group.LocalDemuxId;
        if (localDemux == 0)
        {
            return;
        }

        // The send secret is ensured before the call-link check. Call-link rooms therefore still
        // get a local secret even though it is not fanned out here.
        byte[] secret = group.EnsureSendSecret();

        // call-link rooms have no member list to send the key to
        if (session.IsCallLink)
        {
            return;
        }

        Content content = GroupCallOpaqueWire.MediaKey(groupId, group.SendRatchet, secret, localDemux);

        IReadOnlyList<string> members;
        try
        {
            members = await _messages.ListGroupMembersAsync(session.ConversationId, ct);
        }
        catch
        {
            return;
        }

        string? self = _state.Snapshot().Account?.Aci;
        // Skips blank entries, this account's own ACI (case-insensitive) and ids with a PNI:
        // prefix. Each remaining member is sent the same content.
        foreach (string member in members)
        {
            if (string.IsNullOrWhiteSpace(member)
                || string.Equals(member, self, StringComparison.OrdinalIgnoreCase)
                || member.StartsWith("PNI:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                await SendDroppableCallContent(content, member, ct);
            }
            catch
            {
                // One unreachable member must not abort the whole fan-out.
            }
        }
    }

    /// <summary>Sends a best-effort leaving notice on hangup so peers close this device's demux quickly.</summary>
    private async Task SendLeavingSignalingAsync(DirectCallSession session, RingRtcGroupCall? group, CancellationToken ct)
    {
        // Call-link sessions, a missing group call or a missing send delegate produce no notice.
        if (SendDroppableCallContent is null || group is null || session.IsCallLink)
        {
            return;
        }

        byte[]? groupId = GroupCallOpaqueWire.TryGroupId(session.ConversationId);
        uint localDemux = group.LocalDemuxId;
        if (groupId is null || localDemux == 0)
        {
            return;
        }

        Content content = GroupCallOpaqueWire.Leaving(groupId, localDemux);

        IReadOnlyList<string> members;
        try
        {
            members = await _messages.ListGroupMembersAsync(session.ConversationId, ct);
        }
        catch
        {
            return;
        }

        string? self = _state.Snapshot().Account?.Aci;
        foreach (string member in members)
        {
            if (string.IsNullOrWhiteSpace(member)
                || string.Equals(member, self, StringComparison.OrdinalIgnoreCase)
                || member.StartsWith("PNI:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                await SendDroppableCallContent(content, member, ct);
            }
            catch
            {
                // best-effort
            }
        }
    }

    private async Task FeedEngineOfferAsync(InboundCallEnvelope inbound, CallMessage.Types.Offer offer, CancellationToken ct)
    {
        if (_engine is not { IsReady: true })
        {
            return;
        }

        // An offer without opaque engine data is not fed, and the remote-offer flag stays false.
        byte[] opaque = offer.Opaque?.IsEmpty == false ? offer.Opaque.ToByteArray() : Array.Empty<byte>();
        if (opaque.Length == 0)
        {
            return;
        }

        // Both identity keys must be available. Otherwise the engine never sees the offer.
        var identityKeys = await LoadCallIdentityKeysAsync(inbound.SenderServiceId, ct);
        if (identityKeys is null)
        {
            return;
        }

        // The self UUID is set before the first offer reaches the engine.
        EnsureSelfUuid();
        int deviceId = Math.Max(1, _state.Snapshot().Account?.DeviceId ?? 1);
        // The media type is passed as 1 for a video offer and 0 for anything else.
        _engine.ReceivedOffer(
            inbound.SenderServiceId,
            inbound.SenderDeviceId,
            deviceId,
            inbound.AgeSec,
            offer.Id,
            offer.Type == CallMessage.Types.Offer.Types.Type.OfferVideoCall ? 1 : 0,
            opaque,
            identityKeys.Value.RemoteIdentityKey,
            identityKeys.Value.LocalIdentityKey);
        // Set only after a successful hand-off. AcceptAsync relies on it to allow media.
        _engineHasRemoteOffer = true;
    }

    private async Task FeedEngineAnswerAsync(InboundCallEnvelope inbound, CallMessage.Types.Answer answer, CancellationToken ct)
    {
        if (_engine is not { IsReady: true })
        {
            return;
        }

        // Empty opaque answer data is dropped before any key lookup.
        byte[] opaque = answer.Opaque?.IsEmpty == false ? answer.Opaque.ToByteArray() : Array.Empty<byte>();
        if (opaque.Length == 0)
        {
            return;
        }

        var identityKeys = await LoadCallIdentityKeysAsync(inbound.SenderServiceId, ct);
        if (identityKeys is null)
        {
            return;
        }

        _engine.ReceivedAnswer(
            inbound.SenderServiceId,
            inbound.SenderDeviceId,
            answer.Id,
            opaque,
            identityKeys.Value.RemoteIdentityKey,
            identityKeys.Value.LocalIdentityKey);
    }

    private void FeedEngineIce(InboundCallEnvelope inbound, CallMessage call)
    {
        if (_engine is not { IsReady: true })
        {
            return;
        }

        // Updates without opaque data are filtered out. For example, three updates with one empty
        // one give two candidates.
        List<byte[]> candidates = call.IceUpdate
            .Where(u => !u.Opaque.IsEmpty)
            .Select(u => u.Opaque.ToByteArray())
            .ToList();
        if (candidates.Count == 0)
        {
            return;
        }

        // The whole batch is attributed to the first update's call id.
        ulong callId = call.IceUpdate[0].Id;
        _engine.ReceivedIce(inbound.SenderServiceId, inbound.SenderDeviceId, callId, candidates);
    }

    private async Task<(byte[] LocalIdentityKey, byte[] RemoteIdentityKey)?> LoadCallIdentityKeysAsync(
        string remoteServiceId,
        CancellationToken ct)
    {
        AccountCredentials? account = _state.Snapshot().Account;
        // Local key is this account's ACI identity public key. Without it, no call setup proceeds.
        byte[]? localIdentity = account?.AciIdentityPublicKey;
        if (localIdentity is not { Length: > 0 })
        {
            return null;
        }

        byte[]? remoteIdentity = null;
        // Each address form for the remote id is tried in order. The first non-empty stored
        // identity wins.
        foreach (string key in IdentityAddresses.KeysFor(remoteServiceId))
        {
            remoteIdentity = await _messages.LoadIdentityAsync(key, ct);
            if (remoteIdentity is { Length: > 0 })
            {
                break;
            }
        }

        if (remoteIdentity is not { Length: > 0 })
        {
            return null;
        }

        // Both keys are handed to RingRTC in normalized form.
        return (
            IdentityKeyBytes.Normalize(account!.AciIdentityPublicKey!),
            IdentityKeyBytes.Normalize(remoteIdentity));
    }

    /// <summary>
    /// Runs until it succeeds once. It does nothing while the engine is not ready or the account
    /// has no ACI.
    /// </summary>
    private void EnsureSelfUuid()
    {
        if (!_selfUuidSet)
        {
            if (_engine is not { IsReady: true })
            {
                return;
            }
        }
        else
        {
            return;
        }

        string? aci = _state.Snapshot().Account?.Aci;
        if (string.IsNullOrWhiteSpace(aci))
        {
            return;
        }

        try
        {
            // An ACI that cannot be converted throws ArgumentException. The flag then stays false,
            // and a later call retries.
            _engine.SetSelfUuid(AciBytes.ToUuidBytes(aci));
            _selfUuidSet = true;
        }
        catch (ArgumentException)
        {
        }
    }

    private void SyncMediaGate()
    {
        // Mirrors the engine's current readiness into the coordinator. A missing engine counts as
        // not ready.
        _calls.CanEstablishMedia = _engine?.IsReady == true;
    }

    private void OnEngineSignal(RingRtcSignal signal)
    {
        _ = HandleEngineSignalAsync(signal);
    }

    private async Task HandleEngineSignalAsync(RingRtcSignal signal)
    {
        try
        {
            // Only offer, answer and ICE signals are sent. Other kinds, a missing sender or a
            // blank remote id are acknowledged as sent without sending.
            if (signal.Kind is not (RingRtcSignalKind.Offer or RingRtcSignalKind.Answer or RingRtcSignalKind.Ice)
                || SendCallContent is null
                || string.IsNullOrWhiteSpace(signal.RemoteUserId))
            {
                _engine?.SignalingSent(signal.CallId, true);
                return;
            }

            uint localDeviceId = (uint)Math.Max(1, _state.Snapshot().Account?.DeviceId ?? 1);
            Content content = CallMessageWire.FromEngineSignal(signal, localDeviceId);
            // Broadcast signals, or a device id of 0 or less, target no single device.
            int? destinationDeviceId = !signal.Broadcast && signal.RemoteDeviceId > 0 ? signal.RemoteDeviceId : null;
            await SendCallContent(content, signal.RemoteUserId, destinationDeviceId, CancellationToken.None);
            _engine?.SignalingSent(signal.CallId, true);
        }
        catch
        {
            // Any send failure is reported to the engine as not sent.
            _engine?.SignalingSent(signal.CallId, false);
        }
    }

    private void OnNeedsProceed(ulong callId)
    {
        _ = ProceedAsync(callId);
    }

    private async Task ProceedAsync(ulong callId)
    {
        if (_engine is not { IsReady: true })
        {
            return;
        }

        // ICE fetch failures fall back to an empty list, and the call still proceeds.
        IReadOnlyList<CallingIceServer> iceServers = Array.Empty<CallingIceServer>();
        if (_fetchIce is not null)
        {
            try
            {
                iceServers = await _fetchIce(CancellationToken.None);
            }
            catch
            {
                iceServers = Array.Empty<CallingIceServer>();
            }
        }

        _engine.Proceed(callId, iceServers);
    }

    private void OnEngineCallState(ulong callId, string state)
    {
        // Only "connected" or "Accepted" states, compared case-insensitively, count.
        if (!string.Equals(state, "connected", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(state, "Accepted", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // An active session with call id 0 accepts any engine call id. Otherwise the ids must
        // match.
        if (_calls.Active is null || (_calls.Active.CallId != 0 && _calls.Active.CallId != callId))
        {
            return;
        }

        _ = ApplyAsync(_calls.MarkConnected(), _calls.Active.PeerServiceId, callId, CancellationToken.None);
    }

    private void OnEngineCallEnded(ulong callId, string reason)
    {
        // Local hangups are skipped because HangupAsync and DeclineAsync already apply their own
        // transition.
        if (_calls.Active is null || reason == "LocalHangup")
        {
            return;
        }

        // Ids are compared only when both are non-zero.
        if (_calls.Active.CallId != 0 && callId != 0 && _calls.Active.CallId != callId)
        {
            return;
        }

        _engineHasRemoteOffer = false;
        // A reason containing "Busy", case-insensitively, is treated as remote busy. Any other
        // reason is treated as a remote hangup.
        DirectCallEffect effect = reason.Contains("Busy", StringComparison.OrdinalIgnoreCase)
            ? _calls.RemoteBusy(_calls.Active.PeerServiceId, callId)
            : _calls.RemoteHangup(_calls.Active.PeerServiceId, callId);
        _ = ApplyAsync(effect, effect.Session?.PeerServiceId, callId, CancellationToken.None);
    }

    private void OnEngineVideoPreview(ulong callId, bool local, byte[] jpeg)
    {
        if (jpeg is not { Length: > 0 })
        {
            return;
        }

        ulong? activeId = _calls.Active?.CallId;
        // Frames for a different non-zero active call are dropped. They are passed through when no
        // call is active or its id is 0.
        if (activeId is { } id && id != 0 && id != callId)
        {
            return;
        }

        _ = _state.EmitAsync(new SidecarEvent.CallVideoFrame(callId, local, jpeg), CancellationToken.None);
    }
}
