/*
 * Implements call commands on the client. Direct, group and call-link calls are started and
 * controlled through the attached CallingHandler, which in turn calls back here to send signaling
 * and sync messages and to peek and join SFU rooms. Call links are created, updated and deleted on
 * the SFU using credential presentations from the chat server, then saved in the store and pushed
 * to storage. Each history change emits CallHistoryChanged. SFU requests share one lazily created
 * HttpClient and the authorization chosen by SfuAuthAsync.
 */
using Belvevio;
using Google.Protobuf;
using SignalCpf.Client.Handlers;
using SignalCpf.Core.Abstractions;
using SignalCpf.Core.Models;
using SignalCpf.Core.Options;
using SignalCpf.Core.Util;
using SignalCpf.LibSignal.Native;
using SignalCpf.Net.Http;
using SignalCpf.Storage;

namespace SignalCpf.Client;

/// <summary>
/// 通话（ICallCommands）：交给 SignalCpfApp 接上的 <see cref="CallingHandler"/>；通话信令经本客户端的发送管线发出，
/// 通话结果的同步发给自己的其它设备。通话记录在存储里。
/// </summary>
public sealed partial class SignalClient : ICallCommands
{
    /// <summary>未接上时调用通话命令会报错。</summary>
    internal CallingHandler? Calling { get; set; }

    /// <summary>
    /// Every command that needs the handler throws InvalidOperationException until Calling has been
    /// set.
    /// </summary>
    private CallingHandler RequireCalling() => Calling ?? throw new InvalidOperationException("通话尚未接上。");

    /// <summary>
    /// These flags report false while no handler is attached, instead of throwing.
    /// </summary>
    public bool CanEstablishCalls => Calling?.CanEstablishMedia == true;

    public bool CanJoinGroupCalls => Calling?.CanJoinGroup == true;

    /// <summary>CallingHandler 的 SendCallContent：CallMessage 加密发给对方（各设备按 DestinationDeviceId 自取）。</summary>
    internal async Task SendCallContentAsync(Content content, string peerServiceId, int? deviceId, CancellationToken ct)
        => await SendContentAsync(peerServiceId, content.ToByteArray(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), true, false, ct);

    /// <summary>CallingHandler 的 SendCallEventSync：通话结果发给自己的其它设备。</summary>
    internal async Task SendCallEventSyncAsync(Content content, CancellationToken ct)
    {
        // Only the SyncMessage part of content is sent, addressed to the account's own ACI with
        // the current time in milliseconds.
        var (account, _) = await RequireAccountAsync(ct);
        await SendSyncAsync(account.Aci, content.SyncMessage, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ct);
    }

    public async Task StartDirectCallAsync(string conversationId, bool video, CancellationToken cancellationToken = default)
    {
        var (account, _) = await RequireAccountAsync(cancellationToken);
        var calling = RequireCalling();
        var conversation = await _store.GetConversationAsync(conversationId, cancellationToken);
        // A group conversation starts on its conversation id with media kind Group, whatever the
        // video flag says.
        if (conversation is { IsGroup: true })
        {
            await calling.StartOutgoingAsync(conversationId, DirectCallMediaKind.Group, true, false, cancellationToken);
            return;
        }
        // Falls back to the conversation id itself when there is no stored conversation or it has
        // no service id.
        var peer = string.IsNullOrWhiteSpace(conversation?.ServiceId) ? conversationId : conversation!.ServiceId;
        // The last flag is true when the peer is the account's own ACI, compared ignoring case.
        await calling.StartOutgoingAsync(peer, video ? DirectCallMediaKind.Video : DirectCallMediaKind.Audio, false,
            string.Equals(peer, account.Aci, StringComparison.OrdinalIgnoreCase), cancellationToken);
    }

    public Task AcceptIncomingCallAsync(CancellationToken cancellationToken = default) => RequireCalling().AcceptAsync(cancellationToken);

    public Task HangupCallAsync(CancellationToken cancellationToken = default) => RequireCalling().HangupAsync(cancellationToken);

    public Task DeclineIncomingCallAsync(CancellationToken cancellationToken = default) => RequireCalling().DeclineAsync(cancellationToken);

    /// <summary>
    /// These control setters run synchronously through Run and do not use their cancellation token.
    /// They throw at once if no handler is attached.
    /// </summary>
    public Task SetCallMutedAsync(bool muted, CancellationToken cancellationToken = default) => Run(c => c.SetMuted(muted));

    public Task SetCallCameraMutedAsync(bool muted, CancellationToken cancellationToken = default) => Run(c => c.SetCameraMuted(muted));

    public Task SetCallScreenSharingAsync(bool sharing, CancellationToken cancellationToken = default) => Run(c => c.SetScreenSharing(sharing));

    public Task SetCallHandRaisedAsync(bool raised, CancellationToken cancellationToken = default) => Run(c => c.SetRaisedHand(raised));

    public Task SendCallReactionAsync(string emoji, CancellationToken cancellationToken = default) => Run(c => c.SendReaction(emoji));

    public Task ApproveCallLinkJoinerAsync(uint demuxId = 0, CancellationToken cancellationToken = default) => Run(c => c.ApproveCallLinkJoiner(demuxId));

    public Task DenyCallLinkJoinerAsync(uint demuxId = 0, CancellationToken cancellationToken = default) => Run(c => c.DenyCallLinkJoiner(demuxId));

    public Task RemoveCallLinkParticipantAsync(uint demuxId = 0, CancellationToken cancellationToken = default) => Run(c => c.RemoveCallLinkParticipant(demuxId));

    public Task BlockCallLinkParticipantAsync(uint demuxId = 0, CancellationToken cancellationToken = default) => Run(c => c.BlockCallLinkParticipant(demuxId));

    public Task RemoteMuteCallParticipantAsync(uint demuxId = 0, CancellationToken cancellationToken = default) => Run(c => c.RemoteMuteParticipant(demuxId));

    /// <summary>通话链接的状态：SFU 的 /v1/call-link（名字用根密钥解开）与房间里的人数。</summary>
    public async Task<CallLinkPeekInfo?> PeekCallLinkAsync(byte[] rootKey, CancellationToken cancellationToken = default)
    {
        // An empty conversation id together with a root key makes SfuAuthAsync use call-link
        // credentials.
        var (auth, room) = await SfuAuthAsync("", rootKey, cancellationToken);
        var (status, body) = await SfuAsync(HttpMethod.Get, "/v1/call-link", auth, room, null, cancellationToken);
        // For a missing link or a bad reply, the parsed result is returned as is, possibly null,
        // and participants are not queried.
        if (CallingSfu.ParseCallLinkResponse(status, body) is not { Found: true } info)
            return CallingSfu.ParseCallLinkResponse(status, body);
        var (peekStatus, peekBody) = await SfuAsync(HttpMethod.Get, "/v2/conference/participants", auth, room, null, cancellationToken);
        var peek = CallingSfu.ParseParticipantsResponse(peekStatus, peekBody);
        // The name is decrypted locally with the root key, while the device count and era come
        // from the participants query.
        return info with
        {
            Name = CallLinkNameCipher.TryDecryptFromBase64(rootKey, info.EncryptedNameBase64),
            DeviceCount = peek.DeviceCount,
            EraId = peek.EraId,
        };
    }

    public async Task JoinCallLinkAsync(byte[] rootKey, CancellationToken cancellationToken = default)
    {
        // Only checks that an account exists; the handler does the joining.
        await RequireAccountAsync(cancellationToken);
        await RequireCalling().StartCallLinkAsync(rootKey, cancellationToken);
    }

    public async Task JoinCallLinkConversationAsync(string conversationId, CancellationToken cancellationToken = default)
    {
        var link = await GetStoredCallLinkAsync(conversationId, cancellationToken);
        // The admin passkey of the stored link, which may be null, is passed along to the handler.
        await RequireCalling().StartCallLinkAsync(link.RootKey, cancellationToken, link.AdminPasskey);
    }

    /// <summary>
    /// 新建通话链接：根密钥与管理员口令在本机生成；聊天服务器凭建链请求发 create 凭证，做成 presentation 后在 SFU 上
    /// 建链（公开参数随之给 SFU）；存成本机的通话链接并推到存储服务（CallLinkRecord，自己的其它设备随之同步），返回其会话 id（calllink:房间号）。
    /// </summary>
    public async Task<string> CreateCallLinkAsync(CancellationToken cancellationToken = default)
    {
        var (account, _) = await RequireAccountAsync(cancellationToken);
        // The root key, admin passkey, room id, secret params, public params and create request
        // are all made locally before any network call.
        var rootKey = CallLinkUrl.GenerateRootKey();
        var adminPasskey = CallLinkUrl.GenerateAdminPasskey();
        var roomId = CallLinkUrl.TryDeriveRoomId(rootKey)!;
        var secret = CallLinkAuthNative.TryDeriveSecretParams(rootKey);
        var publicParams = secret is null ? null : CallLinkCreateNative.TryGetPublicParams(secret);
        var request = CallLinkCreateNative.TryNewRequest(roomId);
        // If any native step returns null, creation stops before the chat server is contacted.
        if (secret is null || publicParams is null || request is not { } context)
            throw new InvalidOperationException("signal_ffi 不能做通话链接的凭证。");
        // Only the request bytes go to the chat server; the context is kept for TryReceive on the
        // returned credential.
        var response = await _rest.GetCallLinkCreateAuthAsync(context.Request, cancellationToken);
        // SfuStaging is true only for the Staging profile and is passed to each credential step.
        var credential = CallLinkCreateNative.TryReceive(SfuStaging, account.Aci, context.Context, Convert.FromBase64String(response.Credential));
        var presentation = credential is null ? null : CallLinkCreateNative.TryPresent(SfuStaging, account.Aci, credential, roomId, secret);
        if (presentation is null)
            throw new InvalidOperationException("服务器给的建链凭证不对。");
        // Creation uses the create presentation as authorization and sends the admin passkey and
        // public params as JSON under the room id header.
        var (status, body) = await SfuAsync(HttpMethod.Put, "/v1/call-link", CallingSfu.AuthorizationFromCallLinkCreatePresentation(presentation),
            CallingSfu.RoomIdHex(roomId), CallingSfu.BuildCreateRequestJson(adminPasskey, publicParams), cancellationToken);
        if (CallingSfu.ParseCallLinkResponse(status, body) is not { Found: true } info)
            throw new SignalApiException(status, "SFU 没有建成通话链接。");
        // The row is stored with deletion time 0 and no name, taking restrictions and expiry from
        // the SFU's reply.
        var row = CallLinkStorage.TryCreate(rootKey, adminPasskey, 0, null, info.Restrictions, info.ExpirationUnixSeconds)!;
        await _store.UpsertCallLinkAsync(row, cancellationToken);
        // The storage push is discarded and not awaited, with no cancellation, so it does not
        // delay the return and its failure does not reach this caller.
        _ = AfterStoragePushAsync(() => _socket.PushCallLinkAsync(row, CancellationToken.None), CancellationToken.None);
        await _state.EmitAsync(new SidecarEvent.CallHistoryChanged(), cancellationToken);
        // The result is the call-link conversation id: the prefix followed by the room id.
        return CallLinkUrl.ConversationPrefix + row.RoomId;
    }

    public async Task<CallLinkRow> GetStoredCallLinkAsync(string conversationId, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        // A non-call-link id throws ArgumentException, and an unknown room throws
        // KeyNotFoundException.
        var roomId = CallLinkStorage.TryRoomIdFromConversation(conversationId) ?? throw new ArgumentException("不是通话链接的会话。", nameof(conversationId));
        return await _store.GetCallLinkByRoomIdAsync(roomId, cancellationToken) ?? throw new KeyNotFoundException("没有这个通话链接。");
    }

    /// <summary>改名与是否要管理员审批：名字用根密钥加密后交给 SFU，要本机存着的管理员口令。</summary>
    public async Task UpdateCallLinkAsync(string conversationId, string name, bool requireAdminApproval, CancellationToken cancellationToken = default)
    {
        var link = await GetStoredCallLinkAsync(conversationId, cancellationToken);
        // Only a link that has a stored admin passkey and a deletion time of 0 can be changed.
        if (link.AdminPasskey is not { Length: > 0 } || link.DeletedAtMs != 0)
            throw new InvalidOperationException("只有建链的人能改通话链接。");
        var (auth, room) = await SfuAuthAsync(conversationId, link.RootKey, cancellationToken);
        // A null name is encrypted and sent as the empty string.
        var (status, body) = await SfuAsync(HttpMethod.Put, "/v1/call-link", auth, room, CallingSfu.BuildUpdateRequestJson(link.AdminPasskey,
            CallLinkNameCipher.Encrypt(link.RootKey, System.Text.Encoding.UTF8.GetBytes(name ?? "")), requireAdminApproval), cancellationToken);
        if (CallingSfu.ParseCallLinkResponse(status, body) is not { Found: true } info)
            throw new SignalApiException(status, "SFU 没有改成通话链接。");
        // The local row keeps its other fields; only the name and the restrictions from the SFU's
        // reply are replaced.
        await _store.UpsertCallLinkAsync(link with { Name = name, Restrictions = info.Restrictions }, cancellationToken);
        await _state.EmitAsync(new SidecarEvent.CallHistoryChanged(), cancellationToken);
    }

    /// <summary>删掉通话链接：SFU 上撤销（404 算已删），本机的那条记下删除时间、丢掉管理员口令。</summary>
    public async Task DeleteCallLinkAsync(string conversationId, CancellationToken cancellationToken = default)
    {
        var link = await GetStoredCallLinkAsync(conversationId, cancellationToken);
        // Without an admin passkey the SFU is not contacted, and only the local row is marked
        // deleted.
        if (link.AdminPasskey is { Length: > 0 })
        {
            var (auth, room) = await SfuAuthAsync(conversationId, link.RootKey, cancellationToken);
            var (status, _) = await SfuAsync(HttpMethod.Delete, "/v1/call-link", auth, room, CallingSfu.BuildDeleteRequestJson(link.AdminPasskey), cancellationToken);
            if (!CallingSfu.IsCallLinkDeleteSuccess(status))
                throw new SignalApiException(status, "SFU 没有删掉通话链接。");
        }
        // Merging with a fresh row that has a deletion time and no passkey records the deletion
        // while keeping the name, restrictions and expiry.
        var deleted = CallLinkStorage.Merge(link, CallLinkStorage.TryCreate(link.RootKey, null,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), link.Name, link.Restrictions, link.ExpirationUnixSeconds)!);
        await _store.UpsertCallLinkAsync(deleted, cancellationToken);
        // Pushed to storage in the background just as in CreateCallLinkAsync.
        _ = AfterStoragePushAsync(() => _socket.PushCallLinkAsync(deleted, CancellationToken.None), CancellationToken.None);
        await _state.EmitAsync(new SidecarEvent.CallHistoryChanged(), cancellationToken);
    }

    public async Task DeleteCallHistoryAsync(CallHistoryItem item, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        await _store.DeleteCallHistoryAsync(item.CallId, item.ConversationId, cancellationToken);
        await _state.EmitAsync(new SidecarEvent.CallHistoryChanged(), cancellationToken);
    }

    public async Task ClearCallHistoryAsync(CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        await _store.ClearCallHistoryBeforeAsync(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), 0, cancellationToken);
        await _state.EmitAsync(new SidecarEvent.CallHistoryChanged(), cancellationToken);
    }

    public async Task MarkCallHistoryReadAsync(CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        await _store.MarkCallHistoryReadBeforeAsync(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), 0, cancellationToken);
        await _state.EmitAsync(new SidecarEvent.CallHistoryChanged(), cancellationToken);
    }

    public async Task MarkCallHistoryReadInConversationAsync(string conversationId, string? serviceId = null, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        // When a service id is given and differs from the conversation id, rows under both ids are
        // marked read; otherwise only the conversation id is used.
        IReadOnlyList<string> ids = string.IsNullOrWhiteSpace(serviceId) || serviceId == conversationId ? [conversationId] : [conversationId, serviceId];
        await _store.MarkCallHistoryReadInConversationBeforeAsync(ids, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), 0, cancellationToken);
        await _state.EmitAsync(new SidecarEvent.CallHistoryChanged(), cancellationToken);
    }

    public async Task<IReadOnlyList<CallHistoryItem>> ListCallHistoryAsync(int limit = 50, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        return await _store.ListCallHistoryAsync(limit, cancellationToken);
    }

    private Task Run(Action<CallingHandler> action)
    {
        // The action runs on the caller's thread. Because Run is not async, an exception from the
        // action is thrown directly rather than through the returned task.
        action(RequireCalling());
        return Task.CompletedTask;
    }

    /// <summary>CallingHandler 的 peekGroup：群或通话链接的房间里现在有谁（SFU 的 /v2/conference/participants）。</summary>
    internal async Task<GroupCallPeekInfo?> PeekGroupCallAsync(string conversationId, CancellationToken ct)
    {
        // No root key is passed, so a calllink conversation id resolves its stored key, and any
        // other id uses group credentials.
        var (auth, room) = await SfuAuthAsync(conversationId, null, ct);
        var (status, body) = await SfuAsync(HttpMethod.Get, "/v2/conference/participants", auth, room, null, ct);
        return CallingSfu.ParseParticipantsResponse(status, body);
    }

    /// <summary>CallingHandler 的 joinGroup：带 ICE 凭据与 DHE 公钥加入 SFU 的房间（/v1/conference/join）。</summary>
    internal async Task<GroupCallJoinInfo?> JoinGroupCallAsync(GroupCallJoinParams join, CancellationToken ct)
    {
        var (auth, room) = await SfuAuthAsync(join.ConversationId, join.CallLinkRootKey, ct);
        // The join body carries the ICE username fragment and password, the DHE public key and the
        // optional admin passkey.
        var (status, body) = await SfuAsync(HttpMethod.Post, "/v1/conference/join", auth, room,
            CallingSfu.BuildJoinRequestJson(join.IceUfrag, join.IcePwd, join.DhePublicKey, adminPasskey: join.AdminPasskey), ct);
        return CallingSfu.ParseJoinResponse(status, body);
    }

    /// <summary>CallingHandler 的 SendGroupCallUpdate：群里发 GroupCallUpdate（新一轮群通话的 era），成员的客户端据此响铃。</summary>
    internal async Task SendGroupCallUpdateAsync(string conversationId, string eraId, CancellationToken ct)
    {
        var conversation = await _store.GetConversationAsync(conversationId, ct);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The DataMessage timestamp matches the send time in milliseconds. With no stored
        // conversation, the conversation id is used as the recipient.
        await SendDataMessageAsync(conversation, conversation?.ServiceId ?? conversationId,
            new DataMessage { Timestamp = (ulong)now, GroupCallUpdate = new DataMessage.Types.GroupCallUpdate { EraId = eraId } }, now, ct);
    }

    // SFU：SIGNAL_SFU_URL，不设时用 profile 自己的（selfhosted 没有）
    private HttpClient? _sfuHttp;

    private bool SfuStaging => _options.Profile == SignalServerProfile.Staging;

    private async Task<(int Status, string Body)> SfuAsync(HttpMethod method, string path, string authorization, string? roomIdHex, string? json, CancellationToken ct)
    {
        // A non-empty SIGNAL_SFU_URL environment variable overrides the profile's SFU URL; with
        // neither, the call throws.
        var sfu = Environment.GetEnvironmentVariable("SIGNAL_SFU_URL") is { Length: > 0 } url ? url
            : CallingSfu.UrlFor(_options.Profile) ?? throw new InvalidOperationException("没有 SFU 地址（SIGNAL_SFU_URL）。");
        // The HttpClient is created on first use with the app's handler factory, or a plain
        // handler, and then reused for later SFU calls.
        _sfuHttp ??= new HttpClient(SignalCpfApp.HttpHandlerFactory?.Invoke(_options) ?? new HttpClientHandler());
        using var request = new HttpRequestMessage(method, sfu.TrimEnd('/') + path);
        // TryAddWithoutValidation passes the authorization value through without header-format
        // checks.
        request.Headers.TryAddWithoutValidation("Authorization", authorization);
        if (roomIdHex is not null)
            request.Headers.Add("X-Room-Id", roomIdHex);
        if (json is not null)
            request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
        using var response = await _sfuHttp.SendAsync(request, ct);
        // Status and body are returned without throwing on error codes; callers parse both.
        return ((int)response.StatusCode, await response.Content.ReadAsStringAsync(ct));
    }

    /// <summary>
    /// SFU 的认证：通话链接（给了根密钥，或会话是 calllink:房间号）用当天的通话链接认证凭证（群认证凭据接口一起发）做的
    /// presentation 与房间号；群用成员的外部凭据 token。
    /// </summary>
    private async Task<(string Authorization, string? RoomIdHex)> SfuAuthAsync(string conversationId, byte[]? rootKey, CancellationToken ct)
    {
        var (account, _) = await RequireAccountAsync(ct);
        // Without an explicit root key, a calllink conversation id looks up the stored link's key.
        // An unknown room leaves the key null, so group auth is used.
        if (rootKey is null && CallLinkStorage.TryRoomIdFromConversation(conversationId) is { } roomId)
            rootKey = (await _store.GetCallLinkByRoomIdAsync(roomId, ct))?.RootKey;
        if (rootKey is null)
        {
            // Group calls use the member authorization header from the groups service and send no
            // room id.
            var group = await _socket.Groups.TryGetCallingAuthAsync(conversationId, ct) ?? throw new InvalidOperationException("群通话不可用。");
            return (group.AuthorizationHeader, null);
        }
        var secret = CallLinkAuthNative.TryDeriveSecretParams(rootKey) ?? throw new ArgumentException("通话链接的根密钥不对。", nameof(rootKey));
        // Credentials are requested for today only, as a start-of-day Unix time, and the one
        // redeemable today is picked.
        var today = GroupV2AuthNative.DayStartUnixSeconds(DateTimeOffset.UtcNow);
        var item = (await _rest.GetAuthCredentialsAsync(today, today, ct)).CallLinkAuthCredentials.FirstOrDefault(c => c.RedemptionTime == today)
            ?? throw new InvalidOperationException("服务器没有发通话链接的认证凭证。");
        // The credential is received and turned into a presentation bound to the link's secret
        // params; a null at either step throws.
        var credential = CallLinkAuthNative.TryReceiveAuthCredential(SfuStaging, account.Aci, today, Convert.FromBase64String(item.Credential));
        var presentation = credential is null ? null : CallLinkAuthNative.TryCreatePresentation(SfuStaging, account.Aci, today, credential, secret);
        if (presentation is null)
            throw new InvalidOperationException("通话链接的认证凭证不对。");
        // The room id header is the hex form of the room id derived from the same root key.
        return (CallingSfu.AuthorizationFromCallLinkPresentation(presentation), CallingSfu.RoomIdHex(CallLinkUrl.TryDeriveRoomId(rootKey)!));
    }
}
