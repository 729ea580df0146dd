/*
 * Imports already-decrypted backup frames into an IMessageStore: conversations, contact and group
 * details, messages and reactions. It hands attachment locations back to the caller rather than
 * downloading them. ImportAsync works in four steps. It indexes Recipient and Chat frames by
 * backup id, turns each resolvable chat into a conversation and applies its contact, privacy,
 * identity, group and chat state, converts every ChatItem through ToMessage, then writes each
 * conversation's latest preview and unread count back. The recipients index is shared read-only by
 * every helper that turns a backup author or recipient id into an ACI. A message is kept only if
 * its chat was mapped in the conversation step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SignalCpf.Core.Compat;
using SignalCpf.Core.Models;
using SignalCpf.Core.Util;
using SignalCpf.Storage;
using Belvevio;
using SignalCpf.LibSignal.Native;
using SignalCpf.Protobuf.Backup;
using Recipient = SignalCpf.Protobuf.Backup.Recipient;
using BodyRange = SignalCpf.Protobuf.Backup.BodyRange;
using Group = SignalCpf.Protobuf.Backup.Group;
using ContactRecord = SignalCpf.Storage.ContactRecord;
using StoredChatMessage = SignalCpf.Core.Models.ChatMessage;
using StoredConversation = SignalCpf.Core.Models.Conversation;
using StoredLinkPreview = SignalCpf.Core.Models.LinkPreview;

namespace SignalCpf.LibSignal;

/// <summary>
/// 将解密后的备份帧流里的联系人 / 会话 / 消息，
/// 导入到本地数据库 —— 并把附件定位信息交还给调用方，由调用方另行拉取并落地。
///
/// 帧流里的对象是有引用关系的：<c>ChatItem.chatId</c> 指向 <c>Chat.id</c>，
/// <c>Chat.recipientId</c> 再指向 <c>Recipient.id</c>，由 <c>Recipient</c> 才能算出
/// 对端的 ACI / 群组 master key。所以需要先建一张 id → 记录 的索引再逐条转换。
///
/// <c>localAci</c> 是本账户的 ACI：自己发出的消息、Note to Self 和引用自己时都用它作发送者。
/// </summary>
public static class MessageBackupImporter
{
    /// <summary>导入会话 / 消息，只返回消息条数。</summary>
    public static async Task<int> ImportTextAsync(IMessageStore store, string localAci,
        IReadOnlyList<Frame> frames, CancellationToken ct = default)
        => (await ImportAsync(store, localAci, frames, ct)).Messages;

    /// <summary>
    /// 导入会话/消息/反应；返回 <see cref="BackupImportResult"/>。
    /// 附件指针和下载定位分别放进结果，调用方可另行拉取媒体。
    /// </summary>
    public static async Task<BackupImportResult> ImportAsync(IMessageStore store, string localAci,
        IReadOnlyList<Frame> frames, CancellationToken ct = default)
    {
        // Keyed by backup recipient id; if two frames carry the same id, the later frame
        // overwrites the earlier one.
        var recipients = new Dictionary<ulong, Recipient>();
        var chats = new Dictionary<ulong, Chat>();
        // Indexing every frame before converting anything lets a reference resolve wherever its
        // target sits in the list.
        foreach (var f in frames)
        {
            if (f.ItemCase == Frame.ItemOneofCase.Recipient && f.Recipient is not null) recipients[f.Recipient.Id] = f.Recipient;
            else if (f.ItemCase == Frame.ItemOneofCase.Chat && f.Chat is not null) chats[f.Chat.Id] = f.Chat;
        }

        // 先落库对应的会话记录：每个 Chat 都对应一个群或单聊。
        // (Chat.id, chatId) → conversationId 要缓存下来，后面消息阶段要用。
        var chatConversations = new Dictionary<ulong, string>();
        // A chat is skipped when its recipient is not indexed or ToConversation returns null. Its
        // chat id then never enters chatConversations, so the message loop drops all of its items.
        foreach (var (backupChatId, chat) in chats)
        {
            // A chat whose recipient id has no Recipient frame produces no conversation.
            if (!recipients.TryGetValue(chat.RecipientId, out var recipient)) continue;
            var conv = ToConversation(recipient, chat, localAci);
            if (conv is null) continue;

            // The conversation is upserted first; every call below addresses it by conv.Id.
            await store.UpsertConversationAsync(conv, ct);
            // 补齐联系人的本地昵称 / 备注 / 用户名 / 手机号 / 资料昵称 / profile key。
            await ApplyContactLocalFieldsAsync(store, recipient, ct);
            // 联系人的屏蔽 / 隐藏 / 消息请求状态写回本地会话。
            await ApplyContactPrivacyAsync(store, conv.Id, recipient, ct);
            // identityKey + Verified 化成本地信任记录，保证重装后能验证安全码。
            await ApplyContactIdentityAsync(store, localAci, recipient, ct);
            // 群资料：AccessControl（谁能改信息/管理成员）+ 成员名单
            await ApplyGroupLocalFieldsAsync(store, conv.Id, recipient, ct);
            // 聊天级状态：归档 / 置顶 / 静音 / 标记未读 / 消息定时
            if (chat.Archived) await store.SetConversationArchivedAsync(conv.Id, true, ct);
            // A pinned order of 0 is read as not pinned; only a true flag is stored, not the order
            // value.
            if (chat.HasPinnedOrder && chat.PinnedOrder > 0) await store.SetConversationPinnedAsync(conv.Id, true, ct);
            // The mute deadline is passed through in milliseconds, not converted.
            if (chat.HasMuteUntilMs) await store.SetConversationMutedUntilAsync(conv.Id, (long)chat.MuteUntilMs, ct);
            if (chat.MarkedUnread) await store.SetConversationMarkedUnreadAsync(conv.Id, true, ct);
            // Milliseconds are turned into seconds by integer division: 90500 ms gives 90 s, and
            // anything under 1000 ms would give 0.
            if (chat.HasExpirationTimerMs && chat.ExpirationTimerMs > 0)
                await store.SetConversationExpireTimerAsync(conv.Id, (int)(chat.ExpirationTimerMs / 1000), ct);

            // Two Chat frames pointing at the same recipient map to the same conversation id,
            // which is why the later loops use Distinct.
            chatConversations[backupChatId] = conv.Id;
        }

        // Counts only messages actually handed to AddMessageAsync, not skipped items.
        var imported = 0;
        // Transit pointers paired with the id of the message that owns them.
        var transit = new List<BackupTransitAttachment>();
        var media = new List<BackupMediaAttachment>();
        // 跟踪每个会话里 sentAt 最大的那条消息，用它恢复会话列表预览
        var lastAt = new Dictionary<string, long>(StringComparer.Ordinal);
        // Preview text of the message currently held in lastAt for each conversation; the two
        // dictionaries are always updated together.
        var lastPreview = new Dictionary<string, string>(StringComparer.Ordinal);
        // Number of incoming items marked unread, per conversation id.
        var unread = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var f in frames)
        {
            // Only ChatItem frames are handled here; Recipient and Chat frames were consumed by
            // the indexing loop.
            if (f.ItemCase != Frame.ItemOneofCase.ChatItem || f.ChatItem is not { } item) continue;
            // Items whose chat was not mapped in the conversation step are dropped.
            if (!chatConversations.TryGetValue(item.ChatId, out var conversationId)) continue;
            var parsed = ToMessage(item, conversationId, recipients, localAci);
            // Null means an unsupported item type or a message with nothing to store; such items
            // count nowhere, not even toward unread.
            if (parsed is null) continue;
            var (msg, transitPointers, mediaAttachments, preview) = parsed.Value;
            // The message is stored before its reactions, which are attached by msg.Id.
            await store.AddMessageAsync(msg, ct);
            imported++;
            // 反应：emoji 已是明文，照抄进库，原始作者名单（群聊“谁表的情”才对）
            await ImportReactionsAsync(store, msg.Id, item, recipients, localAci, ct);

            // One attachment may produce both a transit pointer and a media record, so the same
            // message id can appear in both lists.
            foreach (var p in transitPointers)
                transit.Add(new BackupTransitAttachment(parsed.Value.Message.Id, p));
            // ToMediaAttachment leaves MessageId empty; it is filled in here with a copy made by
            // with.
            foreach (var m in mediaAttachments)
                media.Add(m with { MessageId = parsed.Value.Message.Id });
            // The comparison is >= rather than >, so on equal timestamps the later frame wins. Two
            // messages both sent at 1000 leave the second one's preview.
            if (!lastAt.TryGetValue(conversationId, out var cur) || msg.SentAtMs >= cur)
            {
                lastAt[conversationId] = msg.SentAtMs;
                lastPreview[conversationId] = preview;
            }
            // Only incoming items whose Read flag is false are counted; outgoing items never add
            // to unread.
            if (item.DirectionalDetailsCase == ChatItem.DirectionalDetailsOneofCase.Incoming && item.Incoming is { Read: false })
                unread[conversationId] = unread.GetValueOrDefault(conversationId) + 1;
        }

        // 把里面最新消息写回会话；
        // 不回填的话列表预览会停在空壳 Conversation 上。
        foreach (var conversationId in chatConversations.Values.Distinct(StringComparer.Ordinal))
        {
            // Conversations that received no messages keep whatever preview they were created
            // with.
            if (!lastAt.TryGetValue(conversationId, out var at)) continue;
            // The stored record is re-read and copied with with, so only the preview, timestamp
            // and unread fields are replaced.
            var existing = await store.GetConversationAsync(conversationId, ct);
            // A conversation the store no longer returns is skipped rather than recreated.
            if (existing is null) continue;
            await store.UpsertConversationAsync(existing with
            {
                LastMessagePreview = lastPreview[conversationId],
                LastMessageAtMs = at,
                UnreadCount = unread.GetValueOrDefault(conversationId)
            }, ct);
        }

        // The result holds the message count, both attachment lists, and each imported
        // conversation id once.
        return new BackupImportResult(
            imported,
            transit,
            media,
            chatConversations.Values.Distinct(StringComparer.Ordinal).ToList());
    }

    /// <summary>
    /// 把 Recipient 转成会话记录：联系人 / 群组 / 自己三种类型。
    /// Distribution List 此处一律过滤掉。
    /// </summary>
    private static StoredConversation? ToConversation(Recipient recipient, Chat chat, string localAci)
    {
        // The three accepted cases build the same record shape. They differ in id, service id,
        // title and the seventh positional argument, which is true only for groups. Archived and
        // marked-unread always come from the chat.
        switch (recipient.DestinationCase)
        {
            // Note to Self uses the local ACI as both conversation id and service id.
            case Recipient.DestinationOneofCase.Self:
                return new StoredConversation(localAci, localAci, "Note to Self", null, 1, 0, false, false, null, 0, null,
                    chat.Archived, 0, false, false, chat.MarkedUnread, false, false, null, 0, null, false);
            case Recipient.DestinationOneofCase.Contact:
                {
                    // ACI 一定要存在；没有 ACI 的 Contact 是 PNI-only，本客户端不接受。
                    var contact = recipient.Contact;
                    // GuidFrom16 returns null for a missing ACI or one that is not exactly 16
                    // bytes, and the contact then gets no conversation.
                    var aci = GuidFrom16(contact.HasAci ? contact.Aci.ToByteArray() : null);
                    if (aci is null) return null;
                    // 备选显示名：备注/昵称 > profile 资料名 > 电话号 > ACI
                    var title = ContactNickname(contact) ?? ContactProfileName(contact) ?? FormatE164(contact) ?? aci;
                    return new StoredConversation(aci, aci, title, null, 1, 0, false, false, null, 0, null,
                        chat.Archived, 0, false, false, chat.MarkedUnread, false, false, null, 0, null, false);
                }
            case Recipient.DestinationOneofCase.Group:
                {
                    // A master key of any length other than 32 bytes drops the group.
                    var masterKey = recipient.Group.MasterKey.ToByteArray();
                    if (masterKey.Length != 32) return null;
                    // Both the conversation id and the service id are derived from the master key
                    // by native code.
                    var groupId = GroupV2Native.FromMasterKey(masterKey);
                    var title = recipient.Group.Snapshot?.Title?.Title;
                    // A missing, empty or whitespace-only snapshot title falls back to the fixed
                    // group label.
                    if (string.IsNullOrWhiteSpace(title)) title = "群组";
                    var masterKeyServiceId = GroupV2Native.MasterKeyServiceId(masterKey);
                    return new StoredConversation(groupId, masterKeyServiceId, title!, null, 1, 0, true, false, null, 0, null,
                        chat.Archived, 0, false, false, chat.MarkedUnread, false, false, null, 0, null, false);
                }
            // Any other destination, including distribution lists, yields no conversation.
            default:
                return null;
        }
    }

    /// <summary>
    /// 把单条 ChatItem 转成 ChatMessage。
    /// 仅处理：标准消息、远端删除占位、联系人名片消息。
    /// 调用假定 chat 已经通过 ToConversation 过滤（不是 Distribution List）。
    /// </summary>
    private static ParsedMessage? ToMessage(
        ChatItem item,
        string conversationId,
        IReadOnlyDictionary<ulong, Recipient> recipients,
        string localAci)
    {
        // 远端删除的空壳：保留位置（队列显示“消息已删除”），其余字段全部丢弃。
        if (item.ItemCase == ChatItem.ItemOneofCase.RemoteDeletedMessage)
        {
            // Deleted placeholders use the same id scheme as other messages, so their id matches
            // the one the item would otherwise get.
            var id = MessageId(item);
            return new ParsedMessage(
                new StoredChatMessage(
                    Id: id,
                    ConversationId: conversationId,
                    SenderServiceId: SenderId(item, recipients, localAci),
                    Body: "",
                    SentAtMs: (long)item.DateSent,
                    ReceivedAtMs: ReceivedAt(item),
                    IsOutgoing: item.DirectionalDetailsCase == ChatItem.DirectionalDetailsOneofCase.Outgoing,
                    Status: MessageStatus.Delivered,
                    IsDeleted: true),
                new List<AttachmentPointer>(),
                new List<BackupMediaAttachment>(),
                "[已删除]");
        }

        // 联系人名片消息单独处理。
        if (item.ItemCase == ChatItem.ItemOneofCase.ContactMessage)
            return ToContactMessage(item, conversationId, recipients, localAci);

        // Types other than deleted, contact and standard messages return null and are never
        // stored.
        if (item.ItemCase != ChatItem.ItemOneofCase.StandardMessage)
            return null; // 其他子类型：不处理

        var sm = item.StandardMessage;
        // Body stays null when the message has no text; it becomes an empty string only when the
        // record is built.
        var body = sm.Text?.Body;

        var pointers = new List<AttachmentPointer>(sm.Attachments.Count);
        var mediaRefs = new List<BackupMediaAttachment>(sm.Attachments.Count);
        // Each attachment is tried against both paths independently, so it can add to pointers,
        // mediaRefs, both or neither.
        foreach (var a in sm.Attachments)
        {
            var p = ToTransitPointer(a);
            if (p is not null) pointers.Add(p);
            var m = ToMediaAttachment(a);
            if (m is not null) mediaRefs.Add(m);
        }

        // IsNullOrEmpty treats a whitespace-only body as content, so such a message is kept.
        // Preview then ignores that body and labels by attachment, or returns the generic label
        // when there are none.
        if (string.IsNullOrEmpty(body) && pointers.Count == 0 && mediaRefs.Count == 0)
            return null; // 没法存——空壳消息只会在队列里占位

        // The direction case is evaluated once here, rather than in the record initializer as the
        // other builders do.
        var isOutgoing = item.DirectionalDetailsCase == ChatItem.DirectionalDetailsOneofCase.Outgoing;

        // 消息定时：删除时刻从 expireStartDate 起算，缺失时从发送时间起算。
        long? expireAtMs = null;
        var expirySeconds = 0;
        // 0 或缺字段：默认不过期。备份里的值是毫秒，本地存秒。
        if (item.HasExpiresInMs && item.ExpiresInMs > 0)
        {
            // Example: ExpiresInMs 86400000 gives 86400 seconds. With ExpireStartDate 5000,
            // expireAtMs is 86405000.
            expirySeconds = (int)(item.ExpiresInMs / 1000UL);
            // The expiry start falls back to DateSent when ExpireStartDate is absent.
            var start = item.HasExpireStartDate ? item.ExpireStartDate : item.DateSent;
            expireAtMs = (long)(start + item.ExpiresInMs);
        }

        // Mentions and styles are read from the same BodyRanges list; each parser keeps only its
        // own range kind.
        var mentions = ParseMentions(sm.Text);
        var styles = ParseStyles(sm.Text);
        var quote = ToQuote(sm.Quote, recipients, localAci);

        // 链接预览：只取 url/title/description。
        var linkPreview = ToLinkPreview(sm);

        // Status is always Delivered and IsViewOnce always false for imported messages.
        return new ParsedMessage(
            new StoredChatMessage(
                Id: MessageId(item),
                ConversationId: conversationId,
                SenderServiceId: SenderId(item, recipients, localAci),
                Body: body ?? "",
                SentAtMs: (long)item.DateSent,
                ReceivedAtMs: ReceivedAt(item),
                IsOutgoing: isOutgoing,
                Status: MessageStatus.Delivered,
                Quote: quote,
                IsViewOnce: false,
                EditedAtMs: EditedAt(item),
                ExpireTimerSeconds: expirySeconds,
                ExpireAtMs: expireAtMs,
                Mentions: mentions,
                LinkPreview: linkPreview,
                SealedSenderIndicator: item.Incoming?.SealedSender ?? false,
                TextStyles: styles),
            pointers, mediaRefs,
            Preview(body, pointers, mediaRefs, mentions, styles, aci => MentionName(aci, recipients, localAci)));
    }

    /// <summary>
    /// 备份里的联系人消息（发名片）：载荷是 <see cref="ContactAttachment"/> 而不是附件指针，
    /// 必须单独抽，否则整条消息会被当空壳丢掉。
    /// </summary>
    private static ParsedMessage? ToContactMessage(
        ChatItem item, string conversationId,
        IReadOnlyDictionary<ulong, Recipient> recipients, string localAci)
    {
        // A missing contact, or one with neither a name nor a usable first number, drops the whole
        // message.
        var shared = ToSharedContact(item.ContactMessage?.Contact);
        if (shared is null) return null;

        // Contact messages carry no text, quote, mentions or expiry; only the shared contact and
        // its preview are kept.
        var isOutgoing = item.DirectionalDetailsCase == ChatItem.DirectionalDetailsOneofCase.Outgoing;
        return new ParsedMessage(
            new StoredChatMessage(
                Id: MessageId(item),
                ConversationId: conversationId,
                SenderServiceId: SenderId(item, recipients, localAci),
                Body: "",
                SentAtMs: (long)item.DateSent,
                ReceivedAtMs: ReceivedAt(item),
                IsOutgoing: isOutgoing,
                Status: MessageStatus.Delivered,
                EditedAtMs: EditedAt(item),
                SharedContact: shared,
                SealedSenderIndicator: item.Incoming?.SealedSender ?? false),
            new List<AttachmentPointer>(), new List<BackupMediaAttachment>(),
            ContactShare.FormatPreview(shared));
    }

    /// <summary>
    /// Returns null for messages that were never edited, which is what the store uses to tell
    /// edited from unedited.
    /// </summary>
    private static long? EditedAt(ChatItem item)
    {
        if (item.Revisions.Count == 0) return null;
        // Example: revision dates 1000 and 1500 with item date 1200 give 1500. The item date is
        // included so the result is never earlier than the current version.
        var at = Math.Max(item.Revisions.Max(r => (long)r.DateSent), (long)item.DateSent);
        // 刻意用 ≥1，库表以 editedAt IS NULL 判断「是否修改过」。
        return at > 0 ? at : 1;
    }

    /// <summary>名片转成 SharedContactInfo；电话取第一个非空号码。</summary>
    private static SharedContactInfo? ToSharedContact(ContactAttachment? contact)
    {
        if (contact is null) return null;
        var name = contact.Name;
        var displayName = ContactShare.JoinName(name?.GivenName, name?.FamilyName, name?.Nickname);
        string? phone = null;
        // Only the first number entry is examined; if it is blank, phone stays null even when
        // later entries hold a number.
        if (contact.Number.Count > 0 && !string.IsNullOrWhiteSpace(contact.Number[0].Value))
            phone = contact.Number[0].Value.Trim();
        // The contact is rejected only when both the joined name is blank and no phone was found.
        if (string.IsNullOrWhiteSpace(displayName) && phone is null) return null;
        // 头像不导入。
        return new SharedContactInfo(displayName ?? phone!, phone, null);
    }

    private static async Task ImportReactionsAsync(
        IMessageStore store, string messageId, ChatItem item,
        IReadOnlyDictionary<ulong, Recipient> recipients, string localAci, CancellationToken ct)
    {
        // Only standard and contact messages carry reactions; deleted placeholders and other types
        // get none.
        var reactions = item.ItemCase switch
        {
            ChatItem.ItemOneofCase.StandardMessage => item.StandardMessage.Reactions,
            ChatItem.ItemOneofCase.ContactMessage => item.ContactMessage.Reactions,
            _ => null
        };
        // Null here means the item type has no reaction list.
        if (reactions is null) return;
        foreach (var r in reactions)
        {
            // authorId 指向 Recipient，取它的 ACI 当作 senderId；缺 ACI 时直接跳过。
            if (string.IsNullOrWhiteSpace(r.Emoji)) continue;
            // A reaction by the local account resolves to localAci through the Self recipient.
            // Authors that are unknown, groups or lack a 16-byte ACI are skipped.
            var aci = RecipientAci(r.AuthorId, recipients, localAci);
            if (string.IsNullOrWhiteSpace(aci)) continue;
            // Called once per reaction; the store receives the message id, the author ACI and the
            // emoji text unchanged.
            await store.UpsertReactionAsync(messageId, aci!, r.Emoji, ct);
        }
    }

    /// <summary>
    /// 取附件的 transit CDN 定位信息，构造成传输层的附件指针。
    /// 没有 transitCdnKey 的附件走 media 路径（见 <see cref="ToMediaAttachment"/>）。
    /// </summary>
    internal static AttachmentPointer? ToTransitPointer(MessageAttachment attachment)
    {
        // A null pointer or locator is caught by the null check on locator, which is why pointer!
        // below cannot fail.
        var pointer = attachment.Pointer;
        var locator = pointer?.LocatorInfo;
        // Requires a present, non-blank transit CDN key; anything else is left to the media path
        // alone.
        if (locator is null || !locator.HasTransitCdnKey || string.IsNullOrWhiteSpace(locator.TransitCdnKey)) return null;
        // The attachment key must be exactly 64 bytes, the same rule ToMediaAttachment applies.
        if (locator.Key.Length != 64) return null;
        var ap = new AttachmentPointer
        {
            CdnKey = locator.TransitCdnKey,
            Key = locator.Key
        };
        // CdnNumber and Size stay at their defaults when the backup omits them or the size is 0.
        if (locator.HasTransitCdnNumber) ap.CdnNumber = locator.TransitCdnNumber;
        if (locator.Size > 0) ap.Size = locator.Size;
        if (pointer!.HasContentType) ap.ContentType = pointer.ContentType;
        if (pointer.HasFileName) ap.FileName = pointer.FileName;
        // Voice maps to flag 1 and GIF to 8, the same mapping as ToMediaAttachment; Preview reads
        // these bits back.
        ap.Flags = attachment.Flag switch
        {
            MessageAttachment.Types.Flag.VoiceMessage => 1u,
            MessageAttachment.Types.Flag.Gif => 8u,
            _ => 0u
        };
        return ap;
    }

    /// <summary>
    /// 取附件的媒体分层定位信息：素材名、CDN 编号和解密密钥，
    /// 供调用方按媒体路径拉取，使重装后不丢图。
    /// </summary>
    internal static BackupMediaAttachment? ToMediaAttachment(MessageAttachment attachment)
    {
        // Unlike the transit path, no transit key is needed, so an attachment with both kinds of
        // locator produces both results.
        var pointer = attachment.Pointer;
        var locator = pointer?.LocatorInfo;
        if (locator is null) return null;
        if (locator.Key.Length != 64) return null;
        var name = locator.MediaName?.Trim() ?? "";
        // With no media name, the lowercase hex of the plaintext hash is used instead; hash bytes
        // 0xAB 0x01 give "ab01".
        if (name.Length == 0 && locator.PlaintextHash.Length > 0)
            name = Convert.ToHexString(locator.PlaintextHash.Span).ToLowerInvariant();
        // With neither a media name nor a hash there is nothing to fetch by, so no record is made.
        if (name.Length == 0) return null;
        // The CDN number defaults to 3 when the locator does not set one.
        var cdn = locator.HasMediaTierCdnNumber ? (int)locator.MediaTierCdnNumber : 3;
        var key = locator.Key.ToByteArray();
        var size = locator.Size;
        var contentType = pointer!.HasContentType ? pointer.ContentType : null;
        var fileName = pointer.HasFileName ? pointer.FileName : null;
        var flags = attachment.Flag switch
        {
            MessageAttachment.Types.Flag.VoiceMessage => 1u,
            MessageAttachment.Types.Flag.Gif => 8u,
            _ => 0u
        };
        // MessageId is left empty here and filled in by ImportAsync once the owning message id is
        // known.
        return new BackupMediaAttachment(
            MessageId: "", MediaName: name, MediaTierCdnNumber: cdn, Key: key, Size: size,
            ContentType: contentType, FileName: fileName, Flags: flags);
    }

    /// <summary>
    /// 备份 <c>BodyRange</c> mentions → 本地 <see cref="MessageMention"/>。
    /// 备份里 <c>start</c> / <c>length</c> 是 UTF-16 code unit 偏移，与 C# 一致，不必再转码。
    /// </summary>
    private static IReadOnlyList<MessageMention>? ParseMentions(Text? text)
    {
        // Null rather than an empty list is returned when there are no ranges or no valid
        // mentions.
        if (text is null || text.BodyRanges.Count == 0)
            return null;
        var list = new List<MessageMention>(text.BodyRanges.Count);
        foreach (var range in text.BodyRanges)
        {
            // Style ranges sharing this list are left for ParseStyles.
            if (range.AssociatedValueCase != BodyRange.AssociatedValueOneofCase.MentionAci)
                continue;
            // Mention targets that are not 16 bytes are dropped; zero-length ranges are dropped as
            // well.
            var aci = GuidFrom16(range.MentionAci.ToByteArray());
            if (aci is null)
                continue;
            if (range.Length == 0)
                continue;
            // Start and length are copied unchanged as ints, with no clamping to the body length.
            list.Add(new MessageMention((int)range.Start, (int)range.Length, aci));
        }
        return list.Count > 0 ? list : null;
    }

    /// <summary>@ 高亮的替换名：本机账户 → 「你」；命中联系人 → 昵称等；否则回退短 ACI。</summary>
    private static string MentionName(
        string aci, IReadOnlyDictionary<ulong, Recipient> recipients, string localAci)
    {
        // The comparison ignores case, so an upper- or lower-case local ACI still maps to the self
        // label.
        if (string.Equals(aci, localAci, StringComparison.OrdinalIgnoreCase))
            return "你";

        // Each call scans every recipient, so the cost grows with the recipient count for every
        // mention in every preview.
        foreach (var recipient in recipients.Values)
        {
            if (recipient.DestinationCase != Recipient.DestinationOneofCase.Contact)
                continue;
            var contact = recipient.Contact;
            var recipientAci = GuidFrom16(contact.HasAci ? contact.Aci.ToByteArray() : null);
            if (!string.Equals(recipientAci, aci, StringComparison.OrdinalIgnoreCase))
                continue;
            // A matched contact with no nickname or profile name still falls back to the short
            // ACI.
            return ContactNickname(contact) ?? ContactProfileName(contact)
                ?? (aci.Length >= 8 ? aci[..8] : aci);
        }
        // An unmatched ACI shows its first 8 characters; "1234abcd-0000-..." becomes "1234abcd".
        return aci.Length >= 8 ? aci[..8] : aci;
    }

    /// <summary>备份 <c>BodyRange</c> 样式 → 本地行内样式（起止为 UTF-16 code unit，与 C# 一致）。</summary>
    private static IReadOnlyList<MessageTextStyle>? ParseStyles(Text? text)
    {
        if (text is null || text.BodyRanges.Count == 0)
            return null;
        var list = new List<MessageTextStyle>(text.BodyRanges.Count);
        foreach (var range in text.BodyRanges)
        {
            if (range.AssociatedValueCase != BodyRange.AssociatedValueOneofCase.Style)
                continue;
            // Any style outside these five, including an unset one, maps to null and the range is
            // skipped.
            var kind = range.Style switch
            {
                BodyRange.Types.Style.Bold => MessageTextStyleKind.Bold,
                BodyRange.Types.Style.Italic => MessageTextStyleKind.Italic,
                BodyRange.Types.Style.Spoiler => MessageTextStyleKind.Spoiler,
                BodyRange.Types.Style.Strikethrough => MessageTextStyleKind.Strikethrough,
                BodyRange.Types.Style.Monospace => MessageTextStyleKind.Monospace,
                _ => (MessageTextStyleKind?)null,
            };
            if (kind is null)
                continue;
            if (range.Length == 0)
                continue;
            list.Add(new MessageTextStyle((int)range.Start, (int)range.Length, kind.Value));
        }
        // As with mentions, an empty result is returned as null.
        return list.Count > 0 ? list : null;
    }

    /// <summary>会话列表 / 通知 / 搜索另存一份“像人看到的样子”的文本（@ 走昵称、样式语法剥净），和发送端 Preview 同构。</summary>
    private static string Preview(
        string? body,
        IReadOnlyList<AttachmentPointer> pointers,
        IReadOnlyList<BackupMediaAttachment> media,
        IReadOnlyList<MessageMention>? mentions,
        IReadOnlyList<MessageTextStyle>? styles,
        Func<string, string>? displayName)
    {
        // A whitespace-only body counts as empty here, so such a message is labelled by its
        // attachments.
        if (!string.IsNullOrWhiteSpace(body))
        {
            return ConversationPreview.FromWire(body, mentions, styles, displayName);
        }
        // The generic label covers a message with no usable body and no attachments.
        if (pointers.Count == 0 && media.Count == 0) return "[消息]";
        var flags = 0u;
        var contentType = "";
        string? fileName = null;
        // Only the first attachment decides the label, and the transit list is preferred over the
        // media list.
        if (pointers.Count > 0)
        {
            flags = pointers[0].Flags;
            contentType = pointers[0].ContentType ?? "";
            fileName = pointers[0].FileName;
        }
        else
        {
            flags = media[0].Flags;
            contentType = media[0].ContentType ?? "";
            fileName = media[0].FileName;
        }
        // Flag bits are checked before the content type, so a voice note stays "[语音]" even with an
        // audio/ type.
        if ((flags & 1u) != 0) return "[语音]";
        if ((flags & 8u) != 0) return "[GIF]";
        // Example: image/png named "a.png" gives "[图片] a.png", and without a file name just
        // "[图片]".
        if (contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            return string.IsNullOrWhiteSpace(fileName) ? "[图片]" : "[图片] " + fileName;
        if (contentType.StartsWith("video/", StringComparison.OrdinalIgnoreCase)) return "[视频]";
        if (contentType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase)) return "[音频]";
        // Any type not matched above, including an empty content type, is labelled as a file.
        return string.IsNullOrWhiteSpace(fileName) ? "[文件]" : "[文件] " + fileName;
    }

    /// <summary>
    /// 备份里的 LinkPreview 列表可能有多条（一般只放 1 条）；
    /// 只取首条，URL 为空时不生成预览。
    /// </summary>
    private static StoredLinkPreview? ToLinkPreview(StandardMessage standard)
    {
        // Only the first link preview is used; later entries are ignored.
        if (standard.LinkPreview.Count == 0) return null;
        var lp = standard.LinkPreview[0];
        if (string.IsNullOrWhiteSpace(lp.Url)) return null;
        return new StoredLinkPreview(
            Url: lp.Url,
            Title: lp.HasTitle ? lp.Title : null,
            Description: lp.HasDescription ? lp.Description : null);
    }

    /// <summary>
    /// Builds the quoted-message reference from the quote's author, target timestamp, text and
    /// first attachment.
    /// </summary>
    private static MessageQuote? ToQuote(
        Quote? quote,
        IReadOnlyDictionary<ulong, Recipient> recipients,
        string localAci)
    {
        if (quote is null) return null;
        // The author is null when the quoted recipient is unknown, is a group, or lacks a 16-byte
        // ACI.
        var authorAci = RecipientAci(quote.AuthorId, recipients, localAci);
        var body = quote.Text?.Body;
        string? contentType = null;
        string? fileName = null;
        // Only the first quoted attachment supplies content type and file name.
        if (quote.Attachments.Count > 0)
        {
            contentType = quote.Attachments[0].HasContentType ? quote.Attachments[0].ContentType : null;
            fileName = quote.Attachments[0].HasFileName ? quote.Attachments[0].FileName : null;
        }
        // A missing target timestamp becomes 0 rather than null.
        var targetTimestamp = quote.HasTargetSentTimestamp ? (long)quote.TargetSentTimestamp : 0L;
        return Core.Util.QuoteShare.FromParts(
            authorServiceId: authorAci,
            sentAtMs: targetTimestamp,
            text: body,
            attachmentContentType: contentType,
            attachmentFileName: fileName);
    }

    /// <summary>
    /// 根据 Recipient id 取 ACI 字符串。Contact 用 16 字节 ACI 解出 GUID；
    /// 引用到自己时 Self recipient 一样给出 localAci。
    /// </summary>
    private static string? RecipientAci(ulong recipientId, IReadOnlyDictionary<ulong, Recipient> recipients, string localAci)
    {
        // Unknown ids, groups and any destination other than Contact or Self give null.
        if (!recipients.TryGetValue(recipientId, out var r)) return null;
        return r.DestinationCase switch
        {
            Recipient.DestinationOneofCase.Contact => GuidFrom16(r.Contact.HasAci ? r.Contact.Aci.ToByteArray() : null),
            Recipient.DestinationOneofCase.Self => localAci,
            _ => null
        };
    }

    /// <summary>
    /// The id is built from chat id, sent date and author id, so it is the same on every import of
    /// the same backup. Items sharing all three values get the same id.
    /// </summary>
    private static string MessageId(ChatItem item)
        => $"backup:{item.ChatId}:{item.DateSent}:{item.AuthorId}";

    /// <summary>
    /// receivedAt 优先级：incoming.dateReceived → outgoing.dateReceived → dateSent。
    /// dateReceived 为 0 时兜底到 dateSent。
    /// </summary>
    private static long ReceivedAt(ChatItem item)
    {
        // Example: an incoming item with DateReceived 0 skips both checks and uses DateSent.
        if (item.Incoming is { DateReceived: > 0 } incoming) return (long)incoming.DateReceived;
        if (item.Outgoing is { DateReceived: > 0 } outgoing) return (long)outgoing.DateReceived;
        return (long)item.DateSent;
    }

    /// <summary>
    /// Uses the same contact-or-self resolution as RecipientAci, except outgoing items skip the
    /// lookup entirely.
    /// </summary>
    private static string? SenderId(ChatItem item, IReadOnlyDictionary<ulong, Recipient> recipients, string localAci)
    {
        // Outgoing items are attributed to the local account whatever their AuthorId holds.
        if (item.DirectionalDetailsCase == ChatItem.DirectionalDetailsOneofCase.Outgoing)
            return localAci;
        if (!recipients.TryGetValue(item.AuthorId, out var author)) return null;
        return author.DestinationCase switch
        {
            Recipient.DestinationOneofCase.Contact => GuidFrom16(author.Contact.HasAci ? author.Contact.Aci.ToByteArray() : null),
            Recipient.DestinationOneofCase.Self => localAci,
            _ => null
        };
    }

    /// <summary>
    /// 群资料：把备份里 Group.Snapshot 的描述、AccessControl、成员名单补进本地库，
    /// 群管理菜单的“成员资料 / 访问控制”才有内容可看。
    /// </summary>
    private static async Task ApplyGroupLocalFieldsAsync(IMessageStore store, string conversationId, Recipient recipient, CancellationToken ct)
    {
        // Non-group recipients and groups without a snapshot leave the group fields untouched.
        if (recipient.DestinationCase != Recipient.DestinationOneofCase.Group) return;
        var snapshot = recipient.Group.Snapshot;
        if (snapshot is null) return;
        // A blank description is not written, so an existing one is not cleared.
        var description = snapshot.Description?.DescriptionText;
        if (!string.IsNullOrWhiteSpace(description))
            await store.SetGroupDescriptionAsync(conversationId, description!, ct);
        var access = snapshot.AccessControl;
        // Access control is written only when at least one of the two settings is not Unknown, and
        // the enum values are stored as plain ints.
        if (access is not null && (access.Attributes != Group.Types.AccessControl.Types.AccessRequired.Unknown || access.Members != Group.Types.AccessControl.Types.AccessRequired.Unknown))
            await store.SetGroupAccessControlAsync(conversationId, (int)access.Attributes, (int)access.Members, ct);
        // An empty member list returns early, so the stored member list is left as is.
        if (snapshot.Members.Count == 0) return;
        var rows = new List<GroupMemberRow>();
        foreach (var m in snapshot.Members)
        {
            // Members whose user id is not 16 bytes are skipped; only the Administrator role sets
            // the admin flag.
            var aci = GuidFrom16(m.UserId.ToByteArray());
            if (aci is null) continue;
            rows.Add(new GroupMemberRow(aci, m.Role == Group.Types.Member.Types.Role.Administrator, null, null));
        }
        // The whole member list is replaced, together with the snapshot version, only when at
        // least one member survived.
        if (rows.Count > 0)
            await store.ReplaceGroupMembersAsync(conversationId, rows, snapshot.Version, ct);
    }

    /// <summary>
    /// 把备份里 Recipient.Contact 的可写字段补进本地库。
    /// 没写进去的话，重装出的联系人只有 ACI+名称，昵称 / 备注 / 用户名 / 手机号 / 资料昵称 / profile key 全丢。
    /// </summary>
    private static async Task ApplyContactLocalFieldsAsync(IMessageStore store, Recipient recipient, CancellationToken ct)
    {
        // Only contacts are handled, and one without a 16-byte ACI gets no local fields.
        if (recipient.DestinationCase != Recipient.DestinationOneofCase.Contact) return;
        var c = recipient.Contact;
        var aci = GuidFrom16(c.HasAci ? c.Aci.ToByteArray() : null);
        if (aci is null) return;
        // Each field is written only when present; absent fields never clear what the store
        // already has.
        var nickname = ContactNickname(c);
        if (nickname is not null)
            await store.SetContactNicknameAsync(aci, nickname, ct);
        if (!string.IsNullOrWhiteSpace(c.Note))
            await store.SetContactNoteAsync(aci, c.Note, ct);
        if (c.HasUsername && !string.IsNullOrWhiteSpace(c.Username))
            await store.SetContactUsernameAsync(aci, c.Username!, ct);
        var number = FormatE164(c);
        var profileName = ContactProfileName(c);
        var profileKey = ProfileKeyBytes(c);
        // The contact record is upserted only when the number, profile name or profile key is
        // present; the rest of its fields are left unset.
        if (number is not null || profileName is not null || profileKey is not null)
        {
            await store.UpsertContactAsync(new ContactRecord
            {
                ServiceId = aci,
                Number = number,
                ProfileName = profileName,
                ProfileKey = profileKey
            }, ct);
        }
    }

    /// <summary>
    /// 联系人隐私状态：备份里的屏蔽 / 隐藏 / 消息请求状态写进本地会话。
    /// </summary>
    private static async Task ApplyContactPrivacyAsync(
        IMessageStore store, string conversationId, Recipient recipient, CancellationToken ct)
    {
        // Only positive states are written; nothing here sets blocked, hidden or message-request
        // back to false.
        if (recipient.DestinationCase != Recipient.DestinationOneofCase.Contact) return;
        var c = recipient.Contact;
        if (c.Blocked)
            await store.SetConversationBlockedAsync(conversationId, true, ct);
        // Contact.Visibility 枚举的状态会话列表 / 过滤器里会用到，别留空。
        if (c.Visibility is Contact.Types.Visibility.HiddenMessageRequest
            or Contact.Types.Visibility.Hidden)
            await store.SetConversationHiddenAsync(conversationId, true, ct);
        // A hidden message request sets both the hidden flag and the message-request flag, while
        // plain Hidden sets only the hidden flag.
        if (c.Visibility == Contact.Types.Visibility.HiddenMessageRequest)
            await store.SetConversationMessageRequestAsync(conversationId, true, ct);
    }

    /// <summary>
    /// 联系人身份密钥：将备份中的 identityKey 入库为信任记录，
    /// Verified 状态一并带过来——重装后安全码继续有效，无需重新比对。
    /// </summary>
    private static async Task ApplyContactIdentityAsync(
        IMessageStore store, string localAci, Recipient recipient, CancellationToken ct)
    {
        if (recipient.DestinationCase != Recipient.DestinationOneofCase.Contact) return;
        var c = recipient.Contact;
        var aci = GuidFrom16(c.HasAci ? c.Aci.ToByteArray() : null);
        // No identity record is saved for the local account's own ACI.
        if (aci is null || string.Equals(aci, localAci, StringComparison.OrdinalIgnoreCase)) return;
        if (aci.StartsWith("PNI:", StringComparison.OrdinalIgnoreCase)) return; // PNI-only 记录无信任价值
        if (!c.HasIdentityKey) return;
        var bytes = c.IdentityKey.ToByteArray();
        // Only keys of 32 or 33 bytes are saved; any other length is ignored.
        if (bytes.Length is not (32 or 33)) return;
        await store.SaveIdentityAsync(aci, bytes, ct);
        // The verified mark is applied only after the key has been saved, and only for the
        // Verified state.
        if (c.IdentityState == Contact.Types.IdentityState.Verified)
            await store.MarkIdentityVerifiedAsync(aci, true, ct);
    }

    /// <summary>把 Contact.ProfileKey 安全地转成 32 字节；长度不对就丢弃。</summary>
    private static byte[]? ProfileKeyBytes(Contact c)
    {
        // A missing key, or one that is not exactly 32 bytes, gives null, and
        // ApplyContactLocalFieldsAsync then leaves it out of the record.
        if (!c.HasProfileKey) return null;
        var bytes = c.ProfileKey.ToByteArray();
        return bytes.Length == 32 ? bytes : null;
    }

    /// <summary><c>Contact.E164</c> uint64 → "+国家码号码" 这样的字符串；空返回 null。</summary>
    private static string? FormatE164(Contact c)
    {
        // A number of 0 is treated the same as a missing field.
        if (!c.HasE164 || c.E164 == 0) return null;
        return CdsiNative.FormatE164(c.E164);
    }

    /// <summary>备份里的 contact.nickname 拼成显示名；都空返回 null。</summary>
    private static string? ContactNickname(Contact c) =>
        ContactShare.JoinName(given: c.Nickname?.Given, family: c.Nickname?.Family, nickname: null);

    /// <summary>profileGivenName / profileFamilyName 拼成资料名；都空返回 null。</summary>
    private static string? ContactProfileName(Contact c) =>
        ContactShare.JoinName(given: c.ProfileGivenName, family: c.ProfileFamilyName, nickname: null);

    /// <summary>
    /// Every ACI in this importer passes through here, so the 16-byte rule covers contacts,
    /// senders, reaction authors, mentions and group members alike.
    /// </summary>
    private static string? GuidFrom16(byte[]? bytes)
    {
        if (bytes is null || bytes.Length != 16) return null;
        // GuidCompat builds the Guid and its default string form is what the store receives.
        return GuidCompat.FromBytes(bytes, true).ToString();
    }

    /// <summary>
    /// Holds what ToMessage produces for one item: the stored message, its transit pointers, its
    /// media records and its preview text. ImportAsync deconstructs it right after the call.
    /// </summary>
    private readonly record struct ParsedMessage(
        StoredChatMessage Message,
        List<AttachmentPointer> Transit,
        List<BackupMediaAttachment> Media,
        string Preview);
}
