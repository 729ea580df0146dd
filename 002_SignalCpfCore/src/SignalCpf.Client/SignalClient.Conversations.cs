/*
 * Conversation-level operations: listing, note-to-self and group creation, deleting and clearing,
 * and per-conversation settings. Most setters go through ChangeConversationAsync, which waits for
 * readiness, applies one store change and emits ConversationUpdated; for settings flagged for
 * sync, it also starts a background push of conversation attributes to the storage service. A
 * disappearing-timer change is also sent to the 1:1 peer and mirrored to the account's own
 * devices. SweepExpiredAsync runs a one-second loop that deletes expired messages, stories and
 * call history, emits events for each, and rewrites the preview of any conversation whose shown
 * message expired.
 */
using Belvevio;
using Google.Protobuf;
using SignalCpf.Client.Handlers;
using SignalCpf.Core.Models;

namespace SignalCpf.Client;

public sealed partial class SignalClient
{
    public async Task<IReadOnlyList<Conversation>> ListConversationsAsync(int limit = 50, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        return await _store.ListConversationsAsync(limit, cancellationToken);
    }

    public async Task<Conversation> EnsureNoteToSelfAsync(CancellationToken cancellationToken = default)
    {
        var (account, _) = await RequireAccountAsync(cancellationToken);
        // Creates the note-to-self conversation if it is missing. It is keyed by the account's own
        // ACI, which is why it is read back by that id.
        await _store.EnsureNoteToSelfAsync(account.Aci, cancellationToken);
        return await _store.GetConversationAsync(account.Aci, cancellationToken);
    }

    public async Task<Conversation> CreateGroupConversationAsync(string title, IReadOnlyList<string> memberServiceIds,
        CancellationToken cancellationToken = default)
    {
        await RequireAccountAsync(cancellationToken);
        // The group is created through the socket layer and then announced with an empty change
        // record. The stored conversation is returned when present, otherwise the one the socket
        // returned.
        var group = await _socket.CreateGroupV2Async(title, memberServiceIds, cancellationToken);
        await AnnounceGroupChangeAsync(group.Id, new([], 0, false, []), cancellationToken);
        return await _store.GetConversationAsync(group.Id, cancellationToken) ?? group;
    }

    public async Task DeleteConversationAsync(string conversationId, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        await _store.DeleteConversationAsync(conversationId, cancellationToken);
    }

    public async Task ClearConversationMessagesAsync(string conversationId, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        await _store.ClearConversationMessagesAsync(conversationId, cancellationToken);
        // Emitted after clearing, so the list picks up the emptied conversation.
        await EmitConversationAsync(conversationId, cancellationToken);
    }

    /// <summary>
    /// Pinned, marked-unread, mention, hidden, story, archived, mute and blocked changes pass true
    /// and are pushed to the storage service. Unread count, message request and draft pass false
    /// and stay local.
    /// </summary>
    public Task SetConversationPinnedAsync(string conversationId, bool pinned, CancellationToken cancellationToken = default) =>
        ChangeConversationAsync(conversationId, () => _store.SetConversationPinnedAsync(conversationId, pinned, cancellationToken), true, cancellationToken);

    /// <summary>标记已读是把未读数设为 0。</summary>
    public Task SetConversationUnreadAsync(string conversationId, int unreadCount, CancellationToken cancellationToken = default) =>
        ChangeConversationAsync(conversationId, () => _store.SetConversationUnreadAsync(conversationId, unreadCount, cancellationToken), false, cancellationToken);

    public Task SetConversationMarkedUnreadAsync(string conversationId, bool markedUnread, CancellationToken cancellationToken = default) =>
        ChangeConversationAsync(conversationId, () => _store.SetConversationMarkedUnreadAsync(conversationId, markedUnread, cancellationToken), true, cancellationToken);

    public Task SetConversationDontNotifyMentionsAsync(string conversationId, bool enabled, CancellationToken cancellationToken = default) =>
        ChangeConversationAsync(conversationId, () => _store.SetConversationDontNotifyMentionsAsync(conversationId, enabled, cancellationToken), true, cancellationToken);

    public Task SetConversationHiddenAsync(string conversationId, bool hidden, CancellationToken cancellationToken = default) =>
        ChangeConversationAsync(conversationId, () => _store.SetConversationHiddenAsync(conversationId, hidden, cancellationToken), true, cancellationToken);

    public Task SetConversationHideStoryAsync(string conversationId, bool hideStory, CancellationToken cancellationToken = default) =>
        ChangeConversationAsync(conversationId, () => _store.SetConversationHideStoryAsync(conversationId, hideStory, cancellationToken), true, cancellationToken);

    public Task SetConversationArchivedAsync(string conversationId, bool archived, CancellationToken cancellationToken = default) =>
        ChangeConversationAsync(conversationId, () => _store.SetConversationArchivedAsync(conversationId, archived, cancellationToken), true, cancellationToken);

    /// <summary>
    /// mutedUntilMs is stored as given, in Unix milliseconds.
    /// </summary>
    public Task SetConversationMutedUntilAsync(string conversationId, long mutedUntilMs, CancellationToken cancellationToken = default) =>
        ChangeConversationAsync(conversationId, () => _store.SetConversationMutedUntilAsync(conversationId, mutedUntilMs, cancellationToken), true, cancellationToken);

    public Task SetConversationBlockedAsync(string conversationId, bool blocked, CancellationToken cancellationToken = default) =>
        ChangeConversationAsync(conversationId, () => _store.SetConversationBlockedAsync(conversationId, blocked, cancellationToken), true, cancellationToken);

    public Task SetConversationMessageRequestAsync(string conversationId, bool pending, CancellationToken cancellationToken = default) =>
        ChangeConversationAsync(conversationId, () => _store.SetConversationMessageRequestAsync(conversationId, pending, cancellationToken), false, cancellationToken);

    public Task SaveDraftAsync(string conversationId, string? draft, CancellationToken cancellationToken = default,
        IReadOnlyList<MessageTextStyle>? textStyles = null) =>
        ChangeConversationAsync(conversationId,
            () => _store.SetConversationDraftAsync(conversationId, draft, cancellationToken, textStyles!), false, cancellationToken);

    /// <summary>改会话的消失时间，并告诉对方（DataMessage 的 EXPIRATION_TIMER_UPDATE）。</summary>
    public async Task SetExpireTimerAsync(string conversationId, int expireTimerSeconds, CancellationToken cancellationToken = default)
    {
        var ct = cancellationToken;
        var (account, _) = await RequireAccountAsync(ct);
        // The timer is stored and emitted even for groups. Only 1:1 conversations go on to send
        // the update.
        await _store.SetConversationExpireTimerAsync(conversationId, expireTimerSeconds, ct);
        var conversation = await _store.GetConversationAsync(conversationId, ct);
        if (conversation is not null)
            await _state.EmitAsync(new SidecarEvent.ConversationUpdated(conversation), ct);
        // A missing conversation or a group stops here, after the local change.
        if (conversation is null || conversation.IsGroup)
            return;

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A bare DataMessage holding only the flag, timer and timestamp. The same object goes to
        // the peer and, inside the Sent sync, to own devices, so both apply the same timer.
        var data = new DataMessage
        {
            Flags = (uint)DataMessage.Types.Flags.ExpirationTimerUpdate,
            ExpireTimer = (uint)expireTimerSeconds,
            Timestamp = (ulong)now,
        };
        await SendContentAsync(conversation.ServiceId, new Content { DataMessage = data }.ToByteArray(), now, true, false, ct);
        await SendSyncAsync(account.Aci, new SyncMessage
        {
            Sent = new SyncMessage.Types.Sent { DestinationServiceId = conversation.ServiceId, Timestamp = (ulong)now, Message = data },
        }, now, ct);
    }

    /// <summary>
    /// 限时消息到时删掉：客户端在用时每秒清一次到期的消息、动态与通话记录。删掉的消息以 MessageUpdated 报给打开着的线程，
    /// 最后一条被删的会话换上剩下的最新一条作预览，以 ConversationUpdated 报给列表。
    /// </summary>
    private async Task SweepExpiredAsync(CancellationToken ct)
    {
        // One tick per second. PeriodicTimer does not queue missed ticks, so a slow sweep is not
        // followed by a burst of catch-up sweeps.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                // The inner catch keeps the loop running after a failed sweep. Cancellation passes
                // through it and ends the loop at the outer catch.
                try
                {
                    var expired = await _store.DeleteExpiredMessagesAsync(ct);
                    foreach (var message in expired)
                        await _state.EmitAsync(new SidecarEvent.MessageUpdated(message), ct);
                    // Each conversation that lost messages is handled once, however many of its
                    // messages expired.
                    foreach (var group in expired.GroupBy(m => m.ConversationId))
                    {
                        var conversation = await _store.GetConversationAsync(group.Key, ct);
                        var latest = (await _store.GetMessagesAsync(group.Key, 1, ct)).FirstOrDefault();
                        // Skipped when the newest remaining message is newer than every deleted
                        // one, since the preview did not show a deleted message. Deleted at 100
                        // and 200 with the latest at 300: skipped. Latest at 150: rewritten. With
                        // nothing left, latest is null, the comparison is false and the preview
                        // becomes empty.
                        if (conversation is null || latest?.SentAtMs > group.Max(m => m.SentAtMs))
                            continue;
                        await _store.UpsertConversationAsync(conversation with
                        {
                            LastMessagePreview = latest is null ? "" : AttachmentPipeline.Preview(latest.Body, latest.Attachments ?? []),
                        }, ct);
                        await EmitConversationAsync(group.Key, ct);
                    }
                    // Story and call-history events are emitted only when at least one row was
                    // deleted.
                    if (await _store.DeleteExpiredStoriesAsync(ct) > 0)
                        await _state.EmitAsync(new SidecarEvent.StoriesChanged(), ct);
                    if (await _store.DeleteExpiredCallHistoryAsync(ct) > 0)
                        await _state.EmitAsync(new SidecarEvent.CallHistoryChanged(), ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // 存储一时打不开：下一秒再清
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public async Task<IReadOnlyList<ContactInfo>> ListConversationMembersAsync(string conversationId, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        // Members come as service ids from the store and are matched to contacts below.
        var members = await _store.ListGroupMembersAsync(conversationId, cancellationToken);
        var contacts = await _store.ListContactsAsync(cancellationToken);
        return members.Select(id =>
        {
            // Matching ignores case. A member with no contact row gets empty strings, a null
            // avatar and null nickname and username.
            var contact = contacts.FirstOrDefault(c => string.Equals(c.ServiceId, id, StringComparison.OrdinalIgnoreCase));
            return new ContactInfo(id, contact?.Number ?? "", contact?.ProfileName ?? "", contact?.About ?? "",
                contact?.AvatarPath, contact?.Nickname, null, contact?.Username);
        }).ToList();
    }

    public async Task<IReadOnlyList<AttachmentInfo>> ListConversationMediaAsync(string conversationId, int limit = 80,
        CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        return await _store.ListConversationMediaAsync(conversationId, limit, cancellationToken);
    }

    /// <summary>改存储里的会话，发 ConversationUpdated；<paramref name="pushStorage"/> 时把会话属性推到存储服务（其它设备随之更新）。</summary>
    private async Task ChangeConversationAsync(string conversationId, Func<Task> change, bool pushStorage, CancellationToken ct)
    {
        // Order matters: readiness first, then the store change, then the event, so listeners read
        // the updated row.
        await EnsureReadyAsync(ct);
        await change();
        await EmitConversationAsync(conversationId, ct);
        // Pushes only while an account is signed in. The push runs unawaited with
        // CancellationToken.None, so the caller's token cannot cancel it and its failures never
        // reach the caller.
        if (pushStorage && _state.Snapshot().Account is not null)
            _ = AfterStoragePushAsync(() => _socket.PushConversationAttributesAsync(conversationId, CancellationToken.None), CancellationToken.None);
    }

    private async Task EmitConversationAsync(string conversationId, CancellationToken ct)
    {
        // A conversation missing from the store emits nothing.
        var conversation = await _store.GetConversationAsync(conversationId, ct);
        if (conversation is not null)
            await _state.EmitAsync(new SidecarEvent.ConversationUpdated(conversation), ct);
    }
}
