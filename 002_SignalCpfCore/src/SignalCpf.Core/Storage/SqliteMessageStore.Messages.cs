using Microsoft.Data.Sqlite;
using SignalCpf.Core.Models;
using SignalCpf.Core.Util;

namespace SignalCpf.Storage;

// 消息、反应、附件与消息检索。
public sealed partial class SqliteMessageStore
{
    private const string MessageColumns =
        "m.id, m.conversation_id, m.sender, m.body, m.sent_at, m.received_at, m.is_outgoing, m.status, m.is_deleted, m.expire_timer, " +
        "m.expire_at, m.edited_at, m.is_view_once, m.view_once_opened, m.sealed_sender, m.story_author, m.story_sent_at, " +
        "m.deleted_by_admin, m.quote, m.mentions, m.link_preview, m.poll, m.shared_contact, m.text_styles";

    private static ChatMessage ReadMessageRow(SqliteDataReader r) => new(
        r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetInt64(4), r.GetInt64(5), Bool(r, 6),
        (MessageStatus)r.GetInt32(7),
        Quote: FromJson<MessageQuote>(r, 18),
        IsDeleted: Bool(r, 8), ExpireTimerSeconds: r.GetInt32(9), ExpireAtMs: Long(r, 10), EditedAtMs: Long(r, 11),
        Mentions: FromJson<List<MessageMention>>(r, 19), LinkPreview: FromJson<LinkPreview>(r, 20),
        IsViewOnce: Bool(r, 12), IsViewOnceOpened: Bool(r, 13), Poll: FromJson<PollInfo>(r, 21),
        SharedContact: FromJson<SharedContactInfo>(r, 22), SealedSenderIndicator: Bool(r, 14),
        TextStyles: FromJson<List<MessageTextStyle>>(r, 23),
        StoryContext: r.IsDBNull(15) ? null : new MessageStoryContext(r.GetString(15), r.GetInt64(16)),
        DeletedByAdminName: Str(r, 17));

    /// <summary>消息行补上附件与反应。</summary>
    private static List<ChatMessage> QueryMessages(SqliteConnection c, string sql, params object?[] args)
    {
        var rows = Query(c, sql, ReadMessageRow, args);
        for (var i = 0; i < rows.Count; i++)
        {
            var m = rows[i];
            var attachments = Query(c, AttachmentSelect + " WHERE message_id = $id ORDER BY seq, rowid", ReadAttachment, "$id", m.Id)
                .Select(a => ToInfo(a, m)).ToList();
            var reactions = Query(c, "SELECT author, emoji FROM reactions WHERE message_id = $id ORDER BY updated_at",
                rr => new MessageReaction(rr.GetString(0), rr.GetString(1)), "$id", m.Id);
            rows[i] = m with
            {
                Attachments = attachments.Count == 0 ? null : attachments,
                Reactions = reactions.Count == 0 ? null : reactions,
            };
        }
        return rows;
    }

    private List<ChatMessage> QueryMessages(string sql, params object?[] args)
    {
        using var c = Open();
        return QueryMessages(c, sql, args);
    }

    private static ChatMessage? FindMessage(SqliteConnection c, string messageId) =>
        QueryMessages(c, $"SELECT {MessageColumns} FROM messages m WHERE m.id = $id", "$id", messageId).FirstOrDefault();

    /// <summary>同 Id 已有则整条改写（备份重复导入）。</summary>
    public Task AddMessageAsync(ChatMessage message, CancellationToken ct = default)
    {
        WriteMessage(message, insert: true);
        return Task.CompletedTask;
    }

    public Task UpdateMessageAsync(ChatMessage message, CancellationToken ct = default)
    {
        WriteMessage(message, insert: false);
        return Task.CompletedTask;
    }

    private void WriteMessage(ChatMessage m, bool insert)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        var args = new object?[]
        {
            "$id", m.Id, "$conv", m.ConversationId, "$sender", m.SenderServiceId ?? "", "$body", m.Body ?? "",
            "$sent", m.SentAtMs, "$recv", m.ReceivedAtMs, "$out", m.IsOutgoing, "$status", m.Status, "$deleted", m.IsDeleted,
            "$expire", m.ExpireTimerSeconds, "$expireAt", m.ExpireAtMs, "$edited", m.EditedAtMs, "$vo", m.IsViewOnce,
            "$voOpened", m.IsViewOnceOpened, "$sealed", m.SealedSenderIndicator, "$storyAuthor", m.StoryContext?.AuthorServiceId,
            "$storySent", m.StoryContext?.SentAtMs, "$admin", m.DeletedByAdminName, "$quote", ToJson(m.Quote),
            "$mentions", m.Mentions is { Count: > 0 } ? ToJson(m.Mentions) : null, "$preview", ToJson(m.LinkPreview),
            "$poll", ToJson(m.Poll), "$shared", ToJson(m.SharedContact),
            "$styles", m.TextStyles is { Count: > 0 } ? ToJson(m.TextStyles) : null,
        };
        const string set = """
            conversation_id = $conv, sender = $sender, body = $body, sent_at = $sent, received_at = $recv, is_outgoing = $out,
            status = $status, is_deleted = $deleted, expire_timer = $expire, expire_at = $expireAt, edited_at = $edited,
            is_view_once = $vo, view_once_opened = $voOpened, sealed_sender = $sealed, story_author = $storyAuthor,
            story_sent_at = $storySent, deleted_by_admin = $admin, quote = $quote, mentions = $mentions, link_preview = $preview,
            poll = $poll, shared_contact = $shared, text_styles = $styles
            """;
        var written = insert
            ? Exec(c, $"""
                INSERT INTO messages(id, conversation_id, sender, body, sent_at, received_at, is_outgoing, status, is_deleted, expire_timer,
                  expire_at, edited_at, is_view_once, view_once_opened, sealed_sender, story_author, story_sent_at, deleted_by_admin,
                  quote, mentions, link_preview, poll, shared_contact, text_styles)
                VALUES ($id, $conv, $sender, $body, $sent, $recv, $out, $status, $deleted, $expire, $expireAt, $edited, $vo, $voOpened,
                  $sealed, $storyAuthor, $storySent, $admin, $quote, $mentions, $preview, $poll, $shared, $styles)
                ON CONFLICT(id) DO UPDATE SET {set}
                """, args)
            : Exec(c, $"UPDATE messages SET {set} WHERE id = $id", args);
        if (written > 0)
        {
            // 消息的附件就是它 Attachments 里的这些：逐个写入（保留下载时记下的 CDN 键），多余的删掉。
            var keep = new List<string>();
            var seq = 0;
            foreach (var a in m.Attachments ?? [])
            {
                keep.Add(a.Id);
                Exec(c, """
                    INSERT INTO attachments(id, message_id, file_name, content_type, size, local_path, is_voice, is_sticker, is_gif,
                      sticker_pack_id, sticker_id, seq)
                    VALUES ($id, $msg, $name, $type, $size, $path, $voice, $sticker, $gif, $pack, $sid, $seq)
                    ON CONFLICT(id) DO UPDATE SET message_id = excluded.message_id, file_name = excluded.file_name,
                      content_type = excluded.content_type, size = excluded.size, local_path = excluded.local_path,
                      is_voice = excluded.is_voice, is_sticker = excluded.is_sticker, is_gif = excluded.is_gif,
                      sticker_pack_id = excluded.sticker_pack_id, sticker_id = excluded.sticker_id, seq = excluded.seq
                    """,
                    "$id", a.Id, "$msg", m.Id, "$name", a.FileName ?? "", "$type", a.ContentType ?? "", "$size", a.Size,
                    "$path", a.LocalPath, "$voice", a.IsVoiceMessage, "$sticker", a.IsSticker, "$gif", a.IsGif,
                    "$pack", a.StickerPackId, "$sid", a.StickerId, "$seq", seq++);
            }
            using var del = Command(c, "DELETE FROM attachments WHERE message_id = $msg", ["$msg", m.Id]);
            if (keep.Count > 0)
            {
                del.CommandText += " AND id NOT IN (" + string.Join(", ", keep.Select((_, i) => "$k" + i)) + ")";
                for (var i = 0; i < keep.Count; i++) del.Parameters.AddWithValue("$k" + i, keep[i]);
            }
            del.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>最近的 <paramref name="limit"/> 条，按时间从旧到新。</summary>
    public Task<IReadOnlyList<ChatMessage>> GetMessagesAsync(string conversationId, int limit = 50, CancellationToken ct = default) =>
        Done<IReadOnlyList<ChatMessage>>(QueryMessages(
            $"SELECT * FROM (SELECT {MessageColumns}, m.rowid AS rid FROM messages m WHERE m.conversation_id = $conv " +
            "ORDER BY m.sent_at DESC, m.rowid DESC LIMIT $n) m ORDER BY m.sent_at, m.rid",
            "$conv", conversationId, "$n", limit));

    public Task<ChatMessage> GetMessageAsync(string messageId, CancellationToken ct = default)
    {
        using var c = Open();
        return Done(FindMessage(c, messageId)!);
    }

    public Task<IReadOnlyList<ChatMessage>> SearchMessagesAsync(string conversationId, string query, int limit = 50, CancellationToken ct = default) =>
        Done(Search(conversationId, query, limit));

    public Task<IReadOnlyList<ChatMessage>> SearchAllMessagesAsync(string query, int limit = 50, CancellationToken ct = default) =>
        Done(Search(null, query, limit));

    /// <summary>三个字符以上走 FTS5 trigram 短语查询，更短的（或 SQLite 不带 trigram 时）用 LIKE；新的在前。</summary>
    private IReadOnlyList<ChatMessage> Search(string? conversationId, string query, int limit)
    {
        if (string.IsNullOrWhiteSpace(query)) return [];
        var scope = conversationId is null ? "" : " AND m.conversation_id = $conv";
        if (FullTextSearchAvailable && MessageFtsQuery.CanUseFts(query))
        {
            return QueryMessages(
                $"SELECT {MessageColumns} FROM messages_fts f JOIN messages m ON m.rowid = f.rowid " +
                $"WHERE messages_fts MATCH $q AND m.is_deleted = 0{scope} ORDER BY m.sent_at DESC LIMIT $n",
                "$q", MessageFtsQuery.Quote(query), "$conv", conversationId, "$n", limit);
        }
        var like = "%" + query.Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
        return QueryMessages(
            $"SELECT {MessageColumns} FROM messages m WHERE m.body LIKE $q ESCAPE '\\' AND m.is_deleted = 0{scope} " +
            "ORDER BY m.sent_at DESC LIMIT $n",
            "$q", like, "$conv", conversationId, "$n", limit);
    }

    /// <summary>删掉到期的消息（连同附件行与反应），返回删掉的消息。</summary>
    public Task<IReadOnlyList<ChatMessage>> DeleteExpiredMessagesAsync(CancellationToken ct = default)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        const string where = "expire_at IS NOT NULL AND expire_at > 0 AND expire_at <= $now";
        var now = NowMs();
        var expired = QueryMessages(c, $"SELECT {MessageColumns} FROM messages m WHERE {where}", "$now", now);
        DeleteMessagesWhere(c, where, "$now", now);
        tx.Commit();
        return Done<IReadOnlyList<ChatMessage>>(expired);
    }

    private static void DeleteMessagesWhere(SqliteConnection c, string where, params object?[] args)
    {
        Exec(c, $"DELETE FROM attachments WHERE message_id IN (SELECT id FROM messages WHERE {where})", args);
        Exec(c, $"DELETE FROM reactions WHERE message_id IN (SELECT id FROM messages WHERE {where})", args);
        Exec(c, $"DELETE FROM messages WHERE {where}", args);
    }

    public Task<IReadOnlyList<ChatMessage>> FindMessagesByTimestampAsync(string conversationId, long sentAtMs, CancellationToken ct = default) =>
        Done<IReadOnlyList<ChatMessage>>(QueryMessages(
            $"SELECT {MessageColumns} FROM messages m WHERE m.conversation_id = $conv AND m.sent_at = $ts ORDER BY m.rowid",
            "$conv", conversationId, "$ts", sentAtMs));

    public Task<IReadOnlyList<ChatMessage>> FindOutgoingMessagesByTimestampAsync(long sentAtMs, CancellationToken ct = default) =>
        Done<IReadOnlyList<ChatMessage>>(QueryMessages(
            $"SELECT {MessageColumns} FROM messages m WHERE m.sent_at = $ts AND m.is_outgoing = 1 ORDER BY m.rowid", "$ts", sentAtMs));

    /// <summary>状态只往前走（待发 → 已发 → 已送达 → 已读；失败只覆盖待发）；变了返回新消息，没变返回 null。</summary>
    public Task<ChatMessage> TryUpgradeMessageStatusAsync(string messageId, MessageStatus status, CancellationToken ct = default)
    {
        using var c = Open();
        var current = FindMessage(c, messageId);
        if (current is null) return Done<ChatMessage>(null!);
        var upgrade = status == MessageStatus.Failed
            ? current.Status is MessageStatus.Pending or MessageStatus.Unspecified
            : StatusRank(status) > StatusRank(current.Status);
        if (!upgrade) return Done<ChatMessage>(null!);
        Exec(c, "UPDATE messages SET status = $s WHERE id = $id", "$s", status, "$id", messageId);
        return Done(current with { Status = status });
    }

    private static int StatusRank(MessageStatus s) => s switch
    {
        MessageStatus.Pending => 1,
        MessageStatus.Sent => 2,
        MessageStatus.Delivered => 3,
        MessageStatus.Read => 4,
        _ => 0,
    };

    /// <summary>阅后即焚已看：记下已看，媒体（附件行）不再保留。</summary>
    public Task<ChatMessage> MarkViewOnceOpenedAsync(string messageId, CancellationToken ct = default)
    {
        using var c = Open();
        Exec(c, "UPDATE messages SET view_once_opened = 1 WHERE id = $id", "$id", messageId);
        Exec(c, "DELETE FROM attachments WHERE message_id = $id", "$id", messageId);
        return Done(FindMessage(c, messageId)!);
    }

    public Task<ChatMessage> FindViewOnceAsync(string senderServiceId, long sentAtMs, CancellationToken ct = default) =>
        Done(QueryMessages(
            $"SELECT {MessageColumns} FROM messages m WHERE m.sender = $s COLLATE NOCASE AND m.sent_at = $ts AND m.is_view_once = 1 LIMIT 1",
            "$s", senderServiceId, "$ts", sentAtMs).FirstOrDefault()!);

    // ---- 反应：每人每条消息一个 ----

    public Task UpsertReactionAsync(string messageId, string authorServiceId, string emoji, CancellationToken ct = default)
    {
        Exec("""
            INSERT INTO reactions(message_id, author, emoji, updated_at) VALUES ($m, $a, $e, $t)
            ON CONFLICT(message_id, author) DO UPDATE SET emoji = excluded.emoji, updated_at = excluded.updated_at
            """, "$m", messageId, "$a", authorServiceId, "$e", emoji, "$t", NowMs());
        return Task.CompletedTask;
    }

    public Task RemoveReactionAsync(string messageId, string authorServiceId, CancellationToken ct = default)
    {
        Exec("DELETE FROM reactions WHERE message_id = $m AND author = $a", "$m", messageId, "$a", authorServiceId);
        return Task.CompletedTask;
    }

    // ---- 附件 ----

    private const string AttachmentSelect =
        "SELECT id, message_id, file_name, content_type, size, local_path, cdn_key, is_voice, is_sticker, is_gif, sticker_pack_id, sticker_id FROM attachments";

    private static AttachmentRecord ReadAttachment(SqliteDataReader r) => new()
    {
        Id = r.GetString(0), MessageId = r.GetString(1), FileName = r.GetString(2), ContentType = r.GetString(3),
        Size = r.GetInt64(4), LocalPath = Str(r, 5), CdnKey = Str(r, 6), IsVoiceMessage = Bool(r, 7), IsSticker = Bool(r, 8),
        IsGif = Bool(r, 9), StickerPackId = Str(r, 10), StickerId = r.IsDBNull(11) ? null : r.GetInt32(11),
    };

    private static AttachmentInfo ToInfo(AttachmentRecord a, ChatMessage m) => new(
        a.Id, a.MessageId, a.FileName, a.ContentType, a.Size, a.LocalPath!, m.SentAtMs, a.IsVoiceMessage, a.IsSticker, a.IsGif,
        a.StickerPackId, a.StickerId, m.IsOutgoing, m.SenderServiceId);

    public Task SaveAttachmentMetaAsync(AttachmentRecord attachment, CancellationToken ct = default)
    {
        Exec("""
            INSERT INTO attachments(id, message_id, file_name, content_type, size, local_path, cdn_key, is_voice, is_sticker, is_gif,
              sticker_pack_id, sticker_id)
            VALUES ($id, $msg, $name, $type, $size, $path, $cdn, $voice, $sticker, $gif, $pack, $sid)
            ON CONFLICT(id) DO UPDATE SET message_id = excluded.message_id, file_name = excluded.file_name,
              content_type = excluded.content_type, size = excluded.size, local_path = excluded.local_path,
              cdn_key = COALESCE(excluded.cdn_key, cdn_key), is_voice = excluded.is_voice, is_sticker = excluded.is_sticker,
              is_gif = excluded.is_gif, sticker_pack_id = excluded.sticker_pack_id, sticker_id = excluded.sticker_id
            """,
            "$id", attachment.Id, "$msg", attachment.MessageId, "$name", attachment.FileName, "$type", attachment.ContentType,
            "$size", attachment.Size, "$path", attachment.LocalPath, "$cdn", attachment.CdnKey, "$voice", attachment.IsVoiceMessage,
            "$sticker", attachment.IsSticker, "$gif", attachment.IsGif, "$pack", attachment.StickerPackId, "$sid", attachment.StickerId);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<AttachmentRecord>> ListAttachmentsAsync(string messageId, CancellationToken ct = default) =>
        Done<IReadOnlyList<AttachmentRecord>>(Query(AttachmentSelect + " WHERE message_id = $id ORDER BY seq, rowid",
            ReadAttachment, "$id", messageId));

    /// <summary>会话里已存的附件（不含已删与阅后即焚的），新的在前。</summary>
    public Task<IReadOnlyList<AttachmentInfo>> ListConversationMediaAsync(string conversationId, int limit = 80, CancellationToken ct = default) =>
        Done<IReadOnlyList<AttachmentInfo>>(Query("""
            SELECT a.id, a.message_id, a.file_name, a.content_type, a.size, a.local_path, m.sent_at, a.is_voice, a.is_sticker, a.is_gif,
              a.sticker_pack_id, a.sticker_id, m.is_outgoing, m.sender
            FROM attachments a JOIN messages m ON m.id = a.message_id
            WHERE m.conversation_id = $conv AND m.is_deleted = 0 AND m.is_view_once = 0 AND a.local_path IS NOT NULL
            ORDER BY m.sent_at DESC, a.seq LIMIT $n
            """,
            r => new AttachmentInfo(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetInt64(4), r.GetString(5),
                r.GetInt64(6), Bool(r, 7), Bool(r, 8), Bool(r, 9), Str(r, 10), r.IsDBNull(11) ? null : r.GetInt32(11), Bool(r, 12),
                r.GetString(13)),
            "$conv", conversationId, "$n", limit));
}
