/*
 * Reads and searches stored messages and sends outgoing text, read receipts, typing notices and
 * sync copies. Reads go straight to the store after EnsureReadyAsync. A text send builds one
 * DataMessage, adding a quote, mention-encoded body, body ranges and link preview. It records a
 * matching pending ChatMessage and passes both to SendNewMessageAsync. SendSyncAsync turns
 * failures into error events, so a message already delivered to its recipient is not undone by a
 * failed copy to our own devices.
 */
using Belvevio;
using Google.Protobuf;
using SignalCpf.Client.Handlers;
using SignalCpf.Core.Models;

namespace SignalCpf.Client;

public sealed partial class SignalClient
{
    public async Task<IReadOnlyList<ChatMessage>> GetMessagesAsync(string conversationId, int limit = 50, CancellationToken cancellationToken = default)
    {
        // Only the local store is read, so EnsureReadyAsync is used rather than
        // RequireAccountAsync.
        await EnsureReadyAsync(cancellationToken);
        return await _store.GetMessagesAsync(conversationId, limit, cancellationToken);
    }

    public async Task<IReadOnlyList<ChatMessage>> SearchMessagesAsync(string conversationId, string query, int limit = 50, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        return await _store.SearchMessagesAsync(conversationId, query, limit, cancellationToken);
    }

    public async Task<IReadOnlyList<ChatMessage>> SearchAllMessagesAsync(string query, int limit = 50, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        return await _store.SearchAllMessagesAsync(query, limit, cancellationToken);
    }

    /// <summary>
    /// 发文字：存成待发的消息，加密发给对方的每台设备，再把 SyncMessage.Sent 发给自己的其它设备。
    /// </summary>
    public async Task<ChatMessage> SendTextMessageAsync(string conversationId, string recipientServiceId, string body,
        CancellationToken cancellationToken = default, string? quoteMessageId = null, IReadOnlyList<MessageTextStyle>? textStyles = null)
    {
        var ct = cancellationToken;
        var (account, _) = await RequireAccountAsync(ct);
        // now serves as both the sent and the received time of the new message, and as its expiry
        // base.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var conversation = await _store.GetConversationAsync(conversationId, ct);

        var data = NewDataMessage(account, conversation, now);
        data.Body = body;

        MessageQuote? quote = null;
        // A quote is added only if an id is given and that message exists. An unknown id sends the
        // text without a quote.
        if (quoteMessageId is not null && await _store.GetMessageAsync(quoteMessageId, ct) is { } quoted)
        {
            var built = await QuoteWire.BuildOutgoingAsync(quoted, _rest, _options.DataDirectory, ct);
            data.Quote = built.Proto;
            // The local quote is rebuilt from the proto actually sent, so the stored copy matches
            // the wire, with the local thumbnail path added. It becomes null if parsing fails.
            quote = QuoteWire.FromProto(data.Quote) is { } q ? q with { ThumbnailPath = built.LocalThumbnailPath } : null;
        }

        // Mention encoding may rewrite the body. The stored body, the wire body and the
        // link-preview lookup all use the rewritten form.
        var (wireBody, mentions) = await EncodeMentionsAsync(conversation, account, body, ct);
        body = data.Body = wireBody;
        AddBodyRanges(data, mentions, textStyles);
        var linkPreview = await BuildLinkPreviewAsync(body, ct);
        if (linkPreview is { } lp)
            data.Preview.Add(lp.Proto);

        // The expiry comes from whatever timer the DataMessage carries. For example, ExpireTimer
        // 3600 at now = 1,000,000 gives ExpireAtMs = 1,000,000 + 3,600,000 = 4,600,000. A zero
        // timer leaves ExpireAtMs null.
        var expireSeconds = (int)data.ExpireTimer;
        // The local id is a fresh Guid in 32-hex "N" form. Empty style or mention lists are stored
        // as null.
        var message = new ChatMessage(
            Guid.NewGuid().ToString("N"), conversationId, account.Aci, body, now, now,
            IsOutgoing: true, MessageStatus.Pending, Quote: quote,
            ExpireTimerSeconds: expireSeconds,
            ExpireAtMs: expireSeconds > 0 ? now + expireSeconds * 1000L : null,
            TextStyles: textStyles is { Count: > 0 } ? textStyles : null, Mentions: mentions.Count > 0 ? mentions : null, LinkPreview: linkPreview?.Local);
        return await SendNewMessageAsync(conversationId, recipientServiceId, conversation, data, message, body, ct);
    }

    /// <summary>发出的消息让会话排到前面（新会话按对方号码建），并接受这个会话。</summary>
    private async Task UpsertOutgoingConversationAsync(string conversationId, string recipientServiceId, Conversation? existing,
        string preview, long atMs, CancellationToken ct)
    {
        // The title is the contact's display name if there is one, otherwise the recipient's
        // service id.
        var title = (await _store.GetContactAsync(recipientServiceId, ct))?.DisplayName ?? recipientServiceId;
        // A new row starts with zero unread. An existing row keeps everything except its preview
        // and last-message time.
        var conversation = existing is null
            ? new Conversation(conversationId, recipientServiceId, title, preview, atMs, 0, false)
            : existing with { LastMessagePreview = preview, LastMessageAtMs = atMs };
        await _store.UpsertConversationAsync(conversation, ct);
        // 回复即接受：与另一台设备发出的同步消息一样，清掉消息请求
        await _store.SetConversationMessageRequestAsync(conversationId, false, ct);
        // The emitted conversation is the re-read row, so it reflects the cleared message request.
        // It falls back to the local object if the read returns null.
        await _state.EmitAsync(new SidecarEvent.ConversationUpdated(await _store.GetConversationAsync(conversationId, ct) ?? conversation), ct);
    }

    /// <summary>同步消息发给自己的其它设备；没有其它设备时服务器收下空列表。失败不影响已发出的消息。</summary>
    private async Task SendSyncAsync(string selfAci, SyncMessage sync, long timestamp, CancellationToken ct)
    {
        // Cancellation still propagates. Any other failure becomes a SYNC_SEND_FAILED event
        // instead of an exception.
        try
        {
            await SendContentAsync(selfAci, new Content { SyncMessage = sync }.ToByteArray(), timestamp, false, false, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await _state.EmitAsync(new SidecarEvent.Error("SYNC_SEND_FAILED", ex.Message), ct);
        }
    }

    /// <summary>已读回执发给发送者，已读同步发给自己的其它设备。</summary>
    public async Task SendReadReceiptAsync(string conversationId, string messageId, CancellationToken cancellationToken = default)
    {
        var ct = cancellationToken;
        var (account, _) = await RequireAccountAsync(ct);
        var message = await _store.GetMessageAsync(messageId, ct);
        // Unknown messages and our own outgoing messages get no receipt.
        if (message is null || message.IsOutgoing)
            return;

        var receipt = new ReceiptMessage { Type = ReceiptMessage.Types.Type.Read };
        // The receipt names the message by its original sent timestamp, not by the local id.
        receipt.Timestamp.Add((ulong)message.SentAtMs);
        await SendContentAsync(message.SenderServiceId, new Content { ReceiptMessage = receipt }.ToByteArray(),
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), true, false, ct);

        var sync = new SyncMessage();
        // The read sync carries the same sender and timestamp, so our other devices can match the
        // message.
        sync.Read.Add(new SyncMessage.Types.Read { SenderAci = message.SenderServiceId, Timestamp = (ulong)message.SentAtMs });
        await SendSyncAsync(account.Aci, sync, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ct);
    }

    public async Task SendTypingAsync(string conversationId, bool isTyping, CancellationToken cancellationToken = default)
    {
        await RequireAccountAsync(cancellationToken);
        var conversation = await _store.GetConversationAsync(conversationId, cancellationToken);
        // Typing notices are skipped for unknown conversations and for groups.
        if (conversation is null || conversation.IsGroup)
            return;
        var typing = new TypingMessage
        {
            Timestamp = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Action = isTyping ? TypingMessage.Types.Action.Started : TypingMessage.Types.Action.Stopped,
        };
        // The typing timestamp also serves as the send timestamp.
        await SendContentAsync(conversation.ServiceId, new Content { TypingMessage = typing }.ToByteArray(),
            (long)typing.Timestamp, false, true, cancellationToken);
    }
}
