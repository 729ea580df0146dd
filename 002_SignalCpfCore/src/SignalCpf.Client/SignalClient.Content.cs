/*
 * Builds and sends message content: reactions, edits, deletes, mentions and text styles, polls and
 * shared contacts. Every outgoing DataMessage starts from NewDataMessage and then takes one of two
 * paths. Content that becomes a new local message (poll creation, shared contact) goes through
 * SendNewMessageAsync, which stores the message as pending, updates the conversation and emits it
 * before sending, then marks it Sent or Failed. Content that changes an existing message goes
 * through SendToConversationAsync first; only after a successful send is the local message updated
 * and a MessageUpdated event emitted. Both paths send a SyncMessage.Sent copy to the account's own
 * ACI.
 */
using Belvevio;
using Google.Protobuf;
using SignalCpf.Client.Handlers;
using SignalCpf.Core.Abstractions;
using SignalCpf.Core.Models;
using SignalCpf.Core.Util;
using SignalCpf.Net.Crypto;
using SignalCpf.Storage;

namespace SignalCpf.Client;

/// <summary>
/// 消息内容：附件（图片、文件、语音，加密上传到 CDN）、引用、提及、反应、编辑、删除、一次性查看、投票、分享联系人。
/// 都是一条 DataMessage（或 EditMessage）发给对方每台设备，再以 SyncMessage.Sent 发给自己的其它设备；对方由 MessageSocketHandler 解析。
/// </summary>
public sealed partial class SignalClient : IMessageCommands
{
    /// <summary>新的 DataMessage：时间戳、自己的 profile key、会话的限时。</summary>
    private static DataMessage NewDataMessage(AccountCredentials account, Conversation? conversation, long now)
    {
        // The timestamp is the send time in milliseconds. Later reactions, edits, deletes and
        // votes point back at a message through this value as TargetSentTimestamp. The profile key
        // is attached only when exactly 32 bytes long. The expire timer is set only when a
        // conversation exists with a positive timer.
        var data = new DataMessage { Timestamp = (ulong)now };
        if (account.ProfileKey is { Length: 32 })
            data.ProfileKey = ByteString.CopyFrom(account.ProfileKey);
        if (conversation?.ExpireTimerSeconds > 0)
            data.ExpireTimer = (uint)conversation.ExpireTimerSeconds;
        return data;
    }

    /// <summary>
    /// 存下本地的外发消息并发出 <paramref name="data"/>：失败时标为 Failed 再抛出，成功标为 Sent，并把同步副本发给自己的其它设备。
    /// </summary>
    private async Task<ChatMessage> SendNewMessageAsync(string conversationId, string recipientServiceId, Conversation? conversation,
        DataMessage data, ChatMessage message, string preview, CancellationToken ct)
    {
        var (account, _) = await RequireAccountAsync(ct);
        var now = message.SentAtMs;
        // The message is stored, the conversation preview updated and the message emitted before
        // sending, so it shows as pending while the send runs.
        await _store.AddMessageAsync(message, ct);
        await UpsertOutgoingConversationAsync(conversationId, recipientServiceId, conversation, preview, now, ct);
        await _state.EmitAsync(new SidecarEvent.MessageReceived(message), ct);
        try
        {
            // Cancellation is not caught, so a cancelled send leaves the stored status untouched.
            // Any other failure marks the message Failed, emits that status and rethrows, and no
            // sync copy is sent.
            await SendDataMessageAsync(conversation, recipientServiceId, data, now, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            message = message with { Status = MessageStatus.Failed };
            await _store.UpdateMessageAsync(message, ct);
            await _state.EmitAsync(new SidecarEvent.MessageStatusChanged(conversationId, message.Id, message.Status), ct);
            throw;
        }
        // When the store's upgrade returns null, the event still reports Sent, built from a local
        // copy of the message.
        message = await _store.TryUpgradeMessageStatusAsync(message.Id, MessageStatus.Sent, ct) ?? message with { Status = MessageStatus.Sent };
        await _state.EmitAsync(new SidecarEvent.MessageStatusChanged(conversationId, message.Id, message.Status), ct);

        // The sync copy carries the same DataMessage and timestamp. When a timer is set, its
        // expiration start is this send time.
        var sent = new SyncMessage.Types.Sent { DestinationServiceId = recipientServiceId, Timestamp = (ulong)now, Message = data };
        if (data.ExpireTimer > 0)
            sent.ExpirationStartTimestamp = (ulong)now;
        await SendSyncAsync(account.Aci, new SyncMessage { Sent = sent }, now, ct);
        // Re-read so the caller gets the stored form; the local copy is returned only if the read
        // returns null.
        return (await _store.GetMessageAsync(message.Id, ct)) ?? message;
    }

    /// <summary>反应、删除、投票票等不另成一行的 DataMessage（或 EditMessage）：发给会话的对方，再同步给自己的其它设备。</summary>
    private async Task SendToConversationAsync(Conversation conversation, Content content, long now, CancellationToken ct)
    {
        var (account, _) = await RequireAccountAsync(ct);
        // The recipient always gets the DataMessage, or the EditMessage's inner DataMessage,
        // together with the full Content. The sync copy uses the EditMessage when present and the
        // plain DataMessage otherwise.
        await SendDataMessageAsync(conversation, conversation.ServiceId, content.DataMessage ?? content.EditMessage.DataMessage, now, ct, content);
        var sent = new SyncMessage.Types.Sent { DestinationServiceId = conversation.ServiceId, Timestamp = (ulong)now };
        if (content.EditMessage is not null)
            sent.EditMessage = content.EditMessage;
        else
            sent.Message = content.DataMessage;
        await SendSyncAsync(account.Aci, new SyncMessage { Sent = sent }, now, ct);
    }

    private async Task<(ChatMessage Message, Conversation Conversation)> RequireMessageAsync(string conversationId, string messageId, CancellationToken ct)
    {
        var message = await _store.GetMessageAsync(messageId, ct);
        // The message must exist and belong to this conversation (ordinal compare), so a message
        // id from another conversation is refused. The conversation must also exist.
        if (message is null || !string.Equals(message.ConversationId, conversationId, StringComparison.Ordinal))
            throw new InvalidOperationException("找不到这条消息。");
        var conversation = await _store.GetConversationAsync(conversationId, ct)
            ?? throw new InvalidOperationException("找不到这个会话。");
        return (message, conversation);
    }

    /// <summary>发消息作者的 ACI：自己发的是本账号。</summary>
    private static string AuthorOf(ChatMessage message, AccountCredentials account) =>
        message.IsOutgoing ? account.Aci : message.SenderServiceId;

    // ---------- 反应、编辑、删除 ----------

    /// <summary>emoji 为空时撤回自己的反应。</summary>
    public async Task SendReactionAsync(string conversationId, string messageId, string emoji, CancellationToken cancellationToken = default)
    {
        var ct = cancellationToken;
        var (account, _) = await RequireAccountAsync(ct);
        var (message, conversation) = await RequireMessageAsync(conversationId, messageId, ct);
        if (message.IsDeleted)
            throw new InvalidOperationException("消息已删除，不能再加反应。");
        var author = AuthorOf(message, account);
        // A blank emoji means removal. The removal then names the emoji of the account's own
        // existing reaction, or an empty string if none is found.
        var remove = string.IsNullOrWhiteSpace(emoji);
        // The target is identified by its author's ACI, both as text and as 16 UUID bytes, plus
        // its original send timestamp.
        var reaction = new DataMessage.Types.Reaction
        {
            Emoji = remove ? message.Reactions?.FirstOrDefault(r => string.Equals(r.AuthorServiceId, account.Aci, StringComparison.OrdinalIgnoreCase))?.Emoji ?? "" : emoji,
            Remove = remove,
            TargetAuthorAci = author,
            TargetSentTimestamp = (ulong)message.SentAtMs,
            TargetAuthorAciBinary = ByteString.CopyFrom(AciBytes.ToUuidBytes(author)),
        };
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var data = NewDataMessage(account, conversation, now);
        data.Reaction = reaction;
        // Sending comes before the local change, so a failed send leaves local reactions as they
        // were.
        await SendToConversationAsync(conversation, new Content { DataMessage = data }, now, ct);

        // Local reactions are keyed by message and own ACI, so a new emoji replaces the account's
        // previous one.
        if (remove)
            await _store.RemoveReactionAsync(message.Id, account.Aci, ct);
        else
            await _store.UpsertReactionAsync(message.Id, account.Aci, emoji, ct);
        if (await _store.GetMessageAsync(message.Id, ct) is { } updated)
            await _state.EmitAsync(new SidecarEvent.MessageUpdated(updated), ct);
    }

    /// <summary>改自己发出的文字：EditMessage 指向原消息的发送时间戳。已删除的消息不能编辑。</summary>
    public async Task<ChatMessage> EditMessageAsync(string conversationId, string messageId, string body,
        CancellationToken cancellationToken = default, IReadOnlyList<MessageTextStyle>? textStyles = null)
    {
        var ct = cancellationToken;
        var (account, _) = await RequireAccountAsync(ct);
        var (message, conversation) = await RequireMessageAsync(conversationId, messageId, ct);
        if (message.IsDeleted)
            throw new InvalidOperationException("消息已删除，不能编辑。");
        if (!message.IsOutgoing)
            throw new InvalidOperationException("只能编辑自己发出的消息。");

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var data = NewDataMessage(account, conversation, now);
        // Mentions are re-encoded from the new body; the old mentions are not reused.
        var (wire, mentions) = await EncodeMentionsAsync(conversation, account, body, ct);
        data.Body = wire;
        AddBodyRanges(data, mentions, textStyles);
        // The target is always the original SentAtMs, which the update below leaves unchanged, so
        // every later edit points at the first message.
        var edit = new EditMessage { TargetSentTimestamp = (ulong)message.SentAtMs, DataMessage = data };
        await SendToConversationAsync(conversation, new Content { EditMessage = edit }, now, ct);

        // An empty or null style list is stored as null. The stored copy is then re-read before
        // the event is emitted.
        var updated = message with
        {
            Body = wire,
            EditedAtMs = now,
            Mentions = mentions,
            TextStyles = textStyles is { Count: > 0 } ? textStyles : null,
        };
        await _store.UpdateMessageAsync(updated, ct);
        updated = await _store.GetMessageAsync(message.Id, ct) ?? updated;
        await _state.EmitAsync(new SidecarEvent.MessageUpdated(updated), ct);
        return updated;
    }

    /// <summary>
    /// 自己发出的消息为所有人删除（DataMessage.Delete）；群管理员删别人的消息也为所有人删（AdminDelete）；其它只在本机删。
    /// </summary>
    public async Task DeleteMessageAsync(string conversationId, string messageId, CancellationToken cancellationToken = default)
    {
        var ct = cancellationToken;
        var (account, _) = await RequireAccountAsync(ct);
        var (message, conversation) = await RequireMessageAsync(conversationId, messageId, ct);
        // An already deleted message returns at once, with no network call.
        if (message.IsDeleted)
            return;
        // Own messages are deleted for everyone by target timestamp alone, since the author is the
        // sender.
        if (message.IsOutgoing)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var data = NewDataMessage(account, conversation, now);
            data.Delete = new DataMessage.Types.Delete { TargetSentTimestamp = (ulong)message.SentAtMs };
            await SendToConversationAsync(conversation, new Content { DataMessage = data }, now, ct);
        }
        else if (conversation.IsGroup && (await _store.ListGroupMembersDetailedAsync(conversationId, ct))
                     .Any(m => m.IsAdministrator && string.Equals(m.ServiceId, account.Aci, StringComparison.OrdinalIgnoreCase)))
        {
            // Deleting someone else's message needs the target author's ACI bytes as well as the
            // timestamp.
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var data = NewDataMessage(account, conversation, now);
            data.AdminDelete = new DataMessage.Types.AdminDelete
            {
                TargetAuthorAciBinary = ByteString.CopyFrom(AciBytes.ToUuidBytes(message.SenderServiceId)),
                TargetSentTimestamp = (ulong)message.SentAtMs,
            };
            await SendToConversationAsync(conversation, new Content { DataMessage = data }, now, ct);
        }
        // Reached in every branch: the local copy is blanked, with body emptied and attachments,
        // quote and link preview cleared. A received message deleted by a non-admin is only
        // changed locally.
        var deleted = message with { Body = "", IsDeleted = true, Attachments = null, Quote = null, LinkPreview = null };
        await _store.UpdateMessageAsync(deleted, ct);
        await _state.EmitAsync(new SidecarEvent.MessageUpdated(await _store.GetMessageAsync(message.Id, ct) ?? deleted), ct);
    }

    // ---------- 提及与样式 ----------

    /// <summary>正文里的 @名字 或 @ACI（会话里的人）换成 U+FFFC 与提及范围。</summary>
    private async Task<(string Wire, IReadOnlyList<MessageMention> Mentions)> EncodeMentionsAsync(
        Conversation? conversation, AccountCredentials account, string body, CancellationToken ct)
    {
        // With no conversation or no '@' in the body, the text is returned unchanged with no
        // mentions.
        if (conversation is null || !body.Contains('@'))
            return (body, []);
        var members = new List<(string Aci, string Name)>();
        // 群里能提及的是群成员；1:1 是对方和自己
        IReadOnlyList<string> candidates = conversation.IsGroup
            ? await _store.ListGroupMembersAsync(conversation.Id, ct)
            : [conversation.ServiceId, account.Aci];
        // Each candidate's name is the contact display name. Without one it is empty for the
        // account itself and for any group member, and the conversation title for the 1:1 party.
        // For example, in a 1:1 chat titled "Bob" with no stored contact, the other party matches
        // as "Bob" and self as "".
        foreach (var aci in candidates)
        {
            var contact = await _store.GetContactAsync(aci, ct);
            members.Add((aci, contact?.DisplayName ?? (aci == account.Aci || conversation.IsGroup ? "" : conversation.Title) ?? ""));
        }
        // MentionCodec.Encode does the replacement and returns the positions of the mentions.
        return MentionCodec.Encode(body, members);
    }

    private static void AddBodyRanges(DataMessage data, IReadOnlyList<MessageMention> mentions, IReadOnlyList<MessageTextStyle>? textStyles)
    {
        // Mention ranges are added before style ranges; start and length are cast to uint.
        foreach (var m in mentions)
            data.BodyRanges.Add(new BodyRange
            {
                Start = (uint)m.Start,
                Length = (uint)m.Length,
                MentionAci = m.Aci,
            });
        // A null style list adds nothing; any unlisted style kind maps to Style.None.
        foreach (var style in textStyles ?? [])
            data.BodyRanges.Add(new BodyRange
            {
                Start = (uint)style.Start,
                Length = (uint)style.Length,
                Style = style.Kind switch
                {
                    MessageTextStyleKind.Bold => BodyRange.Types.Style.Bold,
                    MessageTextStyleKind.Italic => BodyRange.Types.Style.Italic,
                    MessageTextStyleKind.Spoiler => BodyRange.Types.Style.Spoiler,
                    MessageTextStyleKind.Strikethrough => BodyRange.Types.Style.Strikethrough,
                    MessageTextStyleKind.Monospace => BodyRange.Types.Style.Monospace,
                    _ => BodyRange.Types.Style.None,
                },
            });
    }

    // ---------- 投票 ----------

    public async Task<ChatMessage> SendPollCreateAsync(string conversationId, string recipientServiceId, string question,
        IReadOnlyList<string> options, bool allowMultiple, CancellationToken cancellationToken = default)
    {
        var ct = cancellationToken;
        // The poll is built first from the question, the multi-select flag and the options, before
        // the account is checked.
        var poll = PollMath.CreateForSend(question, allowMultiple, options);
        var (account, _) = await RequireAccountAsync(ct);
        var conversation = await _store.GetConversationAsync(conversationId, ct);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var data = NewDataMessage(account, conversation, now);
        data.PollCreate = new DataMessage.Types.PollCreate { Question = poll.Question, AllowMultiple = poll.AllowMultiple };
        data.PollCreate.Options.AddRange(poll.Options);
        // The id is a new GUID in "N" form (32 hex digits). The body is empty, and send and
        // receive times are both now. With a 3600-second timer, ExpireAtMs is now + 3,600,000.
        var message = new ChatMessage(Guid.NewGuid().ToString("N"), conversationId, account.Aci, "", now, now,
            IsOutgoing: true, MessageStatus.Pending, Poll: poll, ExpireTimerSeconds: (int)data.ExpireTimer,
            ExpireAtMs: data.ExpireTimer > 0 ? now + data.ExpireTimer * 1000L : null);
        // The conversation preview is the formatted poll question.
        return await SendNewMessageAsync(conversationId, recipientServiceId, conversation, data, message,
            PollMath.FormatPreview(poll.Question), ct);
    }

    /// <summary>投票（再投时替换自己上一票；空下标即撤票）：票号取本机已有的 +1。</summary>
    public async Task SendPollVoteAsync(string conversationId, string messageId, IReadOnlyList<int> optionIndexes,
        CancellationToken cancellationToken = default)
    {
        var ct = cancellationToken;
        var (account, _) = await RequireAccountAsync(ct);
        var (message, conversation) = await RequireMessageAsync(conversationId, messageId, ct);
        if (message.Poll is not { } poll || message.IsDeleted)
            throw new InvalidOperationException("这条消息不是投票。");
        if (poll.IsTerminated)
            throw new InvalidOperationException("投票已结束。");
        // Every index must lie in range. A single-choice poll rejects more than one distinct
        // index, so [1, 1] passes. An empty list passes and retracts the vote.
        if (optionIndexes.Any(i => i < 0 || i >= poll.Options.Count) || (!poll.AllowMultiple && optionIndexes.Distinct().Count() > 1))
            throw new ArgumentException("选项不对。", nameof(optionIndexes));

        // The vote count comes from PollMath for this ACI, and the same value is sent and applied
        // locally.
        var voteCount = PollMath.NextVoteCount(poll, account.Aci);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var data = NewDataMessage(account, conversation, now);
        data.PollVote = new DataMessage.Types.PollVote
        {
            TargetAuthorAciBinary = ByteString.CopyFrom(AciBytes.ToUuidBytes(AuthorOf(message, account))),
            TargetSentTimestamp = (ulong)message.SentAtMs,
            VoteCount = (uint)voteCount,
        };
        data.PollVote.OptionIndexes.AddRange(optionIndexes.Select(i => (uint)i));
        await SendToConversationAsync(conversation, new Content { DataMessage = data }, now, ct);

        // The local tally changes only after the send succeeds.
        var updated = message with { Poll = PollMath.ApplyVote(poll, account.Aci, optionIndexes, voteCount) };
        await _store.UpdateMessageAsync(updated, ct);
        await _state.EmitAsync(new SidecarEvent.MessageUpdated(await _store.GetMessageAsync(message.Id, ct) ?? updated), ct);
    }

    /// <summary>结束自己发起的投票。</summary>
    public async Task SendPollTerminateAsync(string conversationId, string messageId, CancellationToken cancellationToken = default)
    {
        var ct = cancellationToken;
        var (account, _) = await RequireAccountAsync(ct);
        var (message, conversation) = await RequireMessageAsync(conversationId, messageId, ct);
        if (message.Poll is not { } poll || message.IsDeleted)
            throw new InvalidOperationException("这条消息不是投票。");
        // Only the poll's sender can end it. An already ended poll returns without sending
        // anything.
        if (!message.IsOutgoing)
            throw new InvalidOperationException("只有发起人能结束投票。");
        if (poll.IsTerminated)
            return;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var data = NewDataMessage(account, conversation, now);
        data.PollTerminate = new DataMessage.Types.PollTerminate { TargetSentTimestamp = (ulong)message.SentAtMs };
        await SendToConversationAsync(conversation, new Content { DataMessage = data }, now, ct);

        // As with votes, the poll is marked ended locally only after the send succeeds.
        var updated = message with { Poll = PollMath.Terminate(poll) };
        await _store.UpdateMessageAsync(updated, ct);
        await _state.EmitAsync(new SidecarEvent.MessageUpdated(await _store.GetMessageAsync(message.Id, ct) ?? updated), ct);
    }

    // ---------- 分享联系人 ----------

    public async Task<ChatMessage> SendContactMessageAsync(string conversationId, string recipientServiceId, string contactServiceId,
        CancellationToken cancellationToken = default)
    {
        var ct = cancellationToken;
        var (account, _) = await RequireAccountAsync(ct);
        // 自己的名片用本账号的号码
        var contact = string.Equals(contactServiceId, account.Aci, StringComparison.OrdinalIgnoreCase)
            ? new SignalCpf.Storage.ContactRecord { ServiceId = account.Aci, Number = account.Number }
            : await _store.GetContactAsync(contactServiceId, ct) ?? throw new InvalidOperationException("找不到这个联系人。");
        // The shared name is the display name, then the number, then an empty string.
        var shared = new SharedContactInfo(contact.DisplayName ?? contact.Number ?? "", contact.Number, contact.ServiceId);
        var proto = ContactShareWire.ToProto(shared);
        // The proto is round-tripped through FromProto; a null result means it holds neither a
        // usable name nor a number.
        if (ContactShareWire.FromProto(proto) is null)
            throw new InvalidOperationException("联系人没有名字也没有号码，不能分享。");
        var conversation = await _store.GetConversationAsync(conversationId, ct);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var data = NewDataMessage(account, conversation, now);
        // The card goes in the DataMessage's repeated Contact field.
        data.Contact.Add(proto);
        var message = new ChatMessage(Guid.NewGuid().ToString("N"), conversationId, account.Aci, "", now, now,
            IsOutgoing: true, MessageStatus.Pending, SharedContact: shared, ExpireTimerSeconds: (int)data.ExpireTimer,
            ExpireAtMs: data.ExpireTimer > 0 ? now + data.ExpireTimer * 1000L : null);
        // The preview shown in the conversation is the formatted shared contact.
        return await SendNewMessageAsync(conversationId, recipientServiceId, conversation, data, message,
            ContactShare.FormatPreview(shared), ct);
    }
}
