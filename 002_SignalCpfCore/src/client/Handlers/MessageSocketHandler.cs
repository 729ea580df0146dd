/*
 * Receives envelopes from an authenticated message socket, decrypts and parses them, and turns
 * each kind of content into store writes and emitted sidecar events. It also sends receipts and
 * typing messages, and fronts the profile, group, storage and sticker sub-handlers. StartAsync
 * opens the socket and launches a background loop that consumes envelopes and reconnects with
 * backoff. Each envelope goes through HandleEnvelopeAsync, which dispatches to the sync, call,
 * receipt, typing, edit, story or data-message path. Shared state lives in ClientState (account
 * and protocol snapshot, notification flag, event emission) and IMessageStore (conversations,
 * messages, stories, contacts). Host code supplies the outbound sender and the call callbacks
 * through the delegate properties; while one is unset, the work that needs it is skipped.
 */
using Google.Protobuf;
using Belvevio;
using SignalCpf.Core.Compat;
using SignalCpf.Core.Models;
using SignalCpf.Core.Options;
using SignalCpf.Core.Util;
using SignalCpf.LibSignal;
using SignalCpf.Net.Http;
using SignalCpf.Net.Messaging;
using SignalCpf.Protocol.Crypto;
using SignalCpf.Storage;
using ContactRecord = SignalCpf.Storage.ContactRecord;

namespace SignalCpf.Client.Handlers;

/// <summary>
/// Owns at most one socket and one loop cancellation source at a time; StartAsync replaces both,
/// and DisposeAsync cancels the loop and tears down the socket.
/// </summary>
internal sealed class MessageSocketHandler : IAsyncDisposable
{
    private readonly SignalServerOptions _options;
    private readonly IMessageStore _messages;
    private readonly ICredentialStore _credentials;
    private readonly ClientState _state;
    private readonly PreKeyManager _preKeys;
    private readonly SignalRestClient _rest;
    private readonly ContactsSyncHandler _contactsSync;
    private readonly StorageSyncHandler _storageSync;
    private readonly ProfileSyncHandler _profiles;
    private readonly GroupV2SyncHandler _groups;
    private readonly GroupV2CreateHandler _groupCreate;
    private readonly GroupV2ManageHandler _groupManage;
    private readonly StickerPackHandler _stickers;

    /// <summary>
    /// The live socket, or null before connecting and after teardown. ConsumeAndReconnectAsync
    /// treats null as the signal to connect again, and DisposeSocketAsync is the only place that
    /// clears it.
    /// </summary>
    private AuthenticatedMessageSocket? _messageSocket;
    /// <summary>
    /// Linked to the token given to StartAsync, so cancelling either stops the consume loop, the
    /// initial group refresh and every background task started with this token.
    /// </summary>
    private CancellationTokenSource? _messageLoopCts;

    /// <summary>
    /// Outbound path for serialized Content bytes, keyed by destination service ID; the receipt and
    /// typing senders return at once while it is null. Receipts pass (type is not Delivery, false)
    /// as the two flags and typing passes (false, true).
    /// </summary>
    public Func<string, byte[], bool, bool, CancellationToken, Task>? SendEncryptedContent { get; set; }

    /// <summary>Inbound 1:1 call signaling.</summary>
    public Func<InboundCallEnvelope, CancellationToken, Task>? HandleCallMessage { get; set; }

    /// <summary>CallEvent sync from another device.</summary>
    public Func<Belvevio.SyncMessage.Types.CallEvent, CancellationToken, Task>? HandleSyncCallEvent { get; set; }

    /// <summary>CallLinkUpdate sync from another device.</summary>
    public Func<Belvevio.SyncMessage.Types.CallLinkUpdate, CancellationToken, Task>? HandleSyncCallLinkUpdate { get; set; }

    /// <summary>CallLogEvent sync from another device.</summary>
    public Func<Belvevio.SyncMessage.Types.CallLogEvent, CancellationToken, Task>? HandleSyncCallLogEvent { get; set; }

    /// <summary>DataMessage.group_call_update for a group conversation.</summary>
    public Func<string, string?, string, uint, CancellationToken, Task>? HandleGroupCallUpdate { get; set; }

    /// <summary>Runs after a storage-service sync.</summary>
    public Func<CancellationToken, Task>? AfterStorageSync { get; set; }

    /// <summary>
    /// Wires the sub-handlers. All of them share the REST client, store and state; the group sync
    /// handler is given the profile handler, the create and manage handlers are given the group
    /// sync handler, and the sticker handler is given the data directory for its files.
    /// </summary>
    public MessageSocketHandler(
        SignalServerOptions options,
        IMessageStore messages,
        ICredentialStore credentials,
        ClientState state,
        PreKeyManager preKeys,
        SignalRestClient rest)
    {
        _options = options;
        _messages = messages;
        _credentials = credentials;
        _state = state;
        _preKeys = preKeys;
        _rest = rest;
        _contactsSync = new ContactsSyncHandler(rest, messages, state);
        _storageSync = new StorageSyncHandler(rest, messages, state);
        _profiles = new ProfileSyncHandler(rest, messages, state);
        _groups = new GroupV2SyncHandler(rest, messages, state, _profiles);
        _groupCreate = new GroupV2CreateHandler(rest, messages, state, _groups);
        _groupManage = new GroupV2ManageHandler(rest, messages, state, _groups);
        _stickers = new StickerPackHandler(rest, messages, options.DataDirectory);
    }

    /// <summary>
    /// Exposes the group sync handler to other code in the assembly.
    /// </summary>
    internal GroupV2SyncHandler Groups => _groups;

    /// <summary>
    /// Does nothing until the state holds an account. A restart first cancels the previous loop and
    /// disposes its socket, then creates a fresh linked token source. A failed first connect is
    /// reported as link-down instead of thrown, unless the caller's own token was cancelled; in
    /// that case the exception propagates and no loop is started.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        var (account, _) = _state.Snapshot();
        if (account is null)
            return;

        // Cancelling before disposing makes the old loop see its token cancelled and exit, instead
        // of treating the disposal as a dropped link and reconnecting alongside the new one.
        _messageLoopCts?.Cancel();
        await DisposeSocketAsync();
        _messageLoopCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        try
        {
            await ConnectSocketAsync(account, _messageLoopCts.Token);
            await _state.EmitAsync(new SidecarEvent.MessageLinkChanged(true), _messageLoopCts.Token);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only a cancellation caused by the caller's token propagates; every other failure
            // falls through to the link-down event below.
            throw;
        }
        catch
        {
            // Uses CancellationToken.None, so the link-down event is still emitted even if the
            // loop token was cancelled while the connect was failing.
            await _state.EmitAsync(new SidecarEvent.MessageLinkChanged(false), CancellationToken.None);
        }

        // Keep consuming envelopes even before first successful connect (retry in background).
        _ = ConsumeAndReconnectAsync(_messageLoopCts.Token);
        // The group refresh runs in the background and logs its own failures, so StartAsync
        // returns without waiting for it.
        _ = RefreshGroupsSafeAsync(_messageLoopCts.Token);
    }

    /// <summary>
    /// Always replaces any existing socket, starts the new one, and only after that succeeds
    /// registers it as the REST client's preferred authenticated transport. Every connect or
    /// reconnect also starts a pre-key waterline check and a sender certificate refresh in the
    /// background.
    /// </summary>
    private async Task ConnectSocketAsync(AccountCredentials account, CancellationToken ct)
    {
        await DisposeSocketAsync();
        _messageSocket = new AuthenticatedMessageSocket(_options, account.Aci, account.DeviceId, account.Password);
        await _messageSocket.StartAsync(ct);
        _rest.SetPreferredAuthTransport(_messageSocket);
        _ = _preKeys.EnsureWaterlineAsync(ct);
        _ = _preKeys.RefreshSenderCertificateAsync(ct);
    }

    /// <summary>
    /// Unregisters the socket from the REST client before disposing it. Disposal errors are
    /// ignored, so teardown always completes and the field is reset to null.
    /// </summary>
    private async Task DisposeSocketAsync()
    {
        _rest.SetPreferredAuthTransport(null);
        if (_messageSocket is null) return;
        try { await _messageSocket.DisposeAsync(); } catch { /* ignore */ }
        _messageSocket = null;
    }

    /// <summary>
    /// Cancels the loop, tears down the socket, then disposes and forgets the token source; a
    /// second call finds nothing left to release.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try { _messageLoopCts?.Cancel(); } catch { /* ignore */ }
        await DisposeSocketAsync();
        _messageLoopCts?.Dispose();
        _messageLoopCts = null;
    }

    /// <summary>
    /// Runs until its token is cancelled or the state has no account. Each pass connects when no
    /// socket exists, drains envelopes until the stream ends or throws, then disposes the socket,
    /// reports link-down and waits before the next pass. The wait starts at 1 s and doubles after
    /// each wait up to 30 s: 1, 2, 4, 8, 16, 30, 30 s. A successful reconnect after the first pass
    /// resets the wait to 1 s and emits a connection-restored notice.
    /// </summary>
    private async Task ConsumeAndReconnectAsync(CancellationToken ct)
    {
        var delay = TimeSpan.FromSeconds(1);
        // Keeps the restored notice and the delay reset off the initial connection; it is cleared
        // once a pass reaches the consume step.
        var first = true;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (_messageSocket is null)
                {
                    var (account, _) = _state.Snapshot();
                    if (account is null) break;
                    await ConnectSocketAsync(account, ct);
                    await _state.EmitAsync(new SidecarEvent.MessageLinkChanged(true), ct);
                    if (!first)
                    {
                        delay = TimeSpan.FromSeconds(1);
                        await _state.EmitAsync(
                            new SidecarEvent.Error("NOTIFICATION", "消息连接已恢复"), ct);
                    }
                }

                first = false;
                // Returns when the socket's envelope stream completes, which counts as a dropped
                // link and falls through to the reconnect steps.
                await ConsumeEnvelopesAsync(ct);
                if (ct.IsCancellationRequested) break;
                LogReceive("ws envelopes completed, will reconnect");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Connect and consume errors are only logged; the loop keeps retrying with
                // backoff.
                LogReceive($"ws-loop-ex {ex.Message}");
            }

            // Every pass that did not break ends here, so the next pass always builds a fresh
            // socket.
            await DisposeSocketAsync();
            if (ct.IsCancellationRequested) return;

            await _state.EmitAsync(new SidecarEvent.MessageLinkChanged(false), ct);
            await _state.EmitAsync(
                new SidecarEvent.Error("NOTIFICATION", "消息连接已断开，正在重连…"), ct);

            try
            {
                // Cancellation during the backoff wait ends the loop instead of escaping as an
                // exception.
                await Task.Delay(delay, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // Doubles the wait with a 30 s cap, e.g. 16 000 ms becomes min(32 000, 30 000) = 30
            // 000 ms.
            delay = TimeSpan.FromMilliseconds(Math.Min(delay.TotalMilliseconds * 2, 30_000));
        }
    }

    /// <summary>
    /// Handles envelopes one at a time in arrival order. An envelope whose handler throws is logged
    /// and surfaced as DECRYPT_FAILED, and the stream keeps going.
    /// </summary>
    private async Task ConsumeEnvelopesAsync(CancellationToken ct)
    {
        if (_messageSocket is null) return;
        await foreach (var incoming in _messageSocket.Envelopes.ReadAllAsync(ct))
        {
            try
            {
                await HandleEnvelopeAsync(incoming.Envelope, ct);
            }
            catch (Exception ex)
            {
                LogReceive($"envelope-handler-ex type={(int)incoming.Envelope.Type} {ex}");
                await _state.EmitAsync(new SidecarEvent.Error("DECRYPT_FAILED", ex.Message), ct);
            }
        }
    }

    /// <summary>
    /// Pipeline for one envelope: wait for account and protocol, handle server delivery receipts
    /// without decrypting, decrypt, recover the sender, unpad and parse Content, and process any
    /// sender key distribution message. It then dispatches to at most one content branch in fixed
    /// priority: sync, call, receipt, typing, edit, story, data. The first branch whose field is
    /// set handles the Content and returns, so lower-priority fields in the same Content are not
    /// looked at.
    /// </summary>
    private async Task HandleEnvelopeAsync(Envelope envelope, CancellationToken ct)
    {
        var (account, protocol) = _state.Snapshot();
        if (protocol is null || account is null)
        {
            LogReceive("skip: protocol/account not ready");
            return;
        }

        // The source of a server delivery receipt names the conversation whose outgoing message,
        // sent at ClientTimestamp, is upgraded to Delivered; no decryption is involved.
        if (envelope.Type == Envelope.Types.Type.ServerDeliveryReceipt)
        {
            var delivered = ResolveServiceId(envelope.SourceServiceId, envelope.SourceServiceIdBinary);
            if (!string.IsNullOrEmpty(delivered) && envelope.ClientTimestamp != 0)
            {
                await UpgradeOutgoingStatusAsync(delivered, (long)envelope.ClientTimestamp, MessageStatus.Delivered, ct);
            }
            return;
        }

        // Plaintext-content envelopes are neither decrypted nor parsed here; they are only logged
        // and dropped.
        if (envelope.Type == Envelope.Types.Type.PlaintextContent)
        {
            LogReceive("skip: plaintext content (decrypt error receipt)");
            return;
        }

        var sender = ResolveServiceId(envelope.SourceServiceId, envelope.SourceServiceIdBinary);
        LogReceive($"recv type={(int)envelope.Type} src={sender ?? "-"} dev={envelope.SourceDeviceId} " +
                   $"content={envelope.Content.Length}b ffi={protocol.UsesNativeFfi}");
        if (envelope.Content.IsEmpty)
        {
            LogReceive("skip: empty content");
            return;
        }

        var isSealedSender = envelope.Type == Envelope.Types.Type.UnidentifiedSender;
        // Sealed-sender envelope omits sourceServiceId; the sender identity is read after decryption.
        // Identified envelopes still require the outer sender here.
        if (string.IsNullOrEmpty(sender) && !isSealedSender)
        {
            LogReceive("skip: missing sender on identified envelope");
            return;
        }

        var deviceId = (int)envelope.SourceDeviceId;
        DecryptResult decrypted;
        try
        {
            // Device 0 becomes device 1. A sealed-sender envelope passes an empty sender because
            // its header carries none, and the envelope type goes in as its integer value.
            decrypted = await protocol.DecryptAsync(
                sender ?? "", deviceId == 0 ? 1 : deviceId, (int)envelope.Type,
                envelope.Content.ToByteArray(), ct);
        }
        catch (Exception ex)
        {
            // A decrypt failure ends this envelope after a log line and a DECRYPT_FAILED event;
            // nothing is stored.
            LogReceive($"decrypt-fail type={(int)envelope.Type} from={sender ?? "?"}: {ex.Message}");
            await _state.EmitAsync(new SidecarEvent.Error(
                "DECRYPT_FAILED",
                $"type={(int)envelope.Type} from={sender ?? "?"}: {ex.Message}"), ct);
            return;
        }

        // Each successful decrypt starts a background pre-key waterline check, the same call made
        // after every connect.
        _ = _preKeys.EnsureWaterlineAsync(ct);

        // Sealed sender hides the identity in the envelope header; the real sender comes from
        // the decrypted content. Without it every conversation lookup below would fail.
        sender = decrypted.SenderServiceId ?? sender;
        if (string.IsNullOrEmpty(sender))
        {
            LogReceive("skip: decrypt ok but sender still empty");
            return;
        }

        // The decrypted plaintext is unpadded before it is parsed as Content; a parse failure
        // raises PARSE_FAILED and drops the envelope.
        var plainBytes = MessagePadding.UnpadOrOriginal(decrypted.Plaintext);
        Content content;
        try
        {
            content = Content.Parser.ParseFrom(plainBytes);
        }
        catch (Exception ex)
        {
            LogReceive($"parse-fail from={sender} plain={plainBytes.Length}b: {ex.Message}");
            await _state.EmitAsync(new SidecarEvent.Error(
                "PARSE_FAILED",
                $"type={(int)envelope.Type} from={sender}: {ex.Message}"), ct);
            return;
        }

        LogReceive($"decrypted from={sender} sync={content.SyncMessage is not null} " +
                   $"data={content.DataMessage is not null} edit={content.EditMessage is not null} " +
                   $"typing={content.TypingMessage is not null} receipt={content.ReceiptMessage is not null} " +
                   $"call={content.CallMessage is not null} story={content.StoryMessage is not null} " +
                   $"skdm={!content.SenderKeyDistributionMessage.IsEmpty}");

        // Sender key distribution is handled before dispatch and apart from it, so a Content that
        // also carries sync, call or data fields still installs the key. Failures inside are
        // logged and do not stop the branches below.
        if (!content.SenderKeyDistributionMessage.IsEmpty)
        {
            await TryProcessSenderKeyDistributionAsync(protocol, sender, decrypted.SenderDeviceId, content, ct);
        }

        // Sync messages come from this account's other devices and are handled with the account.
        // Nothing else in the Content is looked at afterwards.
        if (content.SyncMessage is not null)
        {
            await HandleSyncMessageAsync(content.SyncMessage, account, ct);
            return;
        }

        // 1:1 call signaling (offer / answer / ICE) — route to the call handler.
        if (content.CallMessage is not null)
        {
            if (HandleCallMessage is null)
            {
                LogReceive("skip: CallMessage (no handler)");
                return;
            }

            var callConv = await _messages.GetConversationAsync(sender!, ct);
            if (callConv?.IsBlocked == true)
                return;

            // Call signaling from a blocked 1:1 sender is dropped. Age uses the client timestamp,
            // then the server timestamp, then now. For example, sent at 1 000 000 ms and handled
            // at 1 007 500 ms gives 7 500 / 1000 = 7 s. A send time in the future clamps the age
            // to 0.
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var sentAt = (long)(envelope.HasClientTimestamp ? envelope.ClientTimestamp
                : envelope.HasServerTimestamp ? envelope.ServerTimestamp
                : (ulong)now);
            var ageSeconds = sentAt <= 0 ? 0u : (uint)Math.Max(0L, (now - sentAt) / 1000);

            // Prefers the device ID reported by decryption, falling back to the envelope's, which
            // may itself be 0.
            await HandleCallMessage(new InboundCallEnvelope(
                sender!,
                decrypted.SenderDeviceId == 0 ? deviceId : decrypted.SenderDeviceId,
                ageSeconds,
                content.CallMessage), ct);
            return;
        }

        if (content.ReceiptMessage is not null)
        {
            // The envelope's Story flag decides whether the receipt concerns a story or chat
            // messages.
            await HandleReceiptMessageAsync(sender!, content.ReceiptMessage, envelope.Story, ct);
            return;
        }

        if (content.TypingMessage is not null)
        {
            // Typing in a group carries a 32-byte group identifier that maps to the group
            // conversation; otherwise the sender's own conversation is used. A blocked
            // conversation gets no typing event.
            var started = content.TypingMessage.Action == TypingMessage.Types.Action.Started;
            var typingConvId = TryConversationIdFromGroupId(content.TypingMessage.GroupId) ?? sender!;
            var typingConv = await _messages.GetConversationAsync(typingConvId, ct);
            if (typingConv?.IsBlocked == true)
                return;

            await _state.EmitAsync(new SidecarEvent.TypingChanged(typingConvId, started, sender), ct);
            return;
        }

        if (content.EditMessage is not null)
        {
            // An edit is routed by the group master key inside the edited DataMessage, falling
            // back to the sender's 1:1 conversation.
            var editConvId = TryConversationIdFromGroupV2(content.EditMessage.DataMessage) ?? sender!;
            await HandleEditMessageAsync(editConvId, content.EditMessage, isOutgoing: false, ct);
            return;
        }

        if (content.StoryMessage is not null)
        {
            // Story time prefers the client timestamp, then the server timestamp, then the current
            // time; a zero counts as absent.
            var sentAt = envelope.ClientTimestamp is 0
                ? envelope.ServerTimestamp is 0 ? (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : envelope.ServerTimestamp
                : envelope.ClientTimestamp;
            await HandleStoryMessageAsync(
                sender!,
                (long)sentAt,
                content.StoryMessage,
                isOutgoing: false,
                ct);
            return;
        }

        // Content with none of the handled fields ends here. The SKDM-only case gets its own log
        // line because its work was already done above.
        if (content.DataMessage is null)
        {
            if (!content.SenderKeyDistributionMessage.IsEmpty)
            {
                LogReceive("processed SKDM-only");
                return;
            }

            LogReceive("skip: no DataMessage/SyncMessage (other content)");
            return;
        }

        var data = content.DataMessage;
        // A 32-byte GroupV2 master key makes this a group message keyed by its derived
        // conversation ID; otherwise the conversation is the sender's service ID.
        var isGroup = TryResolveGroupV2(data, out var conversationId, out var groupMasterKeyId);
        if (!isGroup) conversationId = sender!;

        // The existing conversation and the full contact list are loaded once. They are reused for
        // the title, message-request detection, mention names and notifications.
        var existingConv = await _messages.GetConversationAsync(conversationId, ct);
        var contacts = await _messages.ListContactsAsync(ct);
        var contact = contacts.FirstOrDefault(c => string.Equals(c.ServiceId, sender, StringComparison.OrdinalIgnoreCase));

        // A 32-byte profile key is saved to the contact and the profile is refreshed in the
        // background; keys of any other length are ignored.
        if (data.ProfileKey is { Length: 32 } dmProfileKey)
        {
            _ = CaptureProfileKeyAsync(sender!, dmProfileKey.ToByteArray(), ct);
        }

        // Group state is brought up to date before the timer and deletion steps. For a group
        // unknown locally this also creates the conversation row that ApplyExpireTimerAsync looks
        // up; without that row, a timer on the first message would be ignored.
        if (isGroup)
            await RefreshChangedGroupAsync(conversationId, groupMasterKeyId, data, ct);

        // The timer is applied whenever the field is present, even when the message also carries
        // chat content.
        if (data.HasExpireTimer)
        {
            await ApplyExpireTimerAsync(conversationId, (int)data.ExpireTimer, isGroup, groupMasterKeyId, ct);
        }

        // Deletes and admin deletes end processing; the rest of the DataMessage is ignored.
        if (data.Delete is not null)
        {
            await HandleDeleteAsync(conversationId, (long)data.Delete.TargetSentTimestamp, sender!, ct);
            return;
        }

        if (data.AdminDelete is not null)
        {
            await HandleAdminDeleteAsync(conversationId, sender!, data.AdminDelete, ct);
            return;
        }

        // A timer-update flag with no chat content is just the timer change already applied above,
        // so no chat row is stored.
        if ((data.Flags & (uint)DataMessage.Types.Flags.ExpirationTimerUpdate) != 0 && IsEmptyChatPayload(data))
        {
            LogReceive($"expire-timer-update from={sender} conv={conversationId} seconds={data.ExpireTimer}");
            return;
        }

        // Reactions, poll votes, poll terminations and group call updates are side effects. Each
        // is applied, and the message goes on to storage only when it also has chat content as
        // IsEmptyChatPayload defines it.
        if (data.Reaction is not null)
        {
            await HandleReactionAsync(sender!, data.Reaction, isOutgoing: false, conversationHint: conversationId,
                sentAtMs: data.Timestamp is 0 ? 0 : (long)data.Timestamp, ct);
            if (IsEmptyChatPayload(data))
                return;
        }

        if (data.PollVote is not null)
        {
            await HandlePollVoteAsync(sender!, data.PollVote, conversationId, ct);
            if (IsEmptyChatPayload(data))
                return;
        }

        if (data.PollTerminate is not null)
        {
            await HandlePollTerminateAsync(conversationId, data.PollTerminate, ct);
            if (IsEmptyChatPayload(data))
                return;
        }

        if (data.GroupCallUpdate is not null)
        {
            // Call updates reach the handler only for group messages in conversations that are not
            // blocked (an unknown conversation counts as unblocked). Age is computed as for 1:1
            // call signaling, and a missing era ID becomes an empty string.
            if (isGroup && HandleGroupCallUpdate is not null)
            {
                if (existingConv?.IsBlocked != true)
                {
                    var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    var sentAt = (long)(envelope.HasClientTimestamp ? envelope.ClientTimestamp
                        : envelope.HasServerTimestamp ? envelope.ServerTimestamp
                        : (ulong)now);
                    var ageSeconds = sentAt <= 0 ? 0u : (uint)Math.Max(0L, (now - sentAt) / 1000);
                    await HandleGroupCallUpdate(conversationId,
                        data.GroupCallUpdate.EraId ?? "",
                        sender!,
                        ageSeconds,
                        ct);
                }
            }

            // Pure call-status payload: no chat row.
            if (IsEmptyChatPayload(data))
                return;
        }

        // 只有群变更、没有聊天内容：不存成消息
        if (isGroup && IsEmptyChatPayload(data))
            return;

        var body = data.Body ?? string.Empty;
        // From here the DataMessage becomes a stored inbound ChatMessage. A 1:1 title uses the
        // contact's non-empty display name, otherwise the sender's service ID; group rows get a
        // fixed placeholder title.
        var title = isGroup ? "群组" : sender!;
        if (!isGroup && contact?.DisplayName is { Length: > 0 })
            title = contact.DisplayName;

        var receivedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Sent time prefers the DataMessage timestamp, then the envelope client timestamp, then
        // the receive time. This value is also the timestamp echoed back in the delivery receipt.
        var sentAtMs = (long)(data.Timestamp is not 0 ? data.Timestamp
            : envelope.ClientTimestamp is not 0 ? envelope.ClientTimestamp
            : (ulong)receivedAtMs);
        // A random ID names the message and is handed to every persistence helper below, so
        // attachments, the quote thumbnail and the link-preview image are stored under it.
        var msgId = Guid.NewGuid().ToString("N");

        var attachments = await PersistDataAttachmentsAsync(data, msgId, ct);

        var poll = TryParsePoll(data);
        var shared = ContactShareWire.FromMessage(data);
        // First preview candidate, in this order: poll question, sticker label, shared-contact
        // summary, or body plus attachment summary. It may be replaced below.
        var preview = poll is not null ? PollMath.FormatPreview(poll.Question)
            : data.Sticker is not null ? "[贴纸]"
            : shared is not null ? ContactShare.FormatPreview(shared)
            : AttachmentPipeline.Preview(body, attachments);
        var quote = await QuoteWire.PersistThumbnailAsync(
            data.Quote, QuoteWire.FromProto(data.Quote), msgId, _rest, _options.DataDirectory, ct);
        var mentions = MentionWire.Parse(data);
        var formattedBody = FormatMentionBody(body, mentions, contacts);

        var expireSeconds = data.HasExpireTimer ? (int)data.ExpireTimer : 0;
        var senderName = contact?.DisplayName ?? sender!;
        // A group message whose formatted body has visible text gets the sender name as a prefix.
        // Otherwise, in groups with a blank body and in 1:1 chats, a poll shows its question and a
        // plain message is recomputed with mentions and styles applied; stickers and shared
        // contacts keep the candidate from above.
        if (isGroup && !string.IsNullOrWhiteSpace(formattedBody))
        {
            preview = senderName + ": " + (poll is not null ? PollMath.FormatPreview(poll.Question)
                : data.Sticker is not null ? "[贴纸]"
                : AttachmentPipeline.Preview(PreviewMentionBody(body, mentions, MentionWire.ParseStyles(data), contacts), attachments));
        }
        else if (poll is not null)
        {
            preview = PollMath.FormatPreview(poll.Question);
        }
        else if (data.Sticker is null && shared is null)
        {
            preview = AttachmentPipeline.Preview(PreviewMentionBody(body, mentions, MentionWire.ParseStyles(data), contacts), attachments);
        }

        // View-once content never shows in the preview: a video label is used if any attachment is
        // a video, otherwise a photo label.
        if (data.IsViewOnce)
        {
            preview = attachments.Any(a => a.IsVideo) ? "阅后即焚视频" : "阅后即焚照片";
        }

        // A reply to a story wraps whichever preview was chosen.
        var storyContext = StoryReplyWire.FromProto(data.StoryContext);
        if (storyContext is not null)
            preview = StoryReplyWire.FormatPreview(preview);

        // Inbound messages are stored as Delivered. The expiry clock starts at the receive time,
        // not the send time, and the sealed-sender indicator comes from the envelope type.
        var msg = new ChatMessage(
            msgId, conversationId, sender!, body, sentAtMs, receivedAtMs,
            IsOutgoing: false, MessageStatus.Delivered, attachments.Count == 0 ? null : attachments, quote,
            ExpireTimerSeconds: expireSeconds,
            ExpireAtMs: ExpireAt(receivedAtMs, expireSeconds),
            Mentions: mentions,
            LinkPreview: await LinkPreviewFetcher.PersistPreviewImageAsync(
                data, msgId, LinkPreviewFetcher.FromProto(data), _rest, _options.DataDirectory, ct),
            IsViewOnce: data.IsViewOnce,
            Poll: poll,
            SharedContact: shared,
            SealedSenderIndicator: isSealedSender,
            TextStyles: MentionWire.ParseStyles(data),
            StoryContext: storyContext);
        await _messages.AddMessageAsync(msg, ct);
        // The sticker is remembered for the local sticker set in the background, after the message
        // row exists.
        if (data.Sticker is not null)
            _ = _stickers.RememberFromInboundAsync(data.Sticker, attachments, ct);

        // Story replies hidden from the conversation list are stored and emitted but leave the
        // conversation row, unread count, archive state and message-request flag untouched. They
        // may still notify, and a delivery receipt is still requested for them.
        if (StoryReplyWire.ShouldHideFromConversation(msg, isGroup))
        {
            await _state.EmitAsync(new SidecarEvent.MessageReceived(msg), ct);
            await MaybeNotifyHiddenStoryReplyAsync(
                msg, isGroup, senderName, contact?.Username, conversationId, mentions,
                account.Aci, ct);
            _ = SendReceiptSafeAsync(sender!, ReceiptMessage.Types.Type.Delivery,
                [(ulong)sentAtMs], ct);
            return;
        }

        // A 1:1 message from someone who has no existing conversation and no contact, and who is
        // not this account, opens as a message request.
        var isSelf = string.Equals(sender, account.Aci, StringComparison.OrdinalIgnoreCase);
        var unknownInbox = !isGroup && !isSelf && existingConv is null && contact is null;
        // The row is upserted with unread count 1 and as not archived, pinned or hidden. The row
        // is then read back, and the stored values drive the unhide, unarchive, mute and block
        // decisions.
        var conv = new Conversation(
            conversationId,
            isGroup ? groupMasterKeyId : sender!,
            title,
            preview,
            sentAtMs,
            UnreadCount: 1,
            IsGroup: isGroup,
            IsArchived: false,
            AvatarPath: isGroup ? null : contact?.AvatarPath,
            ExpireTimerSeconds: expireSeconds,
            MutedUntilMs: 0,
            IsPinned: false,
            IsMarkedUnread: false,
            IsMessageRequest: unknownInbox,
            DontNotifyForMentionsIfMuted: false);
        await _messages.UpsertConversationAsync(conv, ct);
        LogReceive($"stored inbound from={sender} conv={conversationId} group={isGroup} " +
                   $"bodyLen={body.Length} atts={attachments.Count}");
        await _state.EmitAsync(new SidecarEvent.MessageReceived(msg), ct);
        // Each stored group message also schedules a background refresh of that group.
        if (isGroup)
            ScheduleGroupRefresh(conversationId, ct);

        var stored = await _messages.GetConversationAsync(conversationId, ct) ?? conv;
        // A new message unhides a hidden 1:1 conversation, and the change is pushed to the storage
        // service in the background.
        if (!isGroup && stored.IsHidden)
        {
            await _messages.SetConversationHiddenAsync(conversationId, false, ct);
            stored = stored with { IsHidden = false };
            _ = _storageSync.TryPushConversationAttributesAsync(conversationId, ct);
        }
        await _state.EmitAsync(new SidecarEvent.ConversationUpdated(stored), ct);

        // A new message unarchives the conversation unless the account keeps muted chats archived
        // and the chat is muted right now. A chat muted until a future time with that setting on
        // stays archived; the same chat after its mute has expired is unarchived.
        var muted = stored.MutedUntilMs > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (stored.IsArchived && !(account.KeepMutedChatsArchived && muted))
        {
            await _messages.SetConversationArchivedAsync(conversationId, false, ct);
            stored = stored with { IsArchived = false };
            await _state.EmitAsync(new SidecarEvent.ConversationUpdated(stored), ct);
        }

        var mentionsSelf = MentionsSelf(mentions, account.Aci);
        // Blocked conversations still store the message but get neither a notification nor a
        // delivery receipt.
        if (stored.IsBlocked)
            return;

        // A mention of this account lets a muted chat notify, unless the chat opted out of mention
        // notifications while muted.
        var notifyMentionOverride =
            mentionsSelf && !stored.DontNotifyForMentionsIfMuted;
        if (_state.NotificationsEnabled && (!muted || notifyMentionOverride))
        {
            // Group notifications use the sender-based title and the mention-formatted body
            // without the name prefix; 1:1 story replies use story-reply wording, and other 1:1
            // messages use the preview.
            await _state.EmitAsync(new SidecarEvent.DesktopNotification(
                ConversationUsername.ForSearchHitTitle(
                    isGroup ? senderName : title, contact?.Username, isGroup),
                isGroup
                    ? AttachmentPipeline.Preview(PreviewMentionBody(body, mentions, MentionWire.ParseStyles(data), contacts), attachments)
                    : storyContext is not null
                        ? StoryReplyWire.FormatNotificationBody(msg, storyFromSelf: true)
                        : preview,
                conversationId), ct);
        }

        // The delivery receipt echoes the chosen sent time. It is sent in the background, and any
        // failure is only logged.
        _ = SendReceiptSafeAsync(sender!, ReceiptMessage.Types.Type.Delivery,
            [(ulong)sentAtMs], ct);
    }

    /// <summary>
    /// Unlike envelope dispatch, sync sections are not exclusive: view-once, contacts, keys,
    /// fetch-latest, read and viewed lists, sticker operations, message requests and call events
    /// are each handled when present, in that order. The Sent transcript comes last. Contact and
    /// storage sync failures become events and sticker failures are swallowed; other failures
    /// propagate to ConsumeEnvelopesAsync.
    /// </summary>
    private async Task HandleSyncMessageAsync(SyncMessage sync, AccountCredentials account, CancellationToken ct)
    {
        // ViewOnceOpen fires when the primary marks a view-once as viewed. Wipe the local body.
        if (sync.ViewOnceOpen is not null)
        {
            await HandleViewOnceOpenAsync(sync.ViewOnceOpen, ct);
        }

        // A contacts blob is imported by the contacts sync handler. A failure surfaces as
        // SYNC_CONTACTS without stopping the other sections.
        if (sync.Contacts?.Blob is not null)
        {
            try
            {
                await _contactsSync.HandleContactsAsync(sync.Contacts, ct);
            }
            catch (Exception ex)
            {
                await _state.EmitAsync(new SidecarEvent.Error(
                    "SYNC_CONTACTS", "联系人同步失败：" + ex.Message), ct);
            }
        }

        // Key sync updates the account in place: a 32-byte master key, a non-blank entropy pool
        // and a non-empty media root backup key each mark it dirty.
        if (sync.Keys is not null)
        {
            var dirty = false;
            if (sync.Keys.HasMaster && sync.Keys.Master.Length == 32)
            {
                account.MasterKey = sync.Keys.Master.ToByteArray();
                dirty = true;
            }

            if (sync.Keys.HasAccountEntropyPool && !string.IsNullOrWhiteSpace(sync.Keys.AccountEntropyPool))
            {
                account.AccountEntropyPool = sync.Keys.AccountEntropyPool;
                dirty = true;
            }

            if (sync.Keys.HasMediaRootBackupKey && sync.Keys.MediaRootBackupKey.Length > 0)
            {
                account.MediaRootBackupKey = sync.Keys.MediaRootBackupKey.ToByteArray();
                dirty = true;
            }

            // Newer clients send AccountEntropyPool instead of plain Master.
            if (account.MasterKey is not { Length: 32 })
            {
                // When no valid master key is present, one is derived from the entropy pool if the
                // resolver returns exactly 32 bytes.
                var resolved = AccountEntropyPool.ResolveMasterKey(account.MasterKey, account.AccountEntropyPool);
                if (resolved is { Length: 32 })
                {
                    account.MasterKey = resolved;
                    dirty = true;
                }
            }

            // Dirty credentials are saved before the state is updated, and the current protocol
            // instance is kept if one exists. A storage sync then runs with the master key; if
            // only the entropy pool is known and no key could be resolved, a notice asks for
            // relinking instead.
            if (dirty)
            {
                await _credentials.SaveAsync(account, ct);
                var (_, proto) = _state.Snapshot();
                if (proto is not null)
                    _state.SetAccountAndProtocol(account, proto);
                else
                    _state.SetAccount(account);
                await _state.EmitAsync(new SidecarEvent.Error(
                    "NOTIFICATION", "已收到同步密钥，正在拉取通讯录…"), ct);
                if (account.MasterKey is { Length: 32 } mk)
                {
                    try
                    {
                        await SyncStorageThenRefreshGroupsAsync(mk, ct);
                    }
                    catch (Exception ex)
                    {
                        await _state.EmitAsync(new SidecarEvent.Error(
                            "STORAGE_SYNC", "通讯录同步失败：" + ex.Message), ct);
                    }
                }
                else
                {
                    await _state.EmitAsync(new SidecarEvent.Error(
                        "NOTIFICATION", "已收到 AccountEntropyPool，但仍缺 MasterKey。请取消链接后重新扫码。"), ct);
                }
            }
        }

        // An explicit storage-manifest fetch request reruns the storage sync, but only when a
        // 32-byte master key is already known.
        if (sync.FetchLatest?.Type == SyncMessage.Types.FetchLatest.Types.Type.StorageManifest
            && account.MasterKey is { Length: 32 } mk2)
        {
            try
            {
                await SyncStorageThenRefreshGroupsAsync(mk2, ct);
            }
            catch (Exception ex)
            {
                await _state.EmitAsync(new SidecarEvent.Error(
                    "STORAGE_SYNC", "通讯录同步失败：" + ex.Message), ct);
            }
        }

        // Read syncs mark received messages from that sender as Read, searching the 1:1
        // conversation first and then the groups; entries without a sender or timestamp are
        // skipped.
        foreach (var read in sync.Read)
        {
            var sender = ResolveServiceId(read.SenderAci, read.SenderAciBinary);
            if (!string.IsNullOrEmpty(sender) && read.Timestamp != 0)
                await UpgradeIncomingStatusAsync(sender, (long)read.Timestamp, MessageStatus.Read, ct);
        }

        // Viewed syncs mark that sender's story at that timestamp as viewed; entries without a
        // sender or timestamp are skipped.
        foreach (var viewed in sync.Viewed)
        {
            var sender = ResolveServiceId(viewed.SenderAci, viewed.SenderAciBinary);
            if (!string.IsNullOrEmpty(sender) && viewed.Timestamp != 0)
                await _messages.MarkStoryViewedAsync(sender, (long)viewed.Timestamp, ct);
        }

        foreach (var spo in sync.StickerPackOperation)
        {
            try
            {
                await _stickers.ApplySyncOperationAsync(spo, ct);
            }
            catch
            {
                // best-effort; do not fail the whole sync message
            }
        }

        if (sync.MessageRequestResponse is not null)
        {
            await HandleMessageRequestResponseAsync(sync.MessageRequestResponse, account, ct);
        }

        // Multi-device: another device of ours placed a 1:1 call.
        if (sync.CallEvent is not null && HandleSyncCallEvent is not null)
        {
            await HandleSyncCallEvent(sync.CallEvent, ct);
        }

        // Multi-device: CallLinks sync.
        if (sync.CallLinkUpdate is not null && HandleSyncCallLinkUpdate is not null)
        {
            await HandleSyncCallLinkUpdate(sync.CallLinkUpdate, ct);
        }

        // Multi-device: CallLogEvent sync.
        if (sync.CallLogEvent is not null && HandleSyncCallLogEvent is not null)
        {
            await HandleSyncCallLogEvent(sync.CallLogEvent, ct);
        }

        // Everything below handles a transcript of a message sent from another of this account's
        // devices.
        if (sync.Sent is null)  return;

        // The destination is a service ID when one is present, otherwise the E164 number, so a 1:1
        // conversation ID can be a phone number.
        var destination = ResolveServiceId(sync.Sent.DestinationServiceId, sync.Sent.DestinationServiceIdBinary);
        if (string.IsNullOrEmpty(destination) && !string.IsNullOrWhiteSpace(sync.Sent.DestinationE164))
            destination = sync.Sent.DestinationE164;

        // Sync Sent edit (from phone relayed via linked device 1).
        if (sync.Sent.EditMessage is not null)
        {
            // An edit with neither a group nor a destination falls back to this account's own ACI
            // conversation.
            var editConvId = TryConversationIdFromGroupV2(sync.Sent.EditMessage.DataMessage) ?? destination;
            if (string.IsNullOrEmpty(editConvId))
                editConvId = account.Aci;
            await HandleEditMessageAsync(editConvId, sync.Sent.EditMessage, isOutgoing: true, ct);
            return;
        }

        if (sync.Sent.StoryMessage is not null)
        {
            // Own stories are stored with this account's ACI as author, at the transcript
            // timestamp, or at the current time when that is zero.
            var ts = sync.Sent.Timestamp != 0
                ? sync.Sent.Timestamp
                : (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            await HandleStoryMessageAsync(account.Aci, (long)ts, sync.Sent.StoryMessage, isOutgoing: true, ct);
            return;
        }

        if (sync.Sent.Message is null)
        {
            // A recipient update without a DataMessage counts as deleting this account's story at
            // that timestamp when both StoryDeleteWire checks pass; any other such transcript is
            // only logged.
            if (sync.Sent.IsRecipientUpdate
                && StoryDeleteWire.ShouldApply(account.Aci, (long)sync.Sent.Timestamp)
                && StoryDeleteWire.ShouldApplyRecipientUpdate(sync.Sent.StoryMessageRecipients))
            {
                await HandleStoryDeleteAsync(account.Aci, (long)sync.Sent.Timestamp, ct);
                return;
            }

            LogReceive($"sync.Sent without DataMessage (story/edit/update) " +
                       $"ts={sync.Sent.Timestamp} dest={sync.Sent.DestinationServiceId}");
            return;
        }
        var data = sync.Sent.Message;
        var isGroup = TryResolveGroupV2(data, out var groupConvId, out var groupMasterKeyId);
        // A 1:1 transcript without any destination cannot be placed in a conversation and is
        // reported as SYNC_SENT.
        if (string.IsNullOrEmpty(destination) && !isGroup)
        {
            LogReceive("sync.Sent dropped: missing destinationServiceId/binary/e164");
            await _state.EmitAsync(new SidecarEvent.Error("SYNC_SENT", "收到手机已发送同步，但缺少会话目标 ID"), ct);
            return;
        }

        // The conversation is the derived group ID for groups and the destination otherwise; for
        // 1:1 chats a contact match may still replace the destination further down.
        var syncConvId = isGroup ? groupConvId : destination!;
        // 自己的其它设备改了群：一样先拉群的新状态
        if (isGroup)
            await RefreshChangedGroupAsync(syncConvId, groupMasterKeyId, data, ct);
        if (data.HasExpireTimer)
        {
            await ApplyExpireTimerAsync(syncConvId, (int)data.ExpireTimer, isGroup, groupMasterKeyId, ct);
        }

        // Own deletes and admin deletes use this account's ACI as the author.
        if (data.Delete is not null)
        {
            await HandleDeleteAsync(syncConvId, (long)data.Delete.TargetSentTimestamp, account.Aci, ct);
            return;
        }

        if (data.AdminDelete is not null)
        {
            await HandleAdminDeleteAsync(syncConvId, account.Aci, data.AdminDelete, ct);
            return;
        }

        // Same empty-payload rules as the inbound path, except that group call updates only end
        // processing and are not forwarded to a handler.
        if ((data.Flags & (uint)DataMessage.Types.Flags.ExpirationTimerUpdate) != 0 && IsEmptyChatPayload(data))
            return;

        if (data.Reaction is not null)
        {
            await HandleReactionAsync(account.Aci, data.Reaction, isOutgoing: true, conversationHint: syncConvId,
                sentAtMs: data.Timestamp is 0 ? 0 : (long)data.Timestamp, ct);
            if (IsEmptyChatPayload(data))
                return;
        }

        if (data.PollVote is not null)
        {
            await HandlePollVoteAsync(account.Aci, data.PollVote, syncConvId, ct);
            if (IsEmptyChatPayload(data))
                return;
        }

        if (data.PollTerminate is not null)
        {
            await HandlePollTerminateAsync(syncConvId, data.PollTerminate, ct);
            if (IsEmptyChatPayload(data))
                return;
        }

        if (data.GroupCallUpdate is not null && IsEmptyChatPayload(data))
            return;

        if (isGroup && IsEmptyChatPayload(data))
            return;

        var body = data.Body ?? string.Empty;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var title = isGroup ? "群组" : syncConvId;

        var contacts = await _messages.ListContactsAsync(ct);
        // The contact is matched by service ID or by phone number, because the destination can be
        // either.
        var contact = contacts.FirstOrDefault(c =>
            string.Equals(c.ServiceId, destination, StringComparison.OrdinalIgnoreCase)
            || string.Equals(c.Number, destination, StringComparison.OrdinalIgnoreCase));
        // The title is a display name that does not parse as a GUID, then the contact's number,
        // then the raw conversation ID.
        if (!isGroup && contact?.DisplayName is { } phoneName && !string.IsNullOrWhiteSpace(phoneName) && !Guid.TryParse(phoneName, out _))
            title = phoneName;
        else if (!isGroup && contact?.Number is { } num && !string.IsNullOrWhiteSpace(num))
            title = num;

        // A contact match replaces a phone-number destination with the contact's service ID, so
        // transcripts and inbound messages from the same person land in one conversation.
        var conversationId = isGroup ? groupConvId : (contact?.ServiceId ?? syncConvId);
        var msgId = Guid.NewGuid().ToString("N");

        var attachments = await PersistDataAttachmentsAsync(data, msgId, ct);
        var quote = await QuoteWire.PersistThumbnailAsync(
            data.Quote, QuoteWire.FromProto(data.Quote), msgId, _rest, _options.DataDirectory, ct);
        var mentions = MentionWire.Parse(data);
        FormatMentionBody(body, mentions, contacts);
        var poll = TryParsePoll(data);
        var shared = ContactShareWire.FromMessage(data);
        var preview = poll is not null ? PollMath.FormatPreview(poll.Question)
            : data.Sticker is not null ? "[贴纸]"
            : shared is not null ? ContactShare.FormatPreview(shared)
            : AttachmentPipeline.Preview(PreviewMentionBody(body, mentions, MentionWire.ParseStyles(data), contacts), attachments);
        if (data.IsViewOnce)
        {
            preview = attachments.Any(a => a.IsVideo) ? "阅后即焚视频" : "阅后即焚照片";
        }

        var storyContext = StoryReplyWire.FromProto(data.StoryContext);
        if (storyContext is not null)
            preview = StoryReplyWire.FormatPreview(preview);

        var expireSeconds = data.HasExpireTimer ? (int)data.ExpireTimer : 0;
        // Transcripts are stored as outgoing with status Sent. Sent time is the transcript
        // timestamp, or the current time when that is zero, and the expiry clock starts now.
        var msg = new ChatMessage(
            msgId, conversationId, account.Aci, body,
            sync.Sent.Timestamp is 0 ? now : (long)sync.Sent.Timestamp, now,
            IsOutgoing: true, MessageStatus.Sent, attachments.Count == 0 ? null : attachments, quote,
            ExpireTimerSeconds: expireSeconds,
            ExpireAtMs: ExpireAt(now, expireSeconds),
            Mentions: mentions,
            LinkPreview: await LinkPreviewFetcher.PersistPreviewImageAsync(
                data, msgId, LinkPreviewFetcher.FromProto(data), _rest, _options.DataDirectory, ct),
            IsViewOnce: data.IsViewOnce,
            Poll: poll,
            SharedContact: shared,
            TextStyles: MentionWire.ParseStyles(data),
            StoryContext: storyContext);
        await _messages.AddMessageAsync(msg, ct);
        if (data.Sticker is not null)
            _ = _stickers.RememberFromInboundAsync(data.Sticker, attachments, ct);

        if (StoryReplyWire.ShouldHideFromConversation(msg, isGroup))
        {
            await _state.EmitAsync(new SidecarEvent.MessageReceived(msg), ct);
            return;
        }

        // A message sent from another device leaves the conversation read and visible: unread 0,
        // not hidden and not a message request. A phone-number ID without a matching contact
        // stores no service ID.
        var conv = new Conversation(
            conversationId,
            isGroup ? groupMasterKeyId : contact?.ServiceId ?? (syncConvId.StartsWith('+') ? null : syncConvId),
            title,
            preview,
            msg.SentAtMs,
            UnreadCount: 0,
            IsGroup: isGroup,
            IsArchived: false,
            AvatarPath: isGroup ? null : contact?.AvatarPath,
            IsMessageRequest: false,
            IsHidden: false);
        await _messages.UpsertConversationAsync(conv, ct);
        // Sending from another device also accepts any pending message request for the
        // conversation.
        await _messages.SetConversationMessageRequestAsync(conversationId, false, ct);
        LogReceive($"stored sync.Sent dest={conversationId} group={isGroup} " +
                   $"bodyLen={body.Length} atts={attachments.Count}");
        await _state.EmitAsync(new SidecarEvent.MessageReceived(msg), ct);
        await _state.EmitAsync(new SidecarEvent.ConversationUpdated(conv), ct);
        if (isGroup)
            ScheduleGroupRefresh(conversationId, ct);
    }

    /// <summary>
    /// Story receipts update story send state and, for Viewed, the viewer list; they never touch
    /// chat messages. Chat receipts map Read and Viewed to Read and every other type to Delivered,
    /// then upgrade the outgoing message for each timestamp.
    /// </summary>
    private async Task HandleReceiptMessageAsync(string sender, ReceiptMessage receipt, bool isStory, CancellationToken ct)
    {
        if (isStory)
        {
            await RecordStorySendStatesAsync(sender, receipt, ct);
            if (receipt.Type == ReceiptMessage.Types.Type.Viewed)
                await RecordStoryViewersAsync(sender, receipt, ct);
            return;
        }

        var status = receipt.Type switch
        {
            ReceiptMessage.Types.Type.Read or ReceiptMessage.Types.Type.Viewed => MessageStatus.Read,
            _ => MessageStatus.Delivered
        };

        foreach (var ts in receipt.Timestamp)
            await UpgradeOutgoingStatusAsync(sender, (long)ts, status, ct);

        // Receiver opened a view-once: wipe our sent copy too.
        if (receipt.Type == ReceiptMessage.Types.Type.Viewed)
        {
            // A Viewed receipt also consumes this account's sent copies of view-once messages at
            // those timestamps, matched across all conversations.
            foreach (var ts in receipt.Timestamp)
            {
                var matches = await _messages.FindOutgoingMessagesByTimestampAsync((long)ts, ct);
                foreach (var match in matches.Where(m => m.IsViewOnce && !m.IsViewOnceOpened))
                    await ConsumeViewOnceLocalAsync(match, ct);
            }
        }
    }

    /// <summary>
    /// Records only receipt types that the wire mapping recognises, and only against this account's
    /// outgoing stories found at each non-zero timestamp. One StoriesChanged event covers the whole
    /// receipt when at least one row was written.
    /// </summary>
    private async Task RecordStorySendStatesAsync(string sender, ReceiptMessage receipt, CancellationToken ct)
    {
        if (!StorySendStateWire.TryFromReceipt(receipt.Type, out var status))
            return;

        var (account, _) = _state.Snapshot();
        var recipient = StorySend.TryParseServiceId(sender, default);
        if (account is null || recipient is null)
            return;

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var changed = false;
        foreach (var ts in receipt.Timestamp)
        {
            if (ts == 0)
                continue;

            var story = await _messages.GetStoryAsync(account.Aci, (long)ts, ct);
            if (story is null || !story.IsOutgoing)
                continue;

            await _messages.UpsertStorySendStateAsync(
                story.AuthorServiceId,
                story.TimestampMs,
                recipient,
                status,
                now,
                ct);
            changed = true;
        }

        if (changed)
            await _state.EmitAsync(new SidecarEvent.StoriesChanged(), ct);
    }

    /// <summary>
    /// Records a viewer only when a viewer ID can be derived from the sender and ShouldRecordViewer
    /// accepts the story found at each non-zero timestamp. As with send states, one StoriesChanged
    /// event follows the whole receipt.
    /// </summary>
    private async Task RecordStoryViewersAsync(string sender, ReceiptMessage receipt, CancellationToken ct)
    {
        var (account, _) = _state.Snapshot();
        var viewer = StoryViewedWire.TryViewerId(sender, account?.Aci);
        if (viewer is null || account is null)
            return;

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var recorded = false;
        foreach (var ts in receipt.Timestamp)
        {
            if (ts == 0)
                continue;

            var story = await _messages.GetStoryAsync(account.Aci, (long)ts, ct);
            if (!StoryViewedWire.ShouldRecordViewer(story, viewer, account.Aci))
                continue;

            await _messages.UpsertStoryViewerAsync(
                story!.AuthorServiceId,
                story.TimestampMs,
                viewer,
                now,
                ct);
            recorded = true;
        }

        if (recorded)
            await _state.EmitAsync(new SidecarEvent.StoriesChanged(), ct);
    }

    /// <summary>
    /// The author comes from the text ACI, or else from a 16-byte binary ACI turned into lowercase
    /// UUID text; without an author or a timestamp nothing happens.
    /// </summary>
    private async Task HandleViewOnceOpenAsync(SyncMessage.Types.ViewOnceOpen opened, CancellationToken ct)
    {
        var author = opened.SenderAci;
        if (string.IsNullOrWhiteSpace(author) && opened.SenderAciBinary.Length == 16)
            author = GuidCompat.FromBytes(opened.SenderAciBinary.ToByteArray(), true).ToString().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(author) || opened.Timestamp == 0)
            return;

        var match = await _messages.FindViewOnceAsync(author, (long)opened.Timestamp, ct);
        if (match is not null)
            await ConsumeViewOnceLocalAsync(match, ct);
    }

    /// <summary>
    /// Applies a message-request decision made on another device to a local 1:1 thread, then emits
    /// the resulting conversation state.
    /// </summary>
    private async Task HandleMessageRequestResponseAsync(
        SyncMessage.Types.MessageRequestResponse response,
        AccountCredentials account,
        CancellationToken ct)
    {
        // Group responses are ignored, as are threads that are this account's own ACI or
        // PNI-prefixed IDs.
        if (response.GroupId.Length > 0)
            return;

        var thread = ResolveServiceId(response.ThreadAci, response.ThreadAciBinary);
        if (string.IsNullOrWhiteSpace(thread) || string.Equals(thread, account.Aci, StringComparison.OrdinalIgnoreCase)
            || thread.StartsWith("PNI:", StringComparison.OrdinalIgnoreCase))
            return;
        // Normalize UUID key to lowercase to match the sender envelope key. The thread ACI may
        // arrive as an uppercase UUID; without this the local delete/block/accept lookup misses
        // the conversation row that was created with the lowercase sender ServiceId.
        if (Guid.TryParse(thread, out var threadGuid))
            thread = threadGuid.ToString("D").ToLowerInvariant();

        // Delete and BlockAndDelete remove the conversation; Block, BlockAndDelete and
        // BlockAndSpam block; Accept accepts. Block and BlockAndSpam without a delete take the
        // second path below and act only when a conversation already exists.
        var deleteOnly = response.Type is SyncMessage.Types.MessageRequestResponse.Types.Type.Delete
            or SyncMessage.Types.MessageRequestResponse.Types.Type.BlockAndDelete;
        var block = response.Type is SyncMessage.Types.MessageRequestResponse.Types.Type.Block
            or SyncMessage.Types.MessageRequestResponse.Types.Type.BlockAndDelete
            or SyncMessage.Types.MessageRequestResponse.Types.Type.BlockAndSpam;
        var accept = response.Type is SyncMessage.Types.MessageRequestResponse.Types.Type.Accept;

        if (deleteOnly)
        {
            await _messages.DeleteConversationAsync(thread, ct);
            // After the delete, blocking needs a row to hold the flag, so a hidden placeholder is
            // created and marked blocked.
            if (block)
            {
                await _messages.UpsertConversationAsync(new Conversation(
                    thread,
                    thread,
                    thread,
                    null,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    0,
                    false,
                    IsHidden: true), ct);
                await _messages.SetConversationBlockedAsync(thread, true, ct);
            }
            // Emit placeholder so the conversation list removes the row even when GUID casing
            // differed between sync payload and stored conversation row.
            await _state.EmitAsync(new SidecarEvent.ConversationUpdated(new Conversation(
                thread,
                null,
                "",
                null,
                0,
                0,
                false)), ct);
            return;
        }

        var conv = await _messages.GetConversationAsync(thread, ct);
        // Accept for an unknown thread creates the conversation so the acceptance has a row to
        // apply to.
        if (conv is null && accept)
        {
            conv = new Conversation(
                thread,
                thread,
                thread,
                null,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                0,
                false);
            await _messages.UpsertConversationAsync(conv, ct);
        }

        if (conv is null)
            return;

        if (block)
            await _messages.SetConversationBlockedAsync(thread, true, ct);

        if (accept)
            await _messages.SetConversationMessageRequestAsync(thread, false, ct);

        // Accepting also makes sure a bare contact record exists for the thread.
        if (accept && await _messages.GetContactAsync(thread, ct) is null)
            await _messages.UpsertContactAsync(new ContactRecord { ServiceId = thread }, ct);

        // The row is read again so the emitted event reflects the block and message-request
        // changes.
        conv = await _messages.GetConversationAsync(thread, ct);
        if (conv is not null)
            await _state.EmitAsync(new SidecarEvent.ConversationUpdated(conv), ct);
    }

    /// <summary>
    /// Messages that are not view-once, or are already opened, are left alone. When the store
    /// returns nothing, the event carries a local copy marked opened with its attachments dropped.
    /// </summary>
    private async Task ConsumeViewOnceLocalAsync(ChatMessage message, CancellationToken ct)
    {
        if (!message.IsViewOnce || message.IsViewOnceOpened)
            return;

        var updated = await _messages.MarkViewOnceOpenedAsync(message.Id, ct)
            ?? (message with { IsViewOnceOpened = true, Attachments = null });
        await _state.EmitAsync(new SidecarEvent.MessageUpdated(updated), ct);
    }

    /// <summary>
    /// Looks in the given conversation first and, only when nothing matches there, across all
    /// outgoing messages with that timestamp; incoming matches are skipped. An event is emitted
    /// only for messages the store hands back from the upgrade.
    /// </summary>
    private async Task UpgradeOutgoingStatusAsync(string conversationId, long sentAtMs, MessageStatus status, CancellationToken ct)
    {
        var matches = await _messages.FindMessagesByTimestampAsync(conversationId, sentAtMs, ct);
        if (matches.Count == 0)
            matches = await _messages.FindOutgoingMessagesByTimestampAsync(sentAtMs, ct);

        foreach (var m in matches.Where(x => x.IsOutgoing))
        {
            var updated = await _messages.TryUpgradeMessageStatusAsync(m.Id, status, ct);
            if (updated is not null)
                await _state.EmitAsync(new SidecarEvent.MessageStatusChanged(updated.ConversationId, updated.Id, updated.Status), ct);
        }
    }

    /// <summary>
    /// Looks in the author's 1:1 conversation first. When that finds nothing, every group
    /// conversation is scanned for messages at that timestamp whose sender is the author, and only
    /// incoming matches are upgraded.
    /// </summary>
    private async Task UpgradeIncomingStatusAsync(string conversationId, long sentAtMs, MessageStatus status, CancellationToken ct)
    {
        var matches = await _messages.FindMessagesByTimestampAsync(conversationId, sentAtMs, ct);
        // 群消息存在群会话下：按作者在各个群里找
        if (matches.Count == 0)
            foreach (var group in (await _messages.ListConversationsAsync(int.MaxValue, ct)).Where(c => c.IsGroup))
                matches = [.. matches, .. (await _messages.FindMessagesByTimestampAsync(group.Id, sentAtMs, ct))
                    .Where(m => string.Equals(m.SenderServiceId, conversationId, StringComparison.OrdinalIgnoreCase))];
        foreach (var m in matches.Where(x => !x.IsOutgoing))
        {
            var updated = await _messages.TryUpgradeMessageStatusAsync(m.Id, status, ct);
            if (updated is not null)
                await _state.EmitAsync(new SidecarEvent.MessageStatusChanged(updated.ConversationId, updated.Id, updated.Status), ct);
        }
    }

    /// <summary>
    /// Builds a ReceiptMessage for the given timestamps and sends it through SendEncryptedContent.
    /// Does nothing without a sender or without timestamps; errors are logged and never thrown, so
    /// callers can fire and forget.
    /// </summary>
    internal async Task SendReceiptSafeAsync(
        string destinationServiceId,
        ReceiptMessage.Types.Type type,
        IReadOnlyList<ulong> timestamps,
        CancellationToken ct)
    {
        if (SendEncryptedContent is null || timestamps.Count == 0) return;
        try
        {
            var receipt = new ReceiptMessage { Type = type };
            receipt.Timestamp.AddRange(timestamps);
            var content = new Content { ReceiptMessage = receipt };
            var plain = content.ToByteArray();
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            await SendEncryptedContent(destinationServiceId, plain, type != ReceiptMessage.Types.Type.Delivery, false, ct);
            LogReceive($"sent {type} receipt to={destinationServiceId} n={timestamps.Count} ts={now}");
        }
        catch (Exception ex)
        {
            LogReceive($"receipt-send-fail to={destinationServiceId}: {ex.Message}");
        }
    }

    /// <summary>
    /// Typing messages carry the current time, and a group identifier is attached only when it is
    /// exactly 32 bytes. As with receipts, failures are logged and swallowed.
    /// </summary>
    internal async Task SendTypingSafeAsync(
        string destinationServiceId,
        bool started,
        CancellationToken ct,
        byte[]? groupId = null)
    {
        if (SendEncryptedContent is null) return;
        try
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var typing = new TypingMessage
            {
                Timestamp = (ulong)now,
                Action = started ? TypingMessage.Types.Action.Started : TypingMessage.Types.Action.Stopped
            };
            if (groupId is { Length: 32 })
                typing.GroupId = ByteString.CopyFrom(groupId);
            var content = new Content { TypingMessage = typing };
            await SendEncryptedContent(
                destinationServiceId, content.ToByteArray(),
                false, true, ct);
        }
        catch (Exception ex)
        {
            LogReceive($"typing-send-fail to={destinationServiceId}: {ex.Message}");
        }
    }

    /// <summary>
    /// Stores an incoming or own story unless stories are disabled on the account, the incoming
    /// author is blocked, the story's expiry time has passed, or the wire conversion yields
    /// nothing. A missing account counts as stories enabled.
    /// </summary>
    private async Task HandleStoryMessageAsync(
        string authorServiceId,
        long timestampMs,
        Belvevio.StoryMessage story,
        bool isOutgoing,
        CancellationToken ct)
    {
        var (account, _) = _state.Snapshot();
        if (!StorySend.AreStoriesEnabled(account?.StoriesDisabled ?? false))
            return;

        if (!isOutgoing)
        {
            var conv = await _messages.GetConversationAsync(authorServiceId, ct);
            if (conv?.IsBlocked == true)
                return;
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (StoryExpire.IsExpired(StoryExpire.ExpiresAt(timestampMs), now))
            return;

        var item = StoryMessageWire.TryCreate(story, authorServiceId, timestampMs, isOutgoing, account?.Aci);
        if (item is null)
            return;

        await _messages.UpsertStoryAsync(item, ct);
        LogReceive($"stored story author={item.AuthorServiceId} ts={item.TimestampMs} " +
                   $"group={item.IsGroup} out={item.IsOutgoing}");
        await _state.EmitAsync(new SidecarEvent.StoriesChanged(), ct);
    }

    /// <summary>
    /// Applies an edit to the first message at the target timestamp in the conversation. Body (kept
    /// when the edit has none), edit time, mentions, styles and link preview are replaced, while
    /// attachments and quote stay. The conversation preview is recomputed from the stored row, and
    /// its last-activity time only moves forward.
    /// </summary>
    private async Task HandleEditMessageAsync(
        string conversationId,
        EditMessage edit,
        bool isOutgoing,
        CancellationToken ct)
    {
        var targetTs = (long)edit.TargetSentTimestamp;
        if (targetTs == 0 || edit.DataMessage is null)
            return;

        var matches = await _messages.FindMessagesByTimestampAsync(conversationId, targetTs, ct);
        var target = matches.FirstOrDefault();
        if (target is null)
        {
            LogReceive($"edit missed ts={targetTs} conv={conversationId} outgoing={isOutgoing}");
            return;
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var mentions = MentionWire.Parse(edit.DataMessage);
        var updated = target with
        {
            Body = edit.DataMessage.Body ?? target.Body,
            EditedAtMs = now,
            Mentions = mentions,
            TextStyles = MentionWire.ParseStyles(edit.DataMessage),
            LinkPreview = await LinkPreviewFetcher.PersistPreviewImageAsync(
                edit.DataMessage, target.Id, LinkPreviewFetcher.FromProto(edit.DataMessage),
                _rest, _options.DataDirectory, ct)
        };

        await _messages.UpdateMessageAsync(updated, ct);
        var stored = await _messages.GetMessageAsync(target.Id, ct) ?? updated;
        await _state.EmitAsync(new SidecarEvent.MessageUpdated(stored), ct);

        var conv = await _messages.GetConversationAsync(conversationId, ct);
        if (conv is not null)
        {
            var editContacts = await _messages.ListContactsAsync(ct);
            var preview = AttachmentPipeline.Preview(
                PreviewMentionBody(stored.Body ?? "", stored.Mentions, stored.TextStyles, editContacts),
                stored.Attachments ?? []);
            var bumped = conv with
            {
                LastMessagePreview = preview,
                LastMessageAtMs = Math.Max(conv.LastMessageAtMs, now)
            };
            await _messages.UpsertConversationAsync(bumped, ct);
            await _state.EmitAsync(new SidecarEvent.ConversationUpdated(bumped), ct);
        }
    }

    /// <summary>
    /// Returns true only when both checks pass and the store actually deleted a story, so
    /// HandleDeleteAsync can tell whether the timestamp referred to a story.
    /// </summary>
    private async Task<bool> HandleStoryDeleteAsync(
        string authorServiceId,
        long targetSentTimestamp,
        CancellationToken ct)
    {
        if (!StoryDeleteWire.ShouldApply(authorServiceId, targetSentTimestamp))
            return false;

        if (!await _messages.DeleteStoryAsync(authorServiceId, targetSentTimestamp, ct))
            return false;

        LogReceive($"deleted story author={authorServiceId} ts={targetSentTimestamp}");
        await _state.EmitAsync(new SidecarEvent.StoriesChanged(), ct);
        return true;
    }

    /// <summary>
    /// A delete is tried against stories first, then against chat messages at that timestamp. A
    /// message matches when no author is given, when its sender is the author, or when it is
    /// outgoing and the author is this account. The match becomes a tombstone with body,
    /// attachments, quote and link preview cleared. A miss is logged only when no story was deleted
    /// either.
    /// </summary>
    private async Task HandleDeleteAsync(
        string conversationId,
        long targetSentTimestamp,
        string? authorServiceId,
        CancellationToken ct)
    {
        if (targetSentTimestamp == 0)
            return;

        var storyDeleted = false;
        if (!string.IsNullOrWhiteSpace(authorServiceId))
            storyDeleted = await HandleStoryDeleteAsync(authorServiceId, targetSentTimestamp, ct);

        var matches = await _messages.FindMessagesByTimestampAsync(conversationId, targetSentTimestamp, ct);
        var (account, _) = _state.Snapshot();
        var target = matches.FirstOrDefault(m =>
            string.IsNullOrWhiteSpace(authorServiceId)
            || string.Equals(m.SenderServiceId, authorServiceId, StringComparison.OrdinalIgnoreCase)
            || (m.IsOutgoing && string.Equals(account?.Aci, authorServiceId, StringComparison.OrdinalIgnoreCase)));

        if (target is null)
        {
            if (!storyDeleted)
                LogReceive($"delete missed ts={targetSentTimestamp} conv={conversationId}");
            return;
        }

        var updated = target with
        {
            Body = "",
            IsDeleted = true,
            Attachments = null,
            Quote = null,
            LinkPreview = null
        };
        await _messages.UpdateMessageAsync(updated, ct);
        var stored = await _messages.GetMessageAsync(target.Id, ct) ?? updated;
        await _state.EmitAsync(new SidecarEvent.MessageUpdated(stored), ct);
    }

    /// <summary>
    /// An admin delete applies only if the sender is an administrator in the locally stored group
    /// member list; otherwise nothing happens. The target author comes from the binary ACI only,
    /// and matching follows the same rules as a normal delete.
    /// </summary>
    private async Task HandleAdminDeleteAsync(
        string conversationId,
        string adminAci,
        DataMessage.Types.AdminDelete adminDelete,
        CancellationToken ct)
    {
        if (adminDelete.TargetSentTimestamp == 0)
            return;
        if (!(await _messages.ListGroupMembersDetailedAsync(conversationId, ct))
                .Any(m => m.IsAdministrator && string.Equals(m.ServiceId, adminAci, StringComparison.OrdinalIgnoreCase)))
            return;

        var author = ResolveServiceId(null, adminDelete.TargetAuthorAciBinary);
        var matches = await _messages.FindMessagesByTimestampAsync(conversationId, (long)adminDelete.TargetSentTimestamp, ct);
        var (account, _) = _state.Snapshot();
        var target = matches.FirstOrDefault(m =>
            string.IsNullOrWhiteSpace(author) || string.Equals(m.SenderServiceId, author, StringComparison.OrdinalIgnoreCase)
            || (m.IsOutgoing && string.Equals(account?.Aci, author, StringComparison.OrdinalIgnoreCase)));
        if (target is null)
        {
            LogReceive($"admin-delete missed ts={adminDelete.TargetSentTimestamp} conv={conversationId}");
            return;
        }

        // The admin name on the tombstone falls back from display name to number to the first 8
        // characters of the ACI, so an ACI starting 1a2b3c4d shows as 1a2b3c4d; a blank ACI gets a
        // fixed label.
        var contacts = await _messages.ListContactsAsync(ct);
        var admin = contacts.FirstOrDefault(c => string.Equals(c.ServiceId, adminAci, StringComparison.OrdinalIgnoreCase));
        var name = admin?.DisplayName;
        if (string.IsNullOrWhiteSpace(name))
            name = admin?.Number;
        if (string.IsNullOrWhiteSpace(name))
            name = string.IsNullOrWhiteSpace(adminAci) ? "管理员" : adminAci[..Math.Min(8, adminAci.Length)];
        var updated = target with
        {
            Body = "",
            IsDeleted = true,
            Attachments = null,
            Quote = null,
            DeletedByAdminName = name,
            LinkPreview = null
        };
        await _messages.UpdateMessageAsync(updated, ct);
        var stored = await _messages.GetMessageAsync(target.Id, ct) ?? updated;
        await _state.EmitAsync(new SidecarEvent.MessageUpdated(stored), ct);
    }

    /// <summary>
    /// The timer is written only when the conversation already exists locally. The updated row is
    /// then emitted, and groups also get a background refresh.
    /// </summary>
    private async Task ApplyExpireTimerAsync(
        string conversationId,
        int seconds,
        bool isGroup,
        string? groupMasterKeyId,
        CancellationToken ct)
    {
        var conv = await _messages.GetConversationAsync(conversationId, ct);
        if (conv is null)
            return;

        await _messages.SetConversationExpireTimerAsync(conversationId, seconds, ct);
        var updated = await _messages.GetConversationAsync(conversationId, ct);
        if (updated is not null)
            await _state.EmitAsync(new SidecarEvent.ConversationUpdated(updated), ct);

        if (isGroup)
            ScheduleGroupRefresh(conversationId, ct);
    }

    /// <summary>
    /// Zero or negative means no expiry. Example: 3600 s from 1 000 000 ms gives 1 000 000 + 3 600
    /// 000 = 4 600 000 ms; multiplying by 1000L keeps large timers from overflowing int.
    /// </summary>
    private static long? ExpireAt(long fromMs, int seconds)
        => seconds <= 0 ? null : fromMs + seconds * 1000L;

    /// <summary>
    /// Timer-change preview: a turned-off label for zero or less, otherwise a prefix followed by
    /// FormatExpireTimer.
    /// </summary>
    internal static string ExpirePreview(int seconds)
        => seconds <= 0
            ? "已关闭限时消息"
            : "限时消息：" + FormatExpireTimer(seconds);

    /// <summary>
    /// Uses the unit whose range the value falls into and truncates: 90 s shows 1 minute, 7 200 s
    /// shows 2 hours, 604 800 s shows 1 week.
    /// </summary>
    internal static string FormatExpireTimer(int seconds) => seconds switch
    {
        <= 0 => "关闭",
        < 60 => $"{seconds} 秒",
        < 3600 => $"{seconds / 60} 分钟",
        < 86400 => $"{seconds / 3600} 小时",
        < 604800 => $"{seconds / 86400} 天",
        _ => $"{seconds / 604800} 周"
    };

    /// <summary>
    /// Chat content means a body, attachments, a sticker, a poll creation or shared contacts.
    /// Reactions, votes, call updates, quotes or timer flags on their own do not count.
    /// </summary>
    private static bool IsEmptyChatPayload(DataMessage data)
        => string.IsNullOrEmpty(data.Body) && data.Attachments.Count == 0
           && data.Sticker is null && data.PollCreate is null && data.Contact.Count == 0;

    /// <summary>
    /// Returns an empty list when there is nothing to persist. A 16-byte sticker pack ID is
    /// converted to hex and passed along with the sticker ID, so the sticker's attachment is
    /// recorded with its pack.
    /// </summary>
    private async Task<IReadOnlyList<AttachmentInfo>> PersistDataAttachmentsAsync(
        DataMessage data, string messageId, CancellationToken ct)
    {
        var pointers = AttachmentPipeline.PointersForPersist(data);
        if (pointers.Count == 0)
            return [];

        string? stickerPackIdHex = null;
        int? stickerId = null;
        if (data.Sticker?.PackId is { Length: 16 })
        {
            stickerPackIdHex = StickerPackHandler.PackIdHex(data.Sticker.PackId.Span);
            stickerId = (int)data.Sticker.StickerId;
        }

        return await AttachmentPipeline.PersistInboundAsync(
            pointers, messageId, _rest, _messages, _options.DataDirectory, ct,
            stickerPointer: data.Sticker?.Data,
            stickerPackId: stickerPackIdHex,
            stickerId: stickerId);
    }

    /// <summary>
    /// Finds the reacted-to message. The conversation hint wins; without one, outgoing reactions go
    /// to the target author's conversation and incoming ones to the reactor's. An incoming miss
    /// retries in the target author's conversation, and a final miss is handled as a story
    /// reaction. A removal deletes this author's reaction and a non-blank emoji replaces it; the
    /// message is then re-read and emitted.
    /// </summary>
    private async Task HandleReactionAsync(
        string authorServiceId,
        DataMessage.Types.Reaction reaction,
        bool isOutgoing,
        string? conversationHint,
        long sentAtMs,
        CancellationToken ct)
    {
        var targetTs = (long)reaction.TargetSentTimestamp;
        if (targetTs == 0)
            return;

        var conversationId = string.IsNullOrWhiteSpace(conversationHint)
            ? isOutgoing
                ? ResolveServiceId(reaction.TargetAuthorAci, reaction.TargetAuthorAciBinary) ?? authorServiceId
                : authorServiceId
            : conversationHint;

        var matches = await _messages.FindMessagesByTimestampAsync(conversationId, targetTs, ct);
        if (matches.Count == 0 && !isOutgoing)
        {
            var fallback = ResolveServiceId(reaction.TargetAuthorAci, reaction.TargetAuthorAciBinary);
            if (!string.IsNullOrEmpty(fallback))
                matches = await _messages.FindMessagesByTimestampAsync(fallback, targetTs, ct);
        }

        var target = matches.FirstOrDefault();
        if (target is null)
        {
            await HandleStoryReactionAsync(
                authorServiceId,
                reaction,
                isOutgoing,
                conversationId,
                sentAtMs,
                ct);
            return;
        }

        if (reaction.Remove)
            await _messages.RemoveReactionAsync(target.Id, authorServiceId, ct);
        else if (!string.IsNullOrWhiteSpace(reaction.Emoji))
            await _messages.UpsertReactionAsync(target.Id, authorServiceId, reaction.Emoji, ct);

        var updated = await _messages.GetMessageAsync(target.Id, ct);
        if (updated is not null)
            await _state.EmitAsync(new SidecarEvent.MessageUpdated(updated), ct);
    }

    /// <summary>
    /// Story reactions are stored as chat messages carrying a story context, not as message
    /// reactions. The reactor's existing reaction among the first 50 replies is replaced or
    /// tombstoned, and only an emoji that normalises is stored. The conversation is the hint or the
    /// one derived from the story.
    /// </summary>
    private async Task HandleStoryReactionAsync(
        string reactorServiceId,
        DataMessage.Types.Reaction reaction,
        bool isOutgoing,
        string? conversationHint,
        long sentAtMs,
        CancellationToken ct)
    {
        var targetTs = (long)reaction.TargetSentTimestamp;
        var storyAuthor = ResolveServiceId(reaction.TargetAuthorAci, reaction.TargetAuthorAciBinary);
        if (string.IsNullOrWhiteSpace(storyAuthor) || targetTs <= 0)
        {
            LogReceive($"reaction missed ts={targetTs} from={reactorServiceId}");
            return;
        }

        var story = await _messages.GetStoryAsync(storyAuthor, targetTs, ct);
        if (story is null)
        {
            LogReceive($"reaction missed ts={targetTs} from={reactorServiceId}");
            return;
        }

        var convId = !string.IsNullOrWhiteSpace(conversationHint)
            ? conversationHint
            : StoryReplyWire.ConversationId(story);

        var replies = await _messages.ListStoryRepliesAsync(storyAuthor, targetTs, 50, ct);
        var existing = replies.FirstOrDefault(m =>
            StoryReactionWire.IsReaction(m)
            && string.Equals(m.SenderServiceId, reactorServiceId, StringComparison.OrdinalIgnoreCase));

        if (reaction.Remove)
        {
            if (existing is null)
                return;

            await _messages.UpdateMessageAsync(existing with
            {
                Body = "",
                IsDeleted = true
            }, ct);
            var updated = await _messages.GetMessageAsync(existing.Id, ct) ?? existing;
            await _state.EmitAsync(new SidecarEvent.MessageUpdated(updated), ct);
            return;
        }

        var emoji = StoryReactionWire.TryNormalizeEmoji(reaction.Emoji);
        if (emoji is null)
            return;

        // A missing sent time becomes now. Updates keep the later of the old and new times, so an
        // older reaction arriving late does not move the row back.
        var sentAt = sentAtMs <= 0
            ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            : sentAtMs;

        if (existing is not null)
        {
            var next = existing with
            {
                Body = emoji,
                SentAtMs = Math.Max(existing.SentAtMs, sentAt)
            };
            await _messages.UpdateMessageAsync(next, ct);
            var updated = await _messages.GetMessageAsync(existing.Id, ct) ?? next;
            await _state.EmitAsync(new SidecarEvent.MessageUpdated(updated), ct);
            return;
        }

        var msgId = Guid.NewGuid().ToString("N");
        var msg = new ChatMessage(
            Id: msgId,
            ConversationId: convId,
            SenderServiceId: reactorServiceId,
            Body: emoji,
            SentAtMs: sentAt,
            ReceivedAtMs: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            IsOutgoing: isOutgoing,
            Status: isOutgoing ? MessageStatus.Sent : MessageStatus.Delivered,
            StoryContext: StoryReplyWire.Create(story));

        await _messages.AddMessageAsync(msg, ct);
        await _state.EmitAsync(new SidecarEvent.MessageReceived(msg), ct);
    }

    /// <summary>
    /// Looks for the poll message in the hinted conversation (or the voter's own), then in the
    /// target author's, skipping deleted and non-poll messages. A missing vote count is passed as
    /// 0, and PollMath.ApplyVote computes the new poll state.
    /// </summary>
    private async Task HandlePollVoteAsync(
        string voterServiceId,
        DataMessage.Types.PollVote vote,
        string? conversationHint,
        CancellationToken ct)
    {
        var targetTs = (long)vote.TargetSentTimestamp;
        if (targetTs == 0)
            return;

        var conversationId = conversationHint ?? voterServiceId;
        var matches = await _messages.FindMessagesByTimestampAsync(conversationId, targetTs, ct);
        if (matches.Count == 0)
        {
            var fallback = ParseServiceIdBinary(vote.TargetAuthorAciBinary.Span);
            if (!string.IsNullOrEmpty(fallback))
                matches = await _messages.FindMessagesByTimestampAsync(fallback, targetTs, ct);
        }

        var target = matches.FirstOrDefault(m => m.Poll is not null && !m.IsDeleted);
        if (target?.Poll is null)
        {
            LogReceive($"poll-vote missed ts={targetTs} from={voterServiceId}");
            return;
        }

        var optionIndexes = vote.OptionIndexes.Select(i => (int)i).ToArray();
        var voteCount = vote.HasVoteCount ? (int)vote.VoteCount : 0;
        var updatedPoll = PollMath.ApplyVote(target.Poll, voterServiceId, optionIndexes, voteCount);
        await _messages.UpdateMessageAsync(target with { Poll = updatedPoll }, ct);

        var updated = await _messages.GetMessageAsync(target.Id, ct);
        if (updated is not null)
            await _state.EmitAsync(new SidecarEvent.MessageUpdated(updated), ct);
    }

    /// <summary>
    /// Closes the poll found at the target timestamp in this conversation only; unlike votes there
    /// is no author fallback.
    /// </summary>
    private async Task HandlePollTerminateAsync(
        string conversationId,
        DataMessage.Types.PollTerminate terminate,
        CancellationToken ct)
    {
        var targetTs = (long)terminate.TargetSentTimestamp;
        if (targetTs == 0)
            return;

        var matches = await _messages.FindMessagesByTimestampAsync(conversationId, targetTs, ct);
        var target = matches.FirstOrDefault(m => m.Poll is not null && !m.IsDeleted);
        if (target?.Poll is null)
        {
            LogReceive($"poll-terminate missed ts={targetTs} conv={conversationId}");
            return;
        }

        var closed = PollMath.Terminate(target.Poll);
        await _messages.UpdateMessageAsync(target with { Poll = closed }, ct);

        var updated = await _messages.GetMessageAsync(target.Id, ct);
        if (updated is not null)
            await _state.EmitAsync(new SidecarEvent.MessageUpdated(updated), ct);
    }

    /// <summary>
    /// Only a PollCreate yields a poll; votes and terminations are applied to existing polls
    /// elsewhere.
    /// </summary>
    private static PollInfo? TryParsePoll(DataMessage data)
    {
        if (data.PollCreate is not null)
        {
            return PollMath.FromInbound(
                data.PollCreate.Question,
                data.PollCreate.AllowMultiple,
                data.PollCreate.Options);
        }
        return null;
    }

    /// <summary>
    /// Saves the profile key on the contact, copying number, profile name, about and avatar from
    /// the existing record, then refreshes the profile. It runs fire-and-forget, so every error is
    /// caught and logged.
    /// </summary>
    private async Task CaptureProfileKeyAsync(string serviceId, byte[] profileKey, CancellationToken ct)
    {
        try
        {
            var existing = await _messages.GetContactAsync(serviceId, ct);
            await _messages.UpsertContactAsync(new ContactRecord
            {
                ServiceId = serviceId,
                Number = existing?.Number,
                ProfileName = existing?.ProfileName,
                ProfileKey = profileKey,
                About = existing?.About,
                AvatarPath = existing?.AvatarPath
            }, ct);
            await _profiles.RefreshAsync(serviceId, profileKey, ct, false, true);
        }
        catch (Exception ex)
        {
            LogReceive("profile-refresh-fail " + serviceId + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Both formatters turn mention ACIs into names with MentionName over the same contact list.
    /// </summary>
    private static string FormatMentionBody(
        string? body,
        IReadOnlyList<MessageMention>? mentions,
        IReadOnlyList<ContactRecord> contacts)
        => MentionCodec.FormatForDisplay(body, mentions, aci => MentionName(contacts, aci));

    private static string PreviewMentionBody(
        string? body,
        IReadOnlyList<MessageMention>? mentions,
        IReadOnlyList<MessageTextStyle>? styles,
        IReadOnlyList<ContactRecord> contacts)
        => ConversationPreview.FromWire(body, mentions, styles, aci => MentionName(contacts, aci));

    /// <summary>
    /// A display name wins unless it parses as a GUID, then the phone number, then the first 8
    /// characters of the ACI; an ACI shorter than 8 characters is returned whole.
    /// </summary>
    internal static string MentionName(IReadOnlyList<ContactRecord> contacts, string aci)
    {
        var m = contacts.FirstOrDefault(c => string.Equals(c.ServiceId, aci, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(m?.DisplayName) && !Guid.TryParse(m.DisplayName, out _))
            return m.DisplayName!;
        if (!string.IsNullOrWhiteSpace(m?.Number))
            return m.Number!;
        return aci.Length >= 8 ? aci[..8] : aci;
    }

    /// <summary>
    /// Raises a desktop notification for a story reply that is hidden from the conversation list,
    /// unless the chat is blocked or muted without a mention override.
    /// </summary>
    private async Task MaybeNotifyHiddenStoryReplyAsync(
        ChatMessage msg,
        bool isGroup,
        string senderName,
        string? username,
        string conversationId,
        IReadOnlyList<MessageMention>? mentions,
        string? selfAci,
        CancellationToken ct)
    {
        // Outgoing messages, non-story messages and disabled notifications never notify. A missing
        // conversation counts as unmuted and grants no mention override.
        if (!_state.NotificationsEnabled || msg.IsOutgoing || msg.StoryContext is null)
            return;

        var conv = await _messages.GetConversationAsync(conversationId, ct);
        if (conv?.IsBlocked == true)
            return;

        var muted = conv is not null
            && conv.MutedUntilMs > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var mentionOverride = MentionsSelf(mentions, selfAci)
            && conv is not null
            && !conv.DontNotifyForMentionsIfMuted;
        if (muted && !mentionOverride)
            return;

        // The story is looked up to learn whether it belongs to this account, and the first 50
        // replies show whether this account already replied; ShouldNotify decides from these facts
        // together with the group flag.
        var ctx = msg.StoryContext;
        var story = await _messages.GetStoryAsync(ctx.AuthorServiceId, ctx.SentAtMs, ct);
        var storyFromSelf = story is not null
            && (story.IsOutgoing
                || (!string.IsNullOrWhiteSpace(selfAci)
                    && string.Equals(story.AuthorServiceId, selfAci, StringComparison.OrdinalIgnoreCase)));
        var selfHasReplied = (await _messages.ListStoryRepliesAsync(
                ctx.AuthorServiceId, ctx.SentAtMs, 50, ct))
            .Any(r => r.IsOutgoing);
        if (!StoryReplyWire.ShouldNotify(isGroup, story is not null, storyFromSelf, selfHasReplied))
            return;

        await _state.EmitAsync(new SidecarEvent.DesktopNotification(
            ConversationUsername.ForSearchHitTitle(senderName, username, isGroup),
            StoryReplyWire.FormatNotificationBody(msg, storyFromSelf),
            conversationId), ct);
    }

    /// <summary>
    /// True only for a non-blank self ACI that appears in at least one mention, compared
    /// case-insensitively.
    /// </summary>
    private static bool MentionsSelf(IReadOnlyList<MessageMention>? mentions, string? selfAci)
        => !string.IsNullOrWhiteSpace(selfAci)
           && mentions is { Count: > 0 }
           && mentions.Any(m => string.Equals(m.Aci, selfAci, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Pass-throughs to the profile and group handlers for the rest of the assembly; the two
    /// profile refresh paths pass different flag pairs to RefreshAsync than CaptureProfileKeyAsync
    /// does.
    /// </summary>
    internal Task RefreshProfilesAsync(CancellationToken ct) => _profiles.RefreshAllAsync(ct);

    internal Task RefreshProfileAsync(string serviceId, byte[] profileKey, CancellationToken ct) => _profiles.RefreshAsync(serviceId, profileKey, ct, true, false);

    internal Task RefreshGroupsAsync(CancellationToken ct) => _groups.RefreshAllAsync(ct);

    /// <summary>
    /// Entry point to the same storage sync used by key sync, including the follow-up hook and the
    /// group refresh.
    /// </summary>
    internal Task SyncStorageAsync(byte[] masterKey, CancellationToken ct) => SyncStorageThenRefreshGroupsAsync(masterKey, ct);

    /// <summary>
    /// Order matters: contacts from storage first, then the AfterStorageSync hook with its failures
    /// ignored, then a full group refresh whose failures are only logged. A storage failure skips
    /// both later steps and propagates to the caller.
    /// </summary>
    private async Task SyncStorageThenRefreshGroupsAsync(byte[] masterKey, CancellationToken ct)
    {
        await _storageSync.SyncContactsAsync(masterKey, ct);
        if (AfterStorageSync is not null)
        {
            try
            {
                await AfterStorageSync(ct);
            }
            catch
            {
                // best-effort
            }
        }

        await RefreshGroupsSafeAsync(ct);
    }
    internal Task RefreshGroupAsync(string conversationId, bool force, CancellationToken ct)
        => _groups.RefreshAsync(conversationId, force, ct);

    /// <summary>
    /// Storage-service pushes go unchanged to the storage sync handler, and each returns that
    /// handler's bool result.
    /// </summary>
    internal Task<bool> PushConversationAttributesAsync(string conversationId, CancellationToken ct)
        => _storageSync.TryPushConversationAttributesAsync(conversationId, ct);

    internal Task<bool> PushPhoneNumberPrivacyAsync(bool share, bool discoverable, CancellationToken ct)
        => _storageSync.TryPushPhoneNumberPrivacyAsync(share, discoverable, ct);

    internal Task<bool> PushReadReceiptsAsync(bool enabled, CancellationToken ct)
        => _storageSync.TryPushReadReceiptsAsync(enabled, ct);

    internal Task<bool> PushTypingIndicatorsAsync(bool enabled, CancellationToken ct)
        => _storageSync.TryPushTypingIndicatorsAsync(enabled, ct);

    internal Task<bool> PushLinkPreviewsAsync(bool enabled, CancellationToken ct)
        => _storageSync.TryPushLinkPreviewsAsync(enabled, ct);

    internal Task<bool> PushUniversalExpireTimerAsync(int seconds, CancellationToken ct)
        => _storageSync.TryPushUniversalExpireTimerAsync(seconds, ct);

    internal Task<bool> PushKeepMutedChatsArchivedAsync(bool enabled, CancellationToken ct)
        => _storageSync.TryPushKeepMutedChatsArchivedAsync(enabled, ct);

    internal Task<bool> PushSealedSenderIndicatorsAsync(bool enabled, CancellationToken ct)
        => _storageSync.TryPushSealedSenderIndicatorsAsync(enabled, ct);

    internal Task<bool> PushStoriesDisabledAsync(bool disabled, CancellationToken ct)
        => _storageSync.TryPushStoriesDisabledAsync(disabled, ct);

    internal Task<bool> PushHasViewedOnboardingStoryAsync(bool viewed, CancellationToken ct)
        => _storageSync.TryPushHasViewedOnboardingStoryAsync(viewed, ct);

    internal Task<bool> PushHasSetMyStoriesPrivacyAsync(bool set, CancellationToken ct)
        => _storageSync.TryPushHasSetMyStoriesPrivacyAsync(set, ct);

    internal Task<bool> PushStoryViewReceiptsAsync(bool enabled, CancellationToken ct)
        => _storageSync.TryPushStoryViewReceiptsAsync(enabled, ct);

    internal Task<bool> PushPreferredReactionEmojiAsync(IReadOnlyList<string> emoji, CancellationToken ct)
        => _storageSync.TryPushPreferredReactionEmojiAsync(emoji, ct);

    internal Task<bool> PushUsernameAsync(string? username, CancellationToken ct)
        => _storageSync.TryPushUsernameAsync(username, ct);

    internal Task<bool> PushStickerPositionsAsync(CancellationToken ct)
        => _storageSync.TryPushStickerPositionsAsync(ct);

    internal Task<bool> PushCallLinkAsync(CallLinkRow row, CancellationToken ct)
        => _storageSync.TryPushCallLinkAsync(row, ct);

    internal Task<bool> PushStoryDistributionListAsync(StoryDistributionList list, CancellationToken ct)
        => _storageSync.TryPushStoryDistributionListAsync(list, ct);

    internal Task<AccountStoragePrefs?> TryLoadNumberPrivacyAsync(CancellationToken ct)
        => _storageSync.TryLoadNumberPrivacyAsync(ct);

    /// <summary>
    /// Group creation and management delegate to the create and manage handlers.
    /// </summary>
    internal Task<Conversation> CreateGroupV2Async(string title, IReadOnlyList<string> memberServiceIds, CancellationToken ct)
        => _groupCreate.CreateAsync(title, memberServiceIds, ct);

    /// <summary>
    /// Details are read after a forced refresh. A failed refresh is only logged, and the locally
    /// stored details are still returned.
    /// </summary>
    internal async Task<GroupDetails> GetGroupDetailsAsync(string conversationId, CancellationToken ct)
    {
        try
        {
            await _groups.RefreshAsync(conversationId, force: true, ct);
        }
        catch (Exception ex)
        {
            LogReceive("group-details-refresh-fail " + conversationId + ": " + ex.Message);
        }

        return await _groupManage.GetDetailsAsync(conversationId, ct);
    }

    internal Task<GroupChangeResult> UpdateGroupTitleAsync(string conversationId, string title, CancellationToken ct)
        => _groupManage.UpdateTitleAsync(conversationId, title, ct);

    internal Task<GroupChangeResult> UpdateGroupDescriptionAsync(string conversationId, string description, CancellationToken ct)
        => _groupManage.UpdateDescriptionAsync(conversationId, description, ct);

    internal Task<GroupChangeResult> UpdateGroupAvatarAsync(string conversationId, byte[] image, CancellationToken ct)
        => _groupManage.UpdateAvatarAsync(conversationId, image, ct);

    internal Task<GroupChangeResult> SetGroupAccessAsync(
        string conversationId, bool attributesAdminsOnly, bool addMembersAdminsOnly, CancellationToken ct)
        => _groupManage.SetAccessAsync(conversationId, attributesAdminsOnly, addMembersAdminsOnly, ct);

    internal Task<GroupChangeResult> AddGroupMembersAsync(string conversationId, IReadOnlyList<string> memberServiceIds, CancellationToken ct)
        => _groupManage.AddMembersAsync(conversationId, memberServiceIds, ct);

    internal Task<GroupChangeResult> RemoveGroupMemberAsync(string conversationId, string memberServiceId, CancellationToken ct)
        => _groupManage.RemoveMemberAsync(conversationId, memberServiceId, ct);

    internal Task<GroupChangeResult> SetGroupMemberAdminAsync(
        string conversationId, string memberServiceId, bool isAdmin, CancellationToken ct)
        => _groupManage.SetMemberAdminAsync(conversationId, memberServiceId, isAdmin, ct);

    internal Task<GroupChangeResult> SetGroupInviteLinkAsync(
        string conversationId, bool enabled, bool requireAdminApproval, bool rotatePassword, CancellationToken ct)
        => _groupManage.SetInviteLinkAsync(conversationId, enabled, requireAdminApproval, rotatePassword, ct);

    internal Task<GroupChangeResult> ResetGroupInviteLinkAsync(string conversationId, CancellationToken ct)
        => _groupManage.ResetInviteLinkAsync(conversationId, ct);

    internal Task<GroupJoinPreview> PreviewGroupInviteLinkAsync(string url, CancellationToken ct)
        => _groupManage.PreviewInviteLinkAsync(url, ct);

    internal Task<GroupJoinOutcome> JoinGroupInviteLinkAsync(string url, CancellationToken ct)
        => _groupManage.JoinInviteLinkAsync(url, ct);

    internal Task<GroupChangeResult> TerminateGroupAsync(string conversationId, CancellationToken ct)
        => _groupManage.TerminateGroupAsync(conversationId, ct);

    internal Task<GroupChangeResult> SetGroupMemberLabelAsync(string conversationId, string label, CancellationToken ct)
        => _groupManage.SetMemberLabelAsync(conversationId, label, ct);

    /// <summary>群变更（本地还没有这个群，或 GroupContextV2 的 revision 比本地新）：拉群的新状态。</summary>
    private async Task RefreshChangedGroupAsync(string conversationId, string groupMasterKeyId, DataMessage data, CancellationToken ct)
    {
        var existing = await _messages.GetConversationAsync(conversationId, ct);
        // A known group is skipped when the message revision is not newer than the stored one:
        // revision 5 against stored 5 does nothing, 6 refreshes. An unknown group first gets a
        // placeholder row so the forced refresh has a conversation to fill; refresh errors are
        // only logged.
        if (existing is not null && data.GroupV2.Revision <= await _messages.GetGroupRevisionAsync(conversationId, ct))
            return;
        if (existing is null)
            await _messages.UpsertConversationAsync(new Conversation(conversationId, groupMasterKeyId, "群组", "", (long)data.Timestamp, 0, true), ct);
        try { await _groups.RefreshAsync(conversationId, force: true, ct); }
        catch (Exception ex) { LogReceive("group-refresh-fail " + conversationId + ": " + ex.Message); }
    }

    /// <summary>
    /// Background refresh of one group, with errors logged by RefreshGroupSafeAsync.
    /// </summary>
    private void ScheduleGroupRefresh(string conversationId, CancellationToken ct)
    {
        _ = RefreshGroupSafeAsync(conversationId, ct);
    }

    /// <summary>
    /// Wraps the full refresh so background callers never see an exception.
    /// </summary>
    private async Task RefreshGroupsSafeAsync(CancellationToken ct)
    {
        try
        {
            await _groups.RefreshAllAsync(ct);
        }
        catch (Exception ex)
        {
            LogReceive("group-refresh-all-fail: " + ex.Message);
        }
    }

    private async Task RefreshGroupSafeAsync(string conversationId, CancellationToken ct)
    {
        try
        {
            await _groups.RefreshAsync(conversationId, ct);
        }
        catch (Exception ex)
        {
            LogReceive("group-refresh-fail " + conversationId + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Only a GroupV2 context with a 32-byte master key counts as a group. Both outputs are derived
    /// from the key by the native helper and stay empty strings when this returns false.
    /// </summary>
    private static bool TryResolveGroupV2(DataMessage? data, out string conversationId, out string masterKeyServiceId)
    {
        conversationId = "";
        masterKeyServiceId = "";
        var mk = data?.GroupV2?.MasterKey;
        if (mk is null || mk.Length != 32) return false;
        var bytes = mk.ToByteArray();
        conversationId = SignalCpf.LibSignal.Native.GroupV2Native.FromMasterKey(bytes);
        masterKeyServiceId = SignalCpf.LibSignal.Native.GroupV2Native.MasterKeyServiceId(bytes);
        return true;
    }

    private static string? TryConversationIdFromGroupV2(DataMessage? data)
        => TryResolveGroupV2(data, out var id, out _) ? id : null;

    /// <summary>
    /// Typing messages carry a group identifier rather than the master key, so a separate native
    /// mapping turns a 32-byte identifier into a conversation ID; other lengths give null.
    /// </summary>
    private static string? TryConversationIdFromGroupId(ByteString? groupId)
    {
        if (groupId is not { Length: 32 })
            return null;
        return SignalCpf.LibSignal.Native.GroupV2Native.FromGroupIdentifier(groupId.Span);
    }

    /// <summary>
    /// A text ID wins and is trimmed; the binary form is decoded only when the text is blank, and
    /// null comes back when both are missing.
    /// </summary>
    private static string? ResolveServiceId(string? text, ByteString? binary)
    {
        if (!string.IsNullOrWhiteSpace(text))
            return text.Trim();
        if (binary is null || binary.IsEmpty)
            return null;
        return ParseServiceIdBinary(binary.Span);
    }

    /// <summary>
    /// Decodes a binary service ID. 17 bytes are a type byte plus a UUID, 16 bytes are a bare UUID,
    /// and any other length falls back to lowercase hex. A type byte of 1 gives a PNI:-prefixed
    /// lowercase UUID; any other type value gives the bare UUID.
    /// </summary>
    private static string ParseServiceIdBinary(ReadOnlySpan<byte> bytes)
    {
        byte typePrefix = 0;
        ReadOnlySpan<byte> uuidBytes = bytes;
        if (bytes.Length == 17)
        {
            typePrefix = bytes[0];
            uuidBytes = bytes[1..];
        }
        else if (bytes.Length != 16)
        {
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        var uuid = GuidCompat.FromBytes(uuidBytes, true).ToString().ToLowerInvariant();
        // ServiceIdType: 0=ACI, 1=PNI.
        return typePrefix switch
        {
            1 => "PNI:" + uuid,
            _ => uuid
        };
    }

    /// <summary>
    /// Only protocol services that implement group sender keys take part; others are skipped
    /// silently. Device 0 becomes 1 as in decryption, and failures are logged without affecting the
    /// rest of the envelope.
    /// </summary>
    private async Task TryProcessSenderKeyDistributionAsync(
        ISignalProtocolService protocol,
        string sender,
        int senderDeviceId,
        Content content,
        CancellationToken ct)
    {
        if (protocol is not IGroupSenderKeyProtocol groupProtocol)
            return;
        try
        {
            await groupProtocol.ProcessDistributionMessageAsync(
                sender,
                senderDeviceId == 0 ? 1 : senderDeviceId,
                content.SenderKeyDistributionMessage.ToByteArray(),
                ct);
            LogReceive($"processed SKDM from={sender} dev={senderDeviceId}");
        }
        catch (Exception ex)
        {
            LogReceive("skdm-fail from=" + sender + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Appends one line stamped with local time to logs/receive.log under the data directory,
    /// creating the folder when needed. Any I/O error is swallowed, so logging never breaks message
    /// handling.
    /// </summary>
    private void LogReceive(string line)
    {
        try
        {
            var dir = Path.Combine(_options.DataDirectory, "logs");
            Directory.CreateDirectory(dir);
            File.AppendAllText(
                Path.Combine(dir, "receive.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch { }
    }
}
