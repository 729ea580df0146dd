/*
 * Implements the story commands: reading stored stories and distribution lists, opening a story,
 * publishing text or file stories, replying, reacting and deleting. Public methods first check
 * readiness or load the account, then use _store for local state and SendContentAsync,
 * SendGroupContentAsync, SendDataMessageAsync and SendSyncAsync for sends, passing story: true
 * where the envelope is marked as a story. Changes end with a StoriesChanged event, and
 * distribution-list edits also go through AfterStoragePushAsync so they reach the storage service
 * in order. Deleted lists remain as tombstones with a positive DeletedAtMs and are hidden from
 * listing and lookup.
 */
using Belvevio;
using Google.Protobuf;
using SignalCpf.Core.Abstractions;
using SignalCpf.Core.Models;
using SignalCpf.Core.Util;
using SignalCpf.LibSignal.Native;
using SignalCpf.Net.Crypto;

namespace SignalCpf.Client;

/// <summary>
/// 动态：发文字与图片动态给「我的动态」或一个分发列表的收件人（信封标 story），看（已看回执）、回复、回应、删除；
/// 分发列表存本地并推到存储服务。收的一方由 MessageSocketHandler 的动态处理记下。
/// </summary>
public sealed partial class SignalClient : IStoryCommands
{
    public async Task<IReadOnlyList<StoryItem>> ListStoriesAsync(int limit = 50, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        return await _store.ListStoriesAsync(limit, cancellationToken);
    }

    public async Task<StoryItem> GetStoryAsync(string authorServiceId, long timestampMs, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        return await _store.GetStoryAsync(authorServiceId, timestampMs, cancellationToken)
            ?? throw new KeyNotFoundException("没有这条动态。");
    }

    /// <summary>打开别人的动态：图片动态先下载解密到本地，标为已看，给作者发动态的已看回执。</summary>
    public async Task<StoryView> OpenStoryAsync(string authorServiceId, long timestampMs, CancellationToken cancellationToken = default)
    {
        var ct = cancellationToken;
        var (account, _) = await RequireAccountAsync(ct);
        var item = await GetStoryAsync(authorServiceId, timestampMs, ct);
        // A null parse means the stored payload is not a readable StoryMessage, so opening fails
        // instead of showing partial data.
        var story = StoryMessageWire.TryParse(item.Payload) ?? throw new InvalidOperationException("动态内容无法解析。");
        var localPath = item.LocalPath;
        // Downloads only for file stories whose saved file is missing or was never recorded; text
        // stories and files already on disk skip this.
        if (story.FileAttachment is { } pointer && (localPath is null || !File.Exists(localPath)))
        {
            var dir = Path.Combine(_options.DataDirectory, "stories");
            Directory.CreateDirectory(dir);
            // Name is the story timestamp plus a random GUID, which keeps names distinct for equal
            // timestamps; e.g. a PNG at 123 gives "123-<guid>.png".
            localPath = Path.Combine(dir, $"{item.TimestampMs}-{Guid.NewGuid():N}{ExtensionOf(pointer.ContentType)}");
            await File.WriteAllBytesAsync(localPath, await _rest.DownloadAttachmentAsync(pointer, ct), ct);
            await _store.SetStoryLocalPathAsync(authorServiceId, timestampMs, localPath, ct);
        }

        // Own stories get no receipt; for others, the receipt, the Viewed sync and the event
        // happen only when MarkStoryViewedAsync reports true.
        if (!item.IsOutgoing && await _store.MarkStoryViewedAsync(authorServiceId, timestampMs, ct))
        {
            var receipt = new ReceiptMessage { Type = ReceiptMessage.Types.Type.Viewed };
            // The receipt names the story by its timestamp, which is how its author matches it.
            receipt.Timestamp.Add((ulong)timestampMs);
            await SendContentAsync(authorServiceId, new Content { ReceiptMessage = receipt }.ToByteArray(),
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), false, false, ct, story: true);
            var sync = new SyncMessage();
            // The Viewed sync tells this account's other devices which author's story was seen.
            sync.Viewed.Add(new SyncMessage.Types.Viewed { SenderAci = authorServiceId, Timestamp = (ulong)timestampMs });
            await SendSyncAsync(account.Aci, sync, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ct);
            await _state.EmitAsync(new SidecarEvent.StoriesChanged(), ct);
        }
        return StoryMessageWire.TryView(story, localPath) ?? throw new InvalidOperationException("动态内容无法显示。");
    }

    /// <summary>
    /// Any other or null content type, image/jpeg included, falls back to ".jpg".
    /// </summary>
    private static string ExtensionOf(string? contentType) => contentType switch
    {
        "image/png" => ".png",
        "image/gif" => ".gif",
        "image/webp" => ".webp",
        "video/mp4" => ".mp4",
        _ => ".jpg",
    };

    public async Task<IReadOnlyList<StoryDistributionList>> ListStoryDistributionListsAsync(CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        // Tombstones (DeletedAtMs > 0) are dropped from the result.
        return (await _store.ListStoryDistributionListsAsync(cancellationToken)).Where(l => l.DeletedAtMs <= 0).ToList();
    }

    public async Task<IReadOnlyList<StoryViewer>> ListStoryViewersAsync(string authorServiceId, long timestampMs, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        return await _store.ListStoryViewersAsync(authorServiceId, timestampMs, cancellationToken);
    }

    public async Task<IReadOnlyList<StorySendState>> ListStorySendStatesAsync(string authorServiceId, long timestampMs, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        return await _store.ListStorySendStatesAsync(authorServiceId, timestampMs, cancellationToken);
    }

    public async Task<IReadOnlyList<ChatMessage>> ListStoryRepliesAsync(string authorServiceId, long timestampMs, int limit = 50, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        return await _store.ListStoryRepliesAsync(authorServiceId, timestampMs, limit, cancellationToken);
    }

    public async Task<StoryDistributionList> GetStoryDistributionListAsync(string id, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        // A tombstoned list counts as missing, the same as an unknown id.
        return await _store.GetStoryDistributionListAsync(id, cancellationToken) is { DeletedAtMs: <= 0 } list
            ? list
            : throw new KeyNotFoundException("没有这个分发列表。");
    }

    /// <summary>新建（id 为空）或改一个分发列表；「我的动态」不要名字，别的列表要。</summary>
    public async Task<StoryDistributionList> SaveStoryDistributionListAsync(string id, string name, string membersText, bool allowsReplies, bool isBlockList,
        CancellationToken cancellationToken = default)
    {
        var (account, _) = await RequireAccountAsync(cancellationToken);
        // Only a non-empty id can name My Story; an empty id always creates a new custom list.
        var myStory = !string.IsNullOrWhiteSpace(id) && StorySend.IsMyStoryId(id);
        // The second argument is whether a name is required: false for My Story, true otherwise;
        // null means the name was rejected.
        var normalized = StorySend.TryNormalizeListName(name, !myStory)
            ?? throw new ArgumentException("分发列表要有名字。", nameof(name));
        var members = StorySend.ParseMembers(membersText, account.Aci);
        // Existing ids are trimmed and lower-cased, any My Story id becomes StorySend.MyStoryId,
        // and isBlockList is kept only for My Story.
        var list = string.IsNullOrWhiteSpace(id)
            ? StorySend.CreateCustom(normalized, members, allowsReplies)
            : new StoryDistributionList(myStory ? StorySend.MyStoryId : id.Trim().ToLowerInvariant(), normalized, members, 0, allowsReplies,
                myStory && isBlockList);
        // Saved locally first, then pushed through the ordered storage chain; this call waits for
        // the push and its FetchLatest sync.
        await _store.UpsertStoryDistributionListAsync(list, cancellationToken);
        await AfterStoragePushAsync(() => _socket.PushStoryDistributionListAsync(list, cancellationToken), cancellationToken);
        await _state.EmitAsync(new SidecarEvent.StoriesChanged(), cancellationToken);
        return list;
    }

    public async Task DeleteStoryDistributionListAsync(string id, CancellationToken cancellationToken = default)
    {
        await EnsureReadyAsync(cancellationToken);
        if (StorySend.IsMyStoryId(id))
            throw new InvalidOperationException("「我的动态」不能删除。");
        // Throws KeyNotFoundException for a missing or already tombstoned list, so deleting twice
        // fails.
        await GetStoryDistributionListAsync(id, cancellationToken);
        // Deletion is a tombstone upsert stamped with the current time, pushed to storage like an
        // edit.
        var tombstone = StorySend.Tombstone(id, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        await _store.UpsertStoryDistributionListAsync(tombstone, cancellationToken);
        await AfterStoragePushAsync(() => _socket.PushStoryDistributionListAsync(tombstone, cancellationToken), cancellationToken);
        await _state.EmitAsync(new SidecarEvent.StoriesChanged(), cancellationToken);
    }

    public async Task<int> PublishTextStoryAsync(string text, CancellationToken cancellationToken = default, string? groupConversationId = null,
        string? distributionListId = null, StoryTextStyle textStyle = StoryTextStyle.Regular, int background = 0,
        StoryTextBackground textBackground = StoryTextBackground.None)
    {
        var (account, _) = await RequireAccountAsync(cancellationToken);
        var list = await StoryListAsync(distributionListId, cancellationToken);
        // Replies stay allowed unless the found list disables them; with no list, true is used.
        // Null means the text was empty or too long.
        var story = StoryMessageWire.CreateOutgoingText(text, account.ProfileKey, list?.AllowsReplies ?? true, textStyle, null, background, textBackground)
            ?? throw new ArgumentException("动态文字为空或太长。", nameof(text));
        return await PublishStoryAsync(story, groupConversationId, list, distributionListId, cancellationToken);
    }

    /// <summary>图片（或视频）动态：附件加密后上传到 CDN，指针放进 StoryMessage。</summary>
    public async Task<int> PublishFileStoryAsync(string filePath, CancellationToken cancellationToken = default, string? groupConversationId = null,
        string? distributionListId = null, string? caption = null)
    {
        var ct = cancellationToken;
        var (account, _) = await RequireAccountAsync(ct);
        var list = await StoryListAsync(distributionListId, ct);
        var plain = await File.ReadAllBytesAsync(filePath, ct);
        // Content type comes from the extension alone; unknown extensions are sent as image/jpeg.
        var contentType = Path.GetExtension(filePath).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".mp4" => "video/mp4",
            _ => "image/jpeg",
        };
        var pointer = await UploadAttachmentAsync(plain, contentType, Path.GetFileName(filePath), 0, ct);
        var story = StoryMessageWire.CreateOutgoingFile(pointer, account.ProfileKey, list?.AllowsReplies ?? true, caption)
            ?? throw new ArgumentException("动态只收图片或视频。", nameof(filePath));
        return await PublishStoryAsync(story, groupConversationId, list, distributionListId, ct);
    }

    private async Task<StoryDistributionList?> StoryListAsync(string? distributionListId, CancellationToken ct)
    {
        await EnsureReadyAsync(ct);
        // Any My Story form is looked up under the canonical id; other ids are looked up as given.
        return await _store.GetStoryDistributionListAsync(StorySend.IsMyStoryId(distributionListId) ? StorySend.MyStoryId : distributionListId!, ct);
    }

    /// <summary>发给每个收件人（信封标 story），记下自己的这条动态与各人的发送状态，再把 Sent 同步给自己的其它设备。返回收件人数。</summary>
    private async Task<int> PublishStoryAsync(StoryMessage story, string? groupConversationId, StoryDistributionList? list, string? distributionListId,
        CancellationToken ct)
    {
        var (account, _) = await RequireAccountAsync(ct);
        // Publishing is refused when the account has stories disabled.
        StorySend.ThrowIfDisabled(account.StoriesDisabled);
        // Only the first 500 conversations are read; they supply the blocked ids and the My Story
        // audience.
        var conversations = await _store.ListConversationsAsync(500, ct);
        var group = groupConversationId is null ? null : await _store.GetConversationAsync(groupConversationId, ct);
        if (groupConversationId is not null)
        {
            // The group must exist, be a valid story target and have a master key parseable from
            // its ServiceId; any failure is reported as not found.
            if (group is null || !StorySend.IsGroupStoryTarget(group) || !GroupV2Native.TryParseMasterKey(group.ServiceId, out var masterKey))
                throw new KeyNotFoundException("没有这个群。");
            // Group stories carry the group context at the current stored revision.
            StoryMessageWire.AttachGroup(story, masterKey, await _store.GetGroupRevisionAsync(group.Id, ct));
        }
        // Recipients: group members without self and blocked ids; for My Story, taken from
        // conversations and the list; for an active custom list, its members without blocked ids;
        // otherwise the list is missing.
        var recipients = group is not null
            ? StorySend.GroupRecipients(await _store.ListGroupMembersAsync(group.Id, ct), account.Aci, StorySend.BlockedDirectIds(conversations))
            : StorySend.IsMyStoryId(distributionListId)
            ? StorySend.RecipientsForMyStory(conversations, account.Aci, list)
            : StorySend.IsActiveCustomList(list)
                ? StorySend.RecipientsForList(list!.RecipientServiceIds, account.Aci, StorySend.BlockedDirectIds(conversations))
                : throw new KeyNotFoundException("没有这个分发列表。");

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The local copy is written before any send, as outgoing with own ACI as author, and keyed
        // by the same now used for sends, send states and the Sent sync.
        var item = StoryMessageWire.TryCreate(story, account.Aci, now, true, account.Aci)!;
        await _store.UpsertStoryAsync(item, ct);
        var content = new Content { StoryMessage = story }.ToByteArray();
        // Group stories go out once through SendGroupContentAsync; the loop below then runs over
        // an empty collection.
        if (group is not null)
            await SendGroupContentAsync(group, recipients, content, now, ct, story: true);
        // Each direct recipient gets its own send; a failure is recorded as Failed and the loop
        // goes on, while cancellation stops it.
        foreach (var recipient in group is null ? recipients : [])
        {
            StorySendStatus status;
            try
            {
                await SendContentAsync(recipient, content, now, false, false, ct, story: true);
                status = StorySendStatus.Sent;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                status = StorySendStatus.Failed;
            }
            await _store.UpsertStorySendStateAsync(account.Aci, now, recipient, status, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ct);
        }
        // Group sends record Sent for every member at the story time, without a per-member result.
        if (group is not null)
            foreach (var recipient in recipients)
                await _store.UpsertStorySendStateAsync(account.Aci, now, recipient, StorySendStatus.Sent, now, ct);
        // The Sent sync carries the list id, an empty string for group stories, or My Story when
        // no list was loaded.
        await SendSyncAsync(account.Aci, new SyncMessage
        {
            Sent = StorySend.CreateSent(story, now, recipients, group is not null ? "" : list?.Id ?? StorySend.MyStoryId),
        }, now, ct);
        await _state.EmitAsync(new SidecarEvent.StoriesChanged(), ct);
        // The count includes recipients whose send failed.
        return recipients.Count;
    }

    /// <summary>回复：带 StoryContext 的普通消息发给作者，记在与作者的会话里。</summary>
    public async Task<ChatMessage> ReplyToStoryAsync(string authorServiceId, long timestampMs, string body, CancellationToken cancellationToken = default)
    {
        var ct = cancellationToken;
        var (account, _) = await RequireAccountAsync(ct);
        var item = await GetStoryAsync(authorServiceId, timestampMs, ct);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Eligibility is checked before the body, so an ineligible story fails even with an empty
        // reply.
        if (!StoryReplyWire.CanReply(item, account.Aci, now))
            throw new InvalidOperationException("这条动态不能回复。");
        if (string.IsNullOrWhiteSpace(body))
            throw new ArgumentException("回复不能为空。", nameof(body));
        var context = StoryReplyWire.Create(item);
        // The StoryContext ties this ordinary message to the story being answered.
        var data = new DataMessage { Body = body, Timestamp = (ulong)now, StoryContext = StoryReplyWire.ToProto(context) };
        return await SendStoryDataAsync(account.Aci, item, data, body, context, now, ct);
    }

    public async Task ReactToStoryAsync(string authorServiceId, long timestampMs, string emoji, CancellationToken cancellationToken = default)
    {
        var ct = cancellationToken;
        var (account, _) = await RequireAccountAsync(ct);
        var item = await GetStoryAsync(authorServiceId, timestampMs, ct);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The emoji is normalized first; anything not accepted as a single emoji is rejected
        // before eligibility is checked.
        var normalized = StoryReactionWire.TryNormalizeEmoji(emoji) ?? throw new ArgumentException("不是一个表情。", nameof(emoji));
        if (!StoryReactionWire.CanReact(item, account.Aci, now))
            throw new InvalidOperationException("这条动态不能回应。");
        var data = StoryReactionWire.Create(item, normalized, now);
        await SendStoryDataAsync(account.Aci, item, data, normalized, StoryReplyWire.Create(item), now, ct);
    }

    private async Task<ChatMessage> SendStoryDataAsync(string selfAci, StoryItem item, DataMessage data, string body, MessageStoryContext context,
        long now, CancellationToken ct)
    {
        var recipient = StoryReplyWire.RecipientServiceId(item);
        // The profile key is attached only when stored credentials hold a 32-byte key.
        if ((await _credentials.LoadAsync(ct))?.ProfileKey is { Length: 32 } profileKey)
            data.ProfileKey = ByteString.CopyFrom(profileKey);
        var conversationId = StoryReplyWire.ConversationId(item);
        // The message is stored as Pending before sending; if the send throws, it stays Pending.
        var message = new ChatMessage(Guid.NewGuid().ToString("N"), conversationId, selfAci, body, now, now, true, MessageStatus.Pending,
            StoryContext: context);
        await _store.AddMessageAsync(message, ct);
        // 群动态的回复与回应是群消息（带 GroupContextV2，走发送者密钥）
        await SendDataMessageAsync(await _store.GetConversationAsync(conversationId, ct), recipient ?? "", data, now, ct);
        // When the store returns null, a local copy with Sent status is returned instead.
        message = await _store.TryUpgradeMessageStatusAsync(message.Id, MessageStatus.Sent, ct) ?? message with { Status = MessageStatus.Sent };
        var sent = new SyncMessage.Types.Sent { Timestamp = (ulong)now, Message = data };
        // With no single recipient, an empty recipient goes to SendDataMessageAsync and the Sent
        // sync has no destination.
        if (recipient is not null)
            sent.DestinationServiceId = recipient;
        await SendSyncAsync(selfAci, new SyncMessage { Sent = sent }, now, ct);
        await _state.EmitAsync(new SidecarEvent.StoriesChanged(), ct);
        return message;
    }

    /// <summary>删自己的动态：给收到过的人发 Delete（信封标 story），本地删掉，再同步给自己的其它设备。</summary>
    public async Task DeleteStoryAsync(string authorServiceId, long timestampMs, CancellationToken cancellationToken = default)
    {
        var ct = cancellationToken;
        var (account, _) = await RequireAccountAsync(ct);
        var item = await GetStoryAsync(authorServiceId, timestampMs, ct);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Someone else's story is only removed locally; nothing is sent.
        if (!item.IsOutgoing)
        {
            await _store.DeleteStoryAsync(authorServiceId, timestampMs, ct);
            await _state.EmitAsync(new SidecarEvent.StoriesChanged(), ct);
            return;
        }
        if (!StoryDeleteWire.CanDelete(item, account.Aci, now))
            throw new InvalidOperationException("这条动态已不能删除。");
        var content = new Content { DataMessage = StoryDeleteWire.Create(timestampMs, now) }.ToByteArray();
        // Delete goes to every recorded recipient whose send state is not Failed.
        foreach (var state in await _store.ListStorySendStatesAsync(authorServiceId, timestampMs, ct))
            if (state.Status != StorySendStatus.Failed)
                await SendContentAsync(state.RecipientServiceId, content, now, false, false, ct, story: true);
        // Local removal happens after the sends, so a send that throws leaves the story in place.
        await _store.DeleteStoryAsync(authorServiceId, timestampMs, ct);
        await SendSyncAsync(account.Aci, new SyncMessage { Sent = StoryDeleteWire.CreateRecipientUpdate(timestampMs) }, now, ct);
        await _state.EmitAsync(new SidecarEvent.StoriesChanged(), ct);
    }

    /// <summary>自己的回复：还能为所有人删时给作者发 Delete；都标为已删除。</summary>
    public async Task DeleteStoryReplyAsync(string conversationId, string messageId, CancellationToken cancellationToken = default)
    {
        var ct = cancellationToken;
        var (account, _) = await RequireAccountAsync(ct);
        var reply = await _store.GetMessageAsync(messageId, ct);
        if (reply is null || reply.ConversationId != conversationId || !StoryReplyWire.CanDeleteForMe(reply, account.Aci))
            throw new InvalidOperationException("不能删除这条回复。");
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A Delete for everyone goes only to the story author and targets the reply by its
        // SentAtMs; either way the reply is kept locally, marked deleted with an empty body.
        if (StoryReplyWire.CanDeleteForEveryone(reply, account.Aci, now) && reply.StoryContext is { } context)
        {
            var data = new DataMessage
            {
                Timestamp = (ulong)now,
                Delete = new DataMessage.Types.Delete { TargetSentTimestamp = (ulong)reply.SentAtMs },
            };
            await SendContentAsync(context.AuthorServiceId, new Content { DataMessage = data }.ToByteArray(), now, true, false, ct);
        }
        await _store.UpdateMessageAsync(reply with { IsDeleted = true, Body = "" }, ct);
        await _state.EmitAsync(new SidecarEvent.StoriesChanged(), ct);
    }
}
