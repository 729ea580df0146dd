/*
 * Stores sticker packs and their files, call history and call links, stories with their viewers
 * and per-recipient send states, and story distribution lists. Most writes are single upserts
 * keyed on the table's natural key. Their ON CONFLICT clauses decide which fields may be
 * overwritten and which only move one way: unseen only clears, viewed and reply flags only get
 * set, and a viewer's time only moves earlier. Story deletions remove the viewer and send-state
 * rows in the same transaction as the story row. Story replies and reply flags are read from the
 * messages table through its story_author and story_sent_at columns.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SignalCpf.Core.Models;
using SignalCpf.Core.Util;

namespace SignalCpf.Storage;

// 贴纸、通话记录与通话链接、动态与分发名单。
public sealed partial class SqliteMessageStore
{
    // ---- 贴纸 ----

    private const string StickerPackSelect = "SELECT pack_id, pack_key, title, author, cover_id, position, is_deleted FROM sticker_packs";

    /// <summary>
    /// A null pack key is read back as an empty array.
    /// </summary>
    private static StickerPackRow ReadStickerPack(SqliteDataReader r) => new()
    {
        PackId = r.GetString(0), PackKey = Bytes(r, 1) ?? [], Title = Str(r, 2), Author = Str(r, 3), CoverId = r.GetInt32(4),
        Position = r.GetInt32(5), IsDeleted = Bool(r, 6),
    };

    /// <summary>标题、作者、封面只在给出时覆盖；已有的排序位置由 <see cref="SetStickerPackPositionsAsync"/> 改。</summary>
    public Task UpsertStickerPackAsync(StickerPackRow pack, CancellationToken ct = default)
    {
        // position is not in the update list, so an upsert keeps the stored order. Title and
        // author keep their stored values when null, and the cover is replaced only by a value
        // above 0, so a cover of 0 keeps the old one. The key and the deleted flag are always
        // overwritten.
        Exec("""
            INSERT INTO sticker_packs(pack_id, pack_key, title, author, cover_id, position, is_deleted) VALUES ($id, $key, $t, $a, $cover, $pos, $del)
            ON CONFLICT(pack_id) DO UPDATE SET pack_key = excluded.pack_key, title = COALESCE(excluded.title, title),
              author = COALESCE(excluded.author, author), cover_id = CASE WHEN excluded.cover_id > 0 THEN excluded.cover_id ELSE cover_id END,
              is_deleted = excluded.is_deleted
            """, "$id", pack.PackId, "$key", pack.PackKey, "$t", pack.Title, "$a", pack.Author, "$cover", pack.CoverId,
            "$pos", pack.Position, "$del", pack.IsDeleted);
        return Task.CompletedTask;
    }

    public Task SetStickerPackDeletedAsync(string packId, bool deleted, CancellationToken ct = default)
    {
        Exec("UPDATE sticker_packs SET is_deleted = $d WHERE pack_id = $id", "$d", deleted, "$id", packId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The whole batch is one transaction. Pack ids with no row are ignored by the UPDATE.
    /// </summary>
    public Task SetStickerPackPositionsAsync(IReadOnlyList<(string PackId, int Position)> positions, CancellationToken ct = default)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        foreach (var (packId, position) in positions)
            Exec(c, "UPDATE sticker_packs SET position = $p WHERE pack_id = $id", "$p", position, "$id", packId);
        tx.Commit();
        return Task.CompletedTask;
    }

    public Task UpsertStickerFileAsync(StickerFileRow sticker, CancellationToken ct = default)
    {
        // content_type falls back to image/webp when null and is always overwritten. Emoji and
        // local path change only when a value is given.
        Exec("""
            INSERT INTO sticker_files(pack_id, sticker_id, emoji, content_type, local_path) VALUES ($p, $s, $e, $t, $l)
            ON CONFLICT(pack_id, sticker_id) DO UPDATE SET emoji = COALESCE(excluded.emoji, emoji), content_type = excluded.content_type,
              local_path = COALESCE(excluded.local_path, local_path)
            """, "$p", sticker.PackId, "$s", sticker.StickerId, "$e", sticker.Emoji, "$t", sticker.ContentType ?? "image/webp",
            "$l", sticker.LocalPath);
        return Task.CompletedTask;
    }

    public Task<StickerPackRow> GetStickerPackAsync(string packId, CancellationToken ct = default) =>
        Done(One(StickerPackSelect + " WHERE pack_id = $id", ReadStickerPack, "$id", packId)!);

    /// <summary>全部贴纸包（含标记删除的），按显示顺序：位次高的在前。</summary>
    public Task<IReadOnlyList<StickerPackRow>> ListStickerPacksAsync(CancellationToken ct = default) =>
        Done<IReadOnlyList<StickerPackRow>>(Query(StickerPackSelect + " ORDER BY position DESC, rowid", ReadStickerPack));

    /// <summary>
    /// Reader indexes match the column list used by both sticker-file SELECTs below.
    /// </summary>
    private static StickerFileRow ReadStickerFile(SqliteDataReader r) => new()
    {
        PackId = r.GetString(0), StickerId = r.GetInt32(1), Emoji = Str(r, 2), ContentType = r.GetString(3), LocalPath = Str(r, 4),
    };

    public Task<IReadOnlyList<StickerFileRow>> ListStickerFilesAsync(string packId, CancellationToken ct = default) =>
        Done<IReadOnlyList<StickerFileRow>>(Query(
            "SELECT pack_id, sticker_id, emoji, content_type, local_path FROM sticker_files WHERE pack_id = $p ORDER BY sticker_id",
            ReadStickerFile, "$p", packId));

    public Task<StickerFileRow> GetStickerFileAsync(string packId, int stickerId, CancellationToken ct = default) =>
        Done(One("SELECT pack_id, sticker_id, emoji, content_type, local_path FROM sticker_files WHERE pack_id = $p AND sticker_id = $s",
            ReadStickerFile, "$p", packId, "$s", stickerId)!);

    // ---- 通话记录：按 (CallId, ConversationId) 一行 ----

    private const string CallSelect =
        "SELECT call_id, conversation_id, peer, is_outgoing, media, accepted, end_reason, timestamp, expires_at, unseen FROM call_history";

    /// <summary>
    /// call_id is held as a signed 64-bit column. The unchecked cast maps it back to the full ulong
    /// range, so ids above long.MaxValue round-trip through negative stored values.
    /// </summary>
    private static CallHistoryItem ReadCall(SqliteDataReader r) => new(
        unchecked((ulong)r.GetInt64(0)), r.GetString(1), r.GetString(2), Bool(r, 3), (DirectCallMediaKind)r.GetInt32(4), Bool(r, 5),
        (DirectCallEndReason)r.GetInt32(6), r.GetInt64(7), Long(r, 8), Bool(r, 9));

    /// <summary>
    /// 新的一行：未接来电记为未看（<see cref="CallHistoryUnseen.IsUnseenOnInsert"/>），没给到期时间时按会话的限时消息设置算
    /// （<see cref="CallHistoryExpire.TryExpiresAt"/>）；已看过的行再写入时不变回未看。
    /// </summary>
    public Task UpsertCallHistoryAsync(CallHistoryItem item, CancellationToken ct = default)
    {
        using var c = Open();
        // The conversation's disappearing-message timer is used only when the item has no expiry
        // time of its own. It is 0 when the conversation is unknown.
        var timer = FindConversation(c, item.ConversationId)?.ExpireTimerSeconds ?? 0;
        // unseen = MIN(...) means a row already marked seen (0) never goes back to unseen. On
        // insert, unseen comes from the item's flag or from IsUnseenOnInsert. A null peer is
        // stored as "", and all other fields are overwritten.
        Exec(c, """
            INSERT INTO call_history(call_id, conversation_id, peer, is_outgoing, media, accepted, end_reason, timestamp, expires_at, unseen)
            VALUES ($id, $conv, $peer, $out, $media, $acc, $end, $ts, $exp, $unseen)
            ON CONFLICT(call_id, conversation_id) DO UPDATE SET peer = excluded.peer, is_outgoing = excluded.is_outgoing,
              media = excluded.media, accepted = excluded.accepted, end_reason = excluded.end_reason, timestamp = excluded.timestamp,
              expires_at = excluded.expires_at, unseen = MIN(unseen, excluded.unseen)
            """, "$id", item.CallId, "$conv", item.ConversationId, "$peer", item.PeerServiceId ?? "", "$out", item.IsOutgoing,
            "$media", item.Media, "$acc", item.Accepted, "$end", item.EndReason, "$ts", item.TimestampMs,
            "$exp", item.ExpiresAtMs ?? CallHistoryExpire.TryExpiresAt(item.TimestampMs, timer),
            "$unseen", item.Unseen || CallHistoryUnseen.IsUnseenOnInsert(item));
        return Task.CompletedTask;
    }

    public Task<CallHistoryItem> GetCallHistoryAsync(ulong callId, string conversationId, CancellationToken ct = default) =>
        Done(One(CallSelect + " WHERE call_id = $id AND conversation_id = $conv", ReadCall, "$id", callId, "$conv", conversationId)!);

    public Task<IReadOnlyList<CallHistoryItem>> ListCallHistoryAsync(int limit = 50, CancellationToken ct = default) =>
        Done<IReadOnlyList<CallHistoryItem>>(Query(CallSelect + " ORDER BY timestamp DESC LIMIT $n", ReadCall, "$n", limit));

    public Task DeleteCallHistoryAsync(ulong callId, string conversationId, CancellationToken ct = default)
    {
        Exec("DELETE FROM call_history WHERE call_id = $id AND conversation_id = $conv", "$id", callId, "$conv", conversationId);
        return Task.CompletedTask;
    }

    /// <summary>清掉这次通话及其之前（时间不晚于它）的全部记录。</summary>
    public Task<int> ClearCallHistoryBeforeAsync(long timestampMs, ulong callId, CancellationToken ct = default) =>
        Done(Exec("DELETE FROM call_history WHERE timestamp <= $ts OR call_id = $id", "$ts", timestampMs, "$id", callId));

    /// <summary>
    /// Clears unseen on rows at or before the timestamp, plus the given call even if it is later.
    /// unseen = 1 in the WHERE clause keeps rows that are already seen out of the returned count.
    /// </summary>
    public Task<int> MarkCallHistoryReadBeforeAsync(long timestampMs, ulong callId, CancellationToken ct = default) =>
        Done(Exec("UPDATE call_history SET unseen = 0 WHERE unseen = 1 AND (timestamp <= $ts OR call_id = $id)",
            "$ts", timestampMs, "$id", callId));

    public Task<CallHistoryItem> GetLatestUnseenCallHistoryInConversationAsync(IReadOnlyList<string> conversationIds, CancellationToken ct = default)
    {
        // A null or empty list returns a null result without running a query.
        if (conversationIds is not { Count: > 0 }) return Done<CallHistoryItem>(null!);
        var (inList, args) = InList("$c", conversationIds);
        return Done(One(CallSelect + $" WHERE unseen = 1 AND conversation_id IN ({inList}) ORDER BY timestamp DESC LIMIT 1", ReadCall, args)!);
    }

    public Task<int> MarkCallHistoryReadInConversationBeforeAsync(IReadOnlyList<string> conversationIds, long timestampMs, ulong callId, CancellationToken ct = default)
    {
        // A null or empty list returns 0 without touching the table.
        if (conversationIds is not { Count: > 0 }) return Done(0);
        var (inList, args) = InList("$c", conversationIds);
        // The collection expression appends the $ts and $id name/value pairs after the IN-list
        // pairs, forming one flat argument array.
        return Done(Exec($"UPDATE call_history SET unseen = 0 WHERE unseen = 1 AND conversation_id IN ({inList}) AND (timestamp <= $ts OR call_id = $id)",
            [.. args, "$ts", timestampMs, "$id", callId]));
    }

    /// <summary>
    /// Rows with a null or 0 expiry are kept; the others are deleted once their expiry is no later
    /// than now.
    /// </summary>
    public Task<int> DeleteExpiredCallHistoryAsync(CancellationToken ct = default) =>
        Done(Exec("DELETE FROM call_history WHERE expires_at IS NOT NULL AND expires_at > 0 AND expires_at <= $now", "$now", NowMs()));

    /// <summary>
    /// Builds numbered parameter names and a flat name,value array, so values never enter the SQL
    /// text. Example: prefix "$c" with values [a, b] gives "$c0, $c1" and ["$c0", a, "$c1", b].
    /// </summary>
    private static (string InList, object?[] Args) InList(string prefix, IReadOnlyList<string> values)
    {
        var args = new List<object?>();
        for (var i = 0; i < values.Count; i++) { args.Add(prefix + i); args.Add(values[i]); }
        return (string.Join(", ", values.Select((_, i) => prefix + i)), args.ToArray());
    }

    // ---- 通话链接 ----

    private const string CallLinkSelect = "SELECT room_id, root_key, admin_passkey, deleted_at, name, restrictions, expiration FROM call_links";

    /// <summary>
    /// Reader indexes follow the column order of CallLinkSelect.
    /// </summary>
    private static CallLinkRow ReadCallLink(SqliteDataReader r) => new(
        r.GetString(0), Bytes(r, 1)!, Bytes(r, 2)!, r.GetInt64(3), Str(r, 4), Str(r, 5), r.GetInt64(6));

    public Task UpsertCallLinkAsync(CallLinkRow row, CancellationToken ct = default)
    {
        // Unlike the sticker and contact merges, every column is replaced on conflict, so null
        // fields in the row overwrite stored values.
        Exec("""
            INSERT INTO call_links(room_id, root_key, admin_passkey, deleted_at, name, restrictions, expiration) VALUES ($id, $root, $admin, $del, $n, $r, $e)
            ON CONFLICT(room_id) DO UPDATE SET root_key = excluded.root_key, admin_passkey = excluded.admin_passkey,
              deleted_at = excluded.deleted_at, name = excluded.name, restrictions = excluded.restrictions, expiration = excluded.expiration
            """, "$id", row.RoomId, "$root", row.RootKey, "$admin", row.AdminPasskey, "$del", row.DeletedAtMs, "$n", row.Name,
            "$r", row.Restrictions, "$e", row.ExpirationUnixSeconds);
        return Task.CompletedTask;
    }

    public Task<CallLinkRow> GetCallLinkByRoomIdAsync(string roomId, CancellationToken ct = default) =>
        Done(One(CallLinkSelect + " WHERE room_id = $id", ReadCallLink, "$id", roomId)!);

    /// <summary>
    /// Matches on the root key blob exactly.
    /// </summary>
    public Task<CallLinkRow> GetCallLinkByRootKeyAsync(byte[] rootKey, CancellationToken ct = default) =>
        Done(One(CallLinkSelect + " WHERE root_key = $k", ReadCallLink, "$k", rootKey)!);

    public Task<IReadOnlyList<CallLinkRow>> ListCallLinksAsync(CancellationToken ct = default) =>
        Done<IReadOnlyList<CallLinkRow>>(Query(CallLinkSelect + " ORDER BY rowid", ReadCallLink));

    // ---- 动态：按 (作者, 发送时间) 一行 ----

    private const string StorySelect =
        "SELECT author, ts, expires_at, is_outgoing, is_group, conversation_id, preview, allows_replies, payload, local_path, viewed, " +
        "has_replies, has_replies_from_self FROM stories";

    /// <summary>
    /// Reader indexes follow the column order of StorySelect.
    /// </summary>
    private static StoryItem ReadStory(SqliteDataReader r) => new(
        r.GetString(0), r.GetInt64(1), r.GetInt64(2), Bool(r, 3), Bool(r, 4), Str(r, 5), Str(r, 6), Bool(r, 7), Bytes(r, 8),
        Str(r, 9), Bool(r, 10), Bool(r, 11), Bool(r, 12));

    /// <summary>同一条动态再收到时，已看过、本地文件与回复标记不丢。</summary>
    public Task UpsertStoryAsync(StoryItem item, CancellationToken ct = default)
    {
        // Receiving the same story again keeps the stored payload and local path when the new ones
        // are null. MAX lets viewed and the two reply flags change only from 0 to 1. Every other
        // field is overwritten.
        Exec("""
            INSERT INTO stories(author, ts, expires_at, is_outgoing, is_group, conversation_id, preview, allows_replies, payload, local_path,
              viewed, has_replies, has_replies_from_self)
            VALUES ($a, $ts, $exp, $out, $group, $conv, $preview, $replies, $payload, $path, $viewed, $hr, $hrs)
            ON CONFLICT(author, ts) DO UPDATE SET expires_at = excluded.expires_at, is_outgoing = excluded.is_outgoing,
              is_group = excluded.is_group, conversation_id = excluded.conversation_id, preview = excluded.preview,
              allows_replies = excluded.allows_replies, payload = COALESCE(excluded.payload, payload),
              local_path = COALESCE(excluded.local_path, local_path), viewed = MAX(viewed, excluded.viewed),
              has_replies = MAX(has_replies, excluded.has_replies), has_replies_from_self = MAX(has_replies_from_self, excluded.has_replies_from_self)
            """, "$a", item.AuthorServiceId, "$ts", item.TimestampMs, "$exp", item.ExpiresAtMs, "$out", item.IsOutgoing,
            "$group", item.IsGroup, "$conv", item.ConversationId, "$preview", item.Preview, "$replies", item.AllowsReplies,
            "$payload", item.Payload, "$path", item.LocalPath, "$viewed", item.Viewed, "$hr", item.HasReplies,
            "$hrs", item.HasRepliesFromSelf);
        return Task.CompletedTask;
    }

    public Task<StoryItem> GetStoryAsync(string authorServiceId, long timestampMs, CancellationToken ct = default) =>
        Done(One(StorySelect + " WHERE author = $a AND ts = $ts", ReadStory, "$a", authorServiceId, "$ts", timestampMs)!);

    public Task SetStoryLocalPathAsync(string authorServiceId, long timestampMs, string localPath, CancellationToken ct = default)
    {
        // Has no effect when no story has this author and timestamp.
        Exec("UPDATE stories SET local_path = $p WHERE author = $a AND ts = $ts", "$p", localPath, "$a", authorServiceId, "$ts", timestampMs);
        return Task.CompletedTask;
    }

    /// <summary>true：这条动态此刻才记为已看。</summary>
    public Task<bool> MarkStoryViewedAsync(string authorServiceId, long timestampMs, CancellationToken ct = default) =>
        Done(Exec("UPDATE stories SET viewed = 1 WHERE author = $a AND ts = $ts AND viewed = 0", "$a", authorServiceId, "$ts", timestampMs) > 0);

    public Task SetStoryExpiresAtAsync(string authorServiceId, long timestampMs, long expiresAtMs, CancellationToken ct = default)
    {
        Exec("UPDATE stories SET expires_at = $e WHERE author = $a AND ts = $ts", "$e", expiresAtMs, "$a", authorServiceId, "$ts", timestampMs);
        return Task.CompletedTask;
    }

    /// <summary>未过期的动态，新的在前。</summary>
    public Task<IReadOnlyList<StoryItem>> ListStoriesAsync(int limit = 50, CancellationToken ct = default) =>
        Done<IReadOnlyList<StoryItem>>(Query(StorySelect + " WHERE expires_at = 0 OR expires_at > $now ORDER BY ts DESC LIMIT $n",
            ReadStory, "$now", NowMs(), "$n", limit));

    /// <summary>
    /// One "now" is used for all three statements, so the viewer and send-state rows that are
    /// removed belong to exactly the stories deleted last. An expiry of 0 means the story never
    /// expires.
    /// </summary>
    public Task<int> DeleteExpiredStoriesAsync(CancellationToken ct = default)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        const string expired = "SELECT author, ts FROM stories WHERE expires_at > 0 AND expires_at <= $now";
        var now = NowMs();
        Exec(c, $"DELETE FROM story_viewers WHERE (author, ts) IN ({expired})", "$now", now);
        Exec(c, $"DELETE FROM story_send_states WHERE (author, ts) IN ({expired})", "$now", now);
        var n = Exec(c, "DELETE FROM stories WHERE expires_at > 0 AND expires_at <= $now", "$now", now);
        tx.Commit();
        return Done(n);
    }

    public Task<bool> DeleteStoryAsync(string authorServiceId, long timestampMs, CancellationToken ct = default)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        // One name/value array is shared by all three deletes. The returned flag reflects only
        // whether the story row itself existed.
        var args = new object?[] { "$a", authorServiceId, "$ts", timestampMs };
        Exec(c, "DELETE FROM story_viewers WHERE author = $a AND ts = $ts", args);
        Exec(c, "DELETE FROM story_send_states WHERE author = $a AND ts = $ts", args);
        var n = Exec(c, "DELETE FROM stories WHERE author = $a AND ts = $ts", args);
        tx.Commit();
        return Done(n > 0);
    }

    public Task UpsertStoryViewerAsync(string authorServiceId, long timestampMs, string viewerServiceId, long viewedAtMs, CancellationToken ct = default)
    {
        // 记第一次看到的时间
        Exec("""
            INSERT INTO story_viewers(author, ts, viewer, viewed_at) VALUES ($a, $ts, $v, $at)
            ON CONFLICT(author, ts, viewer) DO UPDATE SET viewed_at = MIN(viewed_at, excluded.viewed_at)
            """, "$a", authorServiceId, "$ts", timestampMs, "$v", viewerServiceId, "$at", viewedAtMs);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The most recent viewer comes first.
    /// </summary>
    public Task<IReadOnlyList<StoryViewer>> ListStoryViewersAsync(string authorServiceId, long timestampMs, CancellationToken ct = default) =>
        Done<IReadOnlyList<StoryViewer>>(Query("SELECT viewer, viewed_at FROM story_viewers WHERE author = $a AND ts = $ts ORDER BY viewed_at DESC",
            r => new StoryViewer(r.GetString(0), r.GetInt64(1)), "$a", authorServiceId, "$ts", timestampMs));

    /// <summary>回执可能乱序到达：状态只往前走（失败只覆盖待发）。</summary>
    public Task UpsertStorySendStateAsync(string authorServiceId, long timestampMs, string recipientServiceId, StorySendStatus status, long updatedAtMs, CancellationToken ct = default)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        // The current status is read inside the same transaction as the write, so the comparison
        // and the write use the same row.
        var current = Query(c, "SELECT status FROM story_send_states WHERE author = $a AND ts = $ts AND recipient = $r",
            r => (StorySendStatus)r.GetInt32(0), "$a", authorServiceId, "$ts", timestampMs, "$r", recipientServiceId);
        // With no row yet, any status is written. A Failed status is written only over Pending.
        // Any other status is written over Failed, or over a status that is numerically lower, so
        // the enum's order defines "forward". Example: with Delivered stored, a late status of
        // lower value is dropped. An early return commits nothing.
        if (current.Count > 0 && !(status == StorySendStatus.Failed
                ? current[0] == StorySendStatus.Pending
                : current[0] == StorySendStatus.Failed || status > current[0]))
            return Task.CompletedTask;
        Exec(c, """
            INSERT INTO story_send_states(author, ts, recipient, status, updated_at) VALUES ($a, $ts, $r, $s, $at)
            ON CONFLICT(author, ts, recipient) DO UPDATE SET status = excluded.status, updated_at = excluded.updated_at
            """, "$a", authorServiceId, "$ts", timestampMs, "$r", recipientServiceId, "$s", status, "$at", updatedAtMs);
        tx.Commit();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Ordered by recipient id.
    /// </summary>
    public Task<IReadOnlyList<StorySendState>> ListStorySendStatesAsync(string authorServiceId, long timestampMs, CancellationToken ct = default) =>
        Done<IReadOnlyList<StorySendState>>(Query(
            "SELECT recipient, status, updated_at FROM story_send_states WHERE author = $a AND ts = $ts ORDER BY recipient",
            r => new StorySendState(r.GetString(0), (StorySendStatus)r.GetInt32(1), r.GetInt64(2)), "$a", authorServiceId, "$ts", timestampMs));

    /// <summary>这条动态的回复（未删的），按时间从旧到新。</summary>
    public Task<IReadOnlyList<ChatMessage>> ListStoryRepliesAsync(string authorServiceId, long timestampMs, int limit = 50, CancellationToken ct = default) =>
        Done<IReadOnlyList<ChatMessage>>(QueryMessages(
            $"SELECT {MessageColumns} FROM messages m WHERE m.story_author = $a AND m.story_sent_at = $ts AND m.is_deleted = 0 " +
            "ORDER BY m.sent_at LIMIT $n", "$a", authorServiceId, "$ts", timestampMs, "$n", limit));

    /// <summary>每条有回复的动态（键为 <see cref="Core.Util.StoryReplyWire.FlagsKey"/>）：有无回复、自己有无回复。</summary>
    public Task<IReadOnlyDictionary<string, StoryReplyFlags>> ListStoryReplyFlagsAsync(string selfAci, CancellationToken ct = default)
    {
        // Groups non-deleted story replies by author (ignoring case) and story timestamp.
        // MAX(sender = $self COLLATE NOCASE) is 1 when any reply in the group was sent by selfAci.
        // A null selfAci is passed as "".
        var rows = Query("""
            SELECT story_author, story_sent_at, MAX(sender = $self COLLATE NOCASE) FROM messages
            WHERE story_author IS NOT NULL AND is_deleted = 0 GROUP BY lower(story_author), story_sent_at
            """, r => (Author: r.GetString(0), Ts: r.GetInt64(1), Self: Bool(r, 2)), "$self", selfAci ?? "");
        // Keys are built by StoryReplyWire.FlagsKey from each group's author and timestamp.
        // HasReplies is always true because only stories that have replies appear.
        return Done<IReadOnlyDictionary<string, StoryReplyFlags>>(rows.ToDictionary(
            x => Core.Util.StoryReplyWire.FlagsKey(x.Author, x.Ts), x => new StoryReplyFlags(true, x.Self)));
    }

    // ---- 动态分发名单 ----

    private const string ListSelect = "SELECT id, name, recipients, deleted_at, allows_replies, is_block_list FROM story_lists";

    /// <summary>
    /// Recipients are stored as JSON array text, and a JSON null reads back as an empty list.
    /// </summary>
    private static StoryDistributionList ReadList(SqliteDataReader r) => new(
        r.GetString(0), r.GetString(1), JsonSerializer.Deserialize<List<string>>(r.GetString(2)) ?? [], r.GetInt64(3), Bool(r, 4), Bool(r, 5));

    public Task UpsertStoryDistributionListAsync(StoryDistributionList list, CancellationToken ct = default)
    {
        // Every column is replaced on conflict. A null name is stored as "", and null recipients
        // are stored as an empty JSON array.
        Exec("""
            INSERT INTO story_lists(id, name, recipients, deleted_at, allows_replies, is_block_list) VALUES ($id, $n, $r, $d, $a, $b)
            ON CONFLICT(id) DO UPDATE SET name = excluded.name, recipients = excluded.recipients, deleted_at = excluded.deleted_at,
              allows_replies = excluded.allows_replies, is_block_list = excluded.is_block_list
            """, "$id", list.Id, "$n", list.Name ?? "", "$r", JsonSerializer.Serialize(list.RecipientServiceIds ?? []),
            "$d", list.DeletedAtMs, "$a", list.AllowsReplies, "$b", list.IsBlockList);
        return Task.CompletedTask;
    }

    public Task<StoryDistributionList> GetStoryDistributionListAsync(string id, CancellationToken ct = default) =>
        Done(One(ListSelect + " WHERE id = $id", ReadList, "$id", id)!);

    public Task<IReadOnlyList<StoryDistributionList>> ListStoryDistributionListsAsync(CancellationToken ct = default) =>
        Done<IReadOnlyList<StoryDistributionList>>(Query(ListSelect + " ORDER BY rowid", ReadList));
}
