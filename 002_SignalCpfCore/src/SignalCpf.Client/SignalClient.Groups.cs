/*
 * Carries out Groups v2 changes and sends group content. Each admin method asks the socket for a
 * server-side change and gets a GroupChangeResult holding a revision, change bytes and extra
 * destinations. AnnounceGroupChangeAsync then refreshes the local group, wraps the change in a
 * GroupContextV2 and hands it to SendGroupContentAsync for the stored members plus the extras,
 * then sends a Sent sync copy to our own devices. Plain group messages enter through
 * SendDataMessageAsync, which attaches the master key and the locally stored revision.
 * SendGroupContentAsync makes sure a sender certificate and a per-group distribution id exist,
 * sends the SKDM to members not yet marked, encrypts the padded content once and seals it per
 * device.
 */
using Belvevio;
using Google.Protobuf;
using SignalCpf.Client.Handlers;
using SignalCpf.Core.Abstractions;
using SignalCpf.Core.Models;
using SignalCpf.LibSignal;
using SignalCpf.LibSignal.Native;
using SignalCpf.Net.Http;
using SignalCpf.Protocol.Crypto;

namespace SignalCpf.Client;

/// <summary>
/// 群（Groups v2）：改动经 GroupV2ManageHandler 的 PATCH 交给群组服务，成功后刷新本地群状态，
/// 再把带新 revision 与 GroupChange 的 GroupContextV2 发给成员（他们据此拉新状态）。
/// 群消息用发送者密钥：分发消息（SKDM）先经 1:1 会话发给还没拿到的成员，正文只加密一次，再按成员逐个密封发出。
/// </summary>
public sealed partial class SignalClient : IGroupCommands
{
    /// <summary>
    /// Only reads group details, so nothing is announced. Like every public method here, it first
    /// calls RequireAccountAsync.
    /// </summary>
    public async Task<GroupDetails> GetGroupDetailsAsync(string conversationId, CancellationToken cancellationToken = default)
    {
        await RequireAccountAsync(cancellationToken);
        return await _socket.GetGroupDetailsAsync(conversationId, cancellationToken);
    }

    public async Task UpdateGroupTitleAsync(string conversationId, string title, CancellationToken cancellationToken = default)
    {
        await RequireAccountAsync(cancellationToken);
        // The server change runs first, and its result feeds the announcement. If the socket call
        // throws, members are never told anything.
        await AnnounceGroupChangeAsync(conversationId, await _socket.UpdateGroupTitleAsync(conversationId, title, cancellationToken), cancellationToken);
    }

    public async Task UpdateGroupDescriptionAsync(string conversationId, string description, CancellationToken cancellationToken = default)
    {
        await RequireAccountAsync(cancellationToken);
        await AnnounceGroupChangeAsync(conversationId, await _socket.UpdateGroupDescriptionAsync(conversationId, description, cancellationToken), cancellationToken);
    }

    /// <summary>群头像（图片文件）：加密上传到 CDN 0 后提交变更，成员拉新状态时取回解密。</summary>
    public async Task UpdateGroupAvatarAsync(string conversationId, string avatarFilePath, CancellationToken cancellationToken = default)
    {
        await RequireAccountAsync(cancellationToken);
        // The whole image is read into memory before any server call, so a missing or unreadable
        // path fails before the group is touched.
        var image = await File.ReadAllBytesAsync(avatarFilePath, cancellationToken);
        await AnnounceGroupChangeAsync(conversationId, await _socket.UpdateGroupAvatarAsync(conversationId, image, cancellationToken), cancellationToken);
    }

    public async Task SetGroupAccessAsync(string conversationId, bool attributesAdminsOnly, bool addMembersAdminsOnly, CancellationToken cancellationToken = default)
    {
        await RequireAccountAsync(cancellationToken);
        await AnnounceGroupChangeAsync(conversationId,
            await _socket.SetGroupAccessAsync(conversationId, attributesAdminsOnly, addMembersAdminsOnly, cancellationToken), cancellationToken);
    }

    public async Task AddGroupMembersAsync(string conversationId, IReadOnlyList<string> memberServiceIds, CancellationToken cancellationToken = default)
    {
        await RequireAccountAsync(cancellationToken);
        await AnnounceGroupChangeAsync(conversationId, await _socket.AddGroupMembersAsync(conversationId, memberServiceIds, cancellationToken), cancellationToken);
    }

    /// <summary>移除成员；移除的是自己时就是退群。被移除的人也收到这次变更。</summary>
    public async Task RemoveGroupMemberAsync(string conversationId, string memberServiceId, CancellationToken cancellationToken = default)
    {
        var (account, _) = await RequireAccountAsync(cancellationToken);
        var result = await _socket.RemoveGroupMemberAsync(conversationId, memberServiceId, cancellationToken);
        // The copy replaces ExtraDestinations with the trimmed removed member. That way they still
        // receive the change even if the refreshed member list no longer contains them.
        await AnnounceGroupChangeAsync(conversationId, result with { ExtraDestinations = [memberServiceId.Trim()] }, cancellationToken);
        // 退群：本地成员表里去掉自己（服务器已不让自己读这个群）
        if (string.Equals(memberServiceId.Trim(), account.Aci, StringComparison.OrdinalIgnoreCase))
        {
            // The rows are re-read after the announcement and rewritten without our own entry,
            // stamped with the revision the removal produced.
            var rows = await _store.ListGroupMembersDetailedAsync(conversationId, cancellationToken);
            await _store.ReplaceGroupMembersAsync(conversationId,
                rows.Where(r => !string.Equals(r.ServiceId, account.Aci, StringComparison.OrdinalIgnoreCase)).ToList(), result.Revision, cancellationToken);
        }
    }

    public async Task SetGroupMemberAdminAsync(string conversationId, string memberServiceId, bool isAdmin, CancellationToken cancellationToken = default)
    {
        await RequireAccountAsync(cancellationToken);
        await AnnounceGroupChangeAsync(conversationId,
            await _socket.SetGroupMemberAdminAsync(conversationId, memberServiceId, isAdmin, cancellationToken), cancellationToken);
    }

    public async Task SetGroupInviteLinkAsync(string conversationId, bool enabled, bool requireAdminApproval, CancellationToken cancellationToken = default)
    {
        await RequireAccountAsync(cancellationToken);
        await AnnounceGroupChangeAsync(conversationId,
            await _socket.SetGroupInviteLinkAsync(conversationId, enabled, requireAdminApproval, false, cancellationToken), cancellationToken);
    }

    public async Task ResetGroupInviteLinkAsync(string conversationId, CancellationToken cancellationToken = default)
    {
        await RequireAccountAsync(cancellationToken);
        await AnnounceGroupChangeAsync(conversationId, await _socket.ResetGroupInviteLinkAsync(conversationId, cancellationToken), cancellationToken);
    }

    public async Task<GroupJoinPreview> PreviewGroupInviteLinkAsync(string url, CancellationToken cancellationToken = default)
    {
        await RequireAccountAsync(cancellationToken);
        // Previewing changes no membership, so there is nothing to announce.
        return await _socket.PreviewGroupInviteLinkAsync(url, cancellationToken);
    }

    /// <summary>凭邀请链接加入（要审批时是申请，等管理员加入）；加入后拉群状态并告诉其他成员。</summary>
    public async Task<Conversation> JoinGroupInviteLinkAsync(string url, CancellationToken cancellationToken = default)
    {
        await RequireAccountAsync(cancellationToken);
        var outcome = await _socket.JoinGroupInviteLinkAsync(url, cancellationToken);
        // An announcement is sent only when the join produced a group change. Otherwise members
        // are not messaged.
        if (outcome.Change is not null)
            await AnnounceGroupChangeAsync(outcome.Conversation.Id, outcome.Change, cancellationToken);
        // Returns the stored conversation, which the join or refresh may have updated. It falls
        // back to the outcome's own conversation if the store has none.
        return await _store.GetConversationAsync(outcome.Conversation.Id, cancellationToken) ?? outcome.Conversation;
    }

    public async Task TerminateGroupAsync(string conversationId, CancellationToken cancellationToken = default)
    {
        await RequireAccountAsync(cancellationToken);
        await AnnounceGroupChangeAsync(conversationId, await _socket.TerminateGroupAsync(conversationId, cancellationToken), cancellationToken);
    }

    public async Task SetGroupMemberLabelAsync(string conversationId, string label, CancellationToken cancellationToken = default)
    {
        await RequireAccountAsync(cancellationToken);
        await AnnounceGroupChangeAsync(conversationId, await _socket.SetGroupMemberLabelAsync(conversationId, label, cancellationToken), cancellationToken);
    }

    /// <summary>服务器接受了变更：刷新本地群状态，再把 GroupContextV2（revision + GroupChange）发给成员与额外的收件人，同步副本给自己的其它设备。</summary>
    private async Task AnnounceGroupChangeAsync(string conversationId, GroupChangeResult change, CancellationToken ct)
    {
        // 退群后服务器不再让自己读这个群（403）：用本地还记着的成员
        try { await _socket.RefreshGroupAsync(conversationId, true, ct); }
        catch (SignalApiException ex) when (ex.StatusCode == 403) { }
        // If the group is not in the store, or its ServiceId does not parse as a master key, the
        // method returns quietly. The server change stays applied, but nobody is told.
        var group = await _store.GetConversationAsync(conversationId, ct);
        if (group is null || !GroupV2Native.TryParseMasterKey(group.ServiceId, out var masterKey))
            return;
        // One timestamp is shared by the DataMessage, the group send and the sync copy, so all
        // copies name the same message.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var data = new DataMessage
        {
            Timestamp = (ulong)now,
            GroupV2 = new GroupContextV2
            {
                MasterKey = ByteString.CopyFrom(masterKey),
                Revision = change.Revision,
                GroupChange = ByteString.CopyFrom(change.GroupChangeBytes),
            },
        };
        // Members and extras are simply concatenated. Our own ACI and duplicates are filtered out
        // inside SendGroupContentAsync.
        var recipients = (await _store.ListGroupMembersAsync(conversationId, ct)).Concat(change.ExtraDestinations);
        await SendGroupContentAsync(group, recipients, new Content { DataMessage = data }.ToByteArray(), now, ct);
        // The account is fetched again only to learn our own ACI for the sync copy. A failed sync
        // becomes an error event in SendSyncAsync rather than an exception.
        var (account, _) = await RequireAccountAsync(ct);
        await SendSyncAsync(account.Aci, new SyncMessage { Sent = new SyncMessage.Types.Sent { Timestamp = (ulong)now, Message = data } }, now, ct);
    }

    /// <summary>
    /// 发一条 DataMessage（或装着它的 <paramref name="content"/>，如 EditMessage）：群会话在 DataMessage 上带 GroupContextV2 走发送者密钥，其它发给对方。
    /// </summary>
    private async Task SendDataMessageAsync(Conversation? conversation, string recipientServiceId, DataMessage data, long timestamp, CancellationToken ct,
        Content? content = null)
    {
        // The GroupV2 field set below reaches the wire because content is serialized after that
        // assignment. In the default case content holds this same data object.
        content ??= new Content { DataMessage = data };
        // Non-group conversations, and groups whose ServiceId is not a parsable master key, go out
        // as a 1:1 send to recipientServiceId.
        if (conversation is not { IsGroup: true } || !GroupV2Native.TryParseMasterKey(conversation.ServiceId, out var masterKey))
        {
            await SendContentAsync(recipientServiceId, content.ToByteArray(), timestamp, true, false, ct);
            return;
        }

        // The revision comes from the store, not from the server. Unlike an announcement, no
        // GroupChange bytes are attached.
        data.GroupV2 = new GroupContextV2
        {
            MasterKey = ByteString.CopyFrom(masterKey),
            Revision = await _store.GetGroupRevisionAsync(conversation.Id, ct),
        };
        // For groups, recipientServiceId is not used; the message goes to every stored member.
        await SendGroupContentAsync(conversation, await _store.ListGroupMembersAsync(conversation.Id, ct),
            content.ToByteArray(), timestamp, ct);
    }

    /// <summary>
    /// 发送者密钥群发：群的 distributionId 没有时新建；还没拿到本机发送者密钥的成员先经 1:1 会话收到 SKDM；
    /// 正文用发送者密钥加密一次，再为每个成员的每台设备密封（发送者证书）后发出，409/410 照 1:1 的修法。
    /// </summary>
    private async Task SendGroupContentAsync(Conversation group, IEnumerable<string> recipients, byte[] content, long timestamp, CancellationToken ct,
        bool story = false)
    {
        // The protocol must implement IGroupSenderKeyProtocol. If it does not, the method throws
        // before anything is sent.
        var (account, protocol) = await RequireAccountAsync(ct);
        if (protocol is not IGroupSenderKeyProtocol senderKeys)
            throw new NotSupportedException("协议实现不支持发送者密钥。");
        var certificate = await _store.LoadSenderCertificateAsync(ct);
        // A null or empty stored certificate triggers a REST fetch. An empty fetch throws. A good
        // certificate is saved so later sends skip the fetch.
        if (certificate is not { Length: > 0 })
        {
            // 连上后后台拉的证书还没到（或没拉成）：现在拉
            certificate = await _rest.GetSenderCertificateAsync(ct);
            if (certificate is not { Length: > 0 })
                throw new InvalidOperationException("没有发送者证书，不能发群消息。");
            await _store.SaveSenderCertificateAsync(certificate, ct);
        }

        var distributionId = await _store.GetGroupSenderDistributionIdAsync(group.Id, ct);
        // A distribution id of any length other than 16 (a Guid's size) is replaced by a fresh
        // Guid and saved. The per-member shared check below is asked per distributionId, so a new
        // id is checked afresh for each member.
        if (distributionId is not { Length: 16 })
        {
            distributionId = Guid.NewGuid().ToByteArray();
            await _store.SaveGroupSenderDistributionIdAsync(group.Id, distributionId, ct);
        }

        // The SKDM is built on every call, even if no member needs it. The padded content is
        // encrypted once, and the same ciphertext is later sealed for each device.
        var skdm = await senderKeys.CreateDistributionMessageAsync(distributionId, ct);
        var message = await senderKeys.EncryptGroupMessageAsync(distributionId, MessagePadding.Pad(content), ct);
        // groupId is null when the master key does not parse. It is passed unchanged into sealing.
        var groupId = GroupV2Native.TryParseMasterKey(group.ServiceId, out var masterKey) ? GroupV2Native.TryGetGroupIdentifier(masterKey) : null;
        // Our own ACI is removed and duplicates are collapsed case-insensitively. For example,
        // members [A, a, Self] plus extra [A] give a single send to A. ToList fixes the set before
        // the awaits in the loop.
        foreach (var member in recipients.Where(m => !string.Equals(m, account.Aci, StringComparison.OrdinalIgnoreCase))
                     .Distinct(StringComparer.OrdinalIgnoreCase).ToList())
        {
            // The SKDM goes out as ordinary 1:1 content before the group message. The member is
            // marked only after that send returns, so if the send throws, the SKDM is retried on
            // the next group send.
            if (!await _store.HasSharedSenderKeyAsync(group.Id, member, distributionId, ct))
            {
                await SendContentAsync(member, new Content { SenderKeyDistributionMessage = ByteString.CopyFrom(skdm) }.ToByteArray(),
                    timestamp, false, false, ct);
                await _store.MarkSenderKeySharedAsync(group.Id, member, distributionId, ct);
            }

            // SendContentAsync receives a per-device callback. Each of the member's devices gets
            // the shared sender-key ciphertext sealed with the sender certificate, and the story
            // flag is passed through.
            await SendContentAsync(member, content, timestamp, true, false, ct,
                device => senderKeys.SealSenderKeyAsync(member, device, message, certificate, groupId, ct), story);
        }
    }
}
