using Belvevio;
using Google.Protobuf;
using SignalCpf.Client.Handlers;
using SignalCpf.Core.Abstractions;
using SignalCpf.Core.Models;
using SignalCpf.Core.Util;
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

    private CallingHandler RequireCalling() => Calling ?? throw new InvalidOperationException("通话尚未接上。");

    public bool CanEstablishCalls => Calling?.CanEstablishMedia == true;

    public bool CanJoinGroupCalls => Calling?.CanJoinGroup == true;

    /// <summary>CallingHandler 的 SendCallContent：CallMessage 加密发给对方（各设备按 DestinationDeviceId 自取）。</summary>
    internal async Task SendCallContentAsync(Content content, string peerServiceId, int? deviceId, CancellationToken ct)
        => await SendContentAsync(peerServiceId, content.ToByteArray(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), true, false, ct);

    /// <summary>CallingHandler 的 SendCallEventSync：通话结果发给自己的其它设备。</summary>
    internal async Task SendCallEventSyncAsync(Content content, CancellationToken ct)
    {
        var (account, _) = await RequireAccountAsync(ct);
        await SendSyncAsync(account.Aci, content.SyncMessage, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ct);
    }

    public async Task StartDirectCallAsync(string conversationId, bool video, CancellationToken cancellationToken = default)
    {
        var (account, _) = await RequireAccountAsync(cancellationToken);
        var calling = RequireCalling();
        var conversation = await _store.GetConversationAsync(conversationId, cancellationToken);
        if (conversation is { IsGroup: true })
        {
            await calling.StartOutgoingAsync(conversationId, DirectCallMediaKind.Group, true, false, cancellationToken);
            return;
        }
        var peer = string.IsNullOrWhiteSpace(conversation?.ServiceId) ? conversationId : conversation!.ServiceId;
        await calling.StartOutgoingAsync(peer, video ? DirectCallMediaKind.Video : DirectCallMediaKind.Audio, false,
            string.Equals(peer, account.Aci, StringComparison.OrdinalIgnoreCase), cancellationToken);
    }

    public Task AcceptIncomingCallAsync(CancellationToken cancellationToken = default) => RequireCalling().AcceptAsync(cancellationToken);

    public Task HangupCallAsync(CancellationToken cancellationToken = default) => RequireCalling().HangupAsync(cancellationToken);

    public Task DeclineIncomingCallAsync(CancellationToken cancellationToken = default) => RequireCalling().DeclineAsync(cancellationToken);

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

    public Task<CallLinkPeekInfo?> PeekCallLinkAsync(byte[] rootKey, CancellationToken cancellationToken = default) => throw CallLinksNotYet();

    public async Task JoinCallLinkAsync(byte[] rootKey, CancellationToken cancellationToken = default)
    {
        await RequireAccountAsync(cancellationToken);
        await RequireCalling().StartCallLinkAsync(rootKey, cancellationToken);
    }

    public Task JoinCallLinkConversationAsync(string conversationId, CancellationToken cancellationToken = default) => throw CallLinksNotYet();

    public Task<string> CreateCallLinkAsync(CancellationToken cancellationToken = default) => throw CallLinksNotYet();

    public Task<CallLinkRow> GetStoredCallLinkAsync(string conversationId, CancellationToken cancellationToken = default) => throw CallLinksNotYet();

    public Task UpdateCallLinkAsync(string conversationId, string name, bool requireAdminApproval, CancellationToken cancellationToken = default) => throw CallLinksNotYet();

    public Task DeleteCallLinkAsync(string conversationId, CancellationToken cancellationToken = default) => throw CallLinksNotYet();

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
        action(RequireCalling());
        return Task.CompletedTask;
    }

    // 通话链接的建、查、改、删走 SFU 的 /v1/call-link，服务器替身还没有这部分（议题 16 第 3 项）
    private static NotSupportedException CallLinksNotYet() => new("通话链接要 SFU 替身的 /v1/call-link，尚未接上。");
}
