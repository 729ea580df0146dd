/*
 * Persists conversations and contacts in SQLite. Each public method opens its own connection, does
 * its work synchronously and returns an already completed task. Writes that take several
 * statements (conversation upsert, deletions, pin replacement) run in one transaction, so their
 * steps commit together. UpsertConversationAsync merges incoming activity (title, preview, time,
 * unread) into an existing row and leaves the per-flag state to the Set* methods.
 * ListContactDirectoryAsync builds the people picker by merging the contacts table with one-to-one
 * conversations. Contact writes either merge non-null fields or set a single column.
 */
using Microsoft.Data.Sqlite;
using SignalCpf.Core.Models;

namespace SignalCpf.Storage;

// 会话与联系人。
public sealed partial class SqliteMessageStore
{
    /// <summary>接收路径在群资料取回之前给群会话的占位标题。</summary>
    private const string GroupPlaceholderTitle = "群组";

    /// <summary>
    /// This column order is the positional contract for ReadConversation and for the INSERT in
    /// UpsertConversationAsync. A new column has to be added to all three in the same position.
    /// </summary>
    private const string ConversationColumns =
        "id, service_id, title, preview, last_message_at, unread, is_group, is_pinned, avatar_path, expire_timer, draft, " +
        "is_archived, muted_until, is_blocked, is_message_request, is_marked_unread, dont_notify_mentions, is_hidden, " +
        "draft_styles, pin_order, username, hide_story";

    /// <summary>
    /// Reader index i maps to the i-th name in ConversationColumns, for example index 19 is
    /// pin_order and index 21 is hide_story.
    /// </summary>
    private static Conversation ReadConversation(SqliteDataReader r) => new(
        r.GetString(0), Str(r, 1)!, r.GetString(2), Str(r, 3)!, r.GetInt64(4), r.GetInt32(5), Bool(r, 6),
        IsPinned: Bool(r, 7), AvatarPath: Str(r, 8), ExpireTimerSeconds: r.GetInt32(9), Draft: Str(r, 10),
        IsArchived: Bool(r, 11), MutedUntilMs: r.GetInt64(12), IsBlocked: Bool(r, 13), IsMessageRequest: Bool(r, 14),
        IsMarkedUnread: Bool(r, 15), DontNotifyForMentionsIfMuted: Bool(r, 16), IsHidden: Bool(r, 17),
        DraftStyles: FromJson<List<MessageTextStyle>>(r, 18), PinOrder: r.GetInt32(19), Username: Str(r, 20),
        HideStory: Bool(r, 21));

    /// <summary>
    /// Returns null when no row has this id. It takes the caller's connection so that it can run
    /// inside that caller's transaction.
    /// </summary>
    private static Conversation? FindConversation(SqliteConnection c, string id) =>
        Query(c, $"SELECT {ConversationColumns} FROM conversations WHERE id = $id", ReadConversation, "$id", id).FirstOrDefault();

    /// <summary>
    /// 新会话整行写入。已有会话只更新标题、服务 ID、预览、最后时间、头像、用户名与未读数：
    /// 置顶、归档、静音、屏蔽、隐藏、消息请求、草稿、定时等状态只由各自的 Set* 方法改。
    /// 未读数：带来一条新收到的消息（时间与已存的不同，且该会话在这一时间有一条收到的消息）时累加，
    /// 否则取给定值（调用方多是以 <c>existing with {...}</c> 写回）。
    /// </summary>
    public Task UpsertConversationAsync(Conversation conversation, CancellationToken ct = default)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        // The stored row is read inside the same transaction as the write, so the unread and
        // preview merge is based on the row that is actually replaced.
        var stored = FindConversation(c, conversation.Id);
        if (stored is null)
        {
            // A new row is written with every column. A pinned conversation gets a pin_order of at
            // least 1 (IsPinned with PinOrder 0 stores 1), and an unpinned one always gets 0. A
            // null title is stored as "".
            Exec(c, $"""
                INSERT INTO conversations({ConversationColumns}) VALUES ($id, $sid, $title, $preview, $at, $unread, $group, $pinned,
                  $avatar, $expire, $draft, $archived, $muted, $blocked, $request, $marked, $dnm, $hidden, $styles, $pinOrder, $user, $hideStory)
                """,
                "$id", conversation.Id, "$sid", conversation.ServiceId, "$title", conversation.Title ?? "",
                "$preview", conversation.LastMessagePreview, "$at", conversation.LastMessageAtMs, "$unread", conversation.UnreadCount,
                "$group", conversation.IsGroup, "$pinned", conversation.IsPinned, "$avatar", conversation.AvatarPath,
                "$expire", conversation.ExpireTimerSeconds, "$draft", conversation.Draft, "$archived", conversation.IsArchived,
                "$muted", conversation.MutedUntilMs, "$blocked", conversation.IsBlocked, "$request", conversation.IsMessageRequest,
                "$marked", conversation.IsMarkedUnread, "$dnm", conversation.DontNotifyForMentionsIfMuted, "$hidden", conversation.IsHidden,
                "$styles", ToJson(conversation.DraftStyles), "$pinOrder", conversation.IsPinned ? Math.Max(1, conversation.PinOrder) : 0,
                "$user", conversation.Username, "$hideStory", conversation.HideStory);
        }
        else
        {
            // Counts as a new incoming message only when the caller brings unread > 0, the time
            // differs from the stored time, and a non-outgoing message with exactly that sent_at
            // already exists in this conversation, so the message must be saved before this call.
            // Example: stored unread 3 at time 1000, and the caller passes unread 1 at time 2000
            // with an incoming message at 2000, which gives unread 4. Passing the same value again
            // at 2000 finds equal times and sets unread to 1.
            var newIncoming = conversation.UnreadCount > 0
                && conversation.LastMessageAtMs != stored.LastMessageAtMs
                && Query(c, "SELECT 1 FROM messages WHERE conversation_id = $id AND sent_at = $at AND is_outgoing = 0",
                    r => 1, "$id", conversation.Id, "$at", conversation.LastMessageAtMs).Count > 0;
            var unread = newIncoming ? stored.UnreadCount + conversation.UnreadCount : conversation.UnreadCount;
            // 迟到的较早消息只加未读，不把预览与时间往回拨。
            var older = newIncoming && conversation.LastMessageAtMs < stored.LastMessageAtMs;
            // The stored title is kept when the caller gives none. For a group, it is also kept
            // when the caller passes the placeholder and a real title is already stored, so the
            // receive path cannot replace a fetched group name with the placeholder.
            var title = string.IsNullOrEmpty(conversation.Title)
                        || (stored.IsGroup && conversation.Title == GroupPlaceholderTitle && stored.Title.Length > 0)
                ? stored.Title
                : conversation.Title;
            // COALESCE keeps the stored service id, preview, avatar and username when the new
            // value is null. An empty service id is turned into null first so that it also keeps
            // the stored one. is_group can change from 0 to 1 but never back.
            Exec(c, """
                UPDATE conversations SET service_id = COALESCE($sid, service_id), title = $title, preview = COALESCE($preview, preview),
                  last_message_at = $at, unread = $unread, is_group = $group, avatar_path = COALESCE($avatar, avatar_path),
                  username = COALESCE($user, username)
                WHERE id = $id
                """,
                "$id", conversation.Id, "$sid", string.IsNullOrEmpty(conversation.ServiceId) ? null : conversation.ServiceId,
                "$title", title, "$preview", older ? stored.LastMessagePreview : conversation.LastMessagePreview,
                "$at", older ? stored.LastMessageAtMs : conversation.LastMessageAtMs,
                "$unread", unread, "$group", conversation.IsGroup || stored.IsGroup, "$avatar", conversation.AvatarPath,
                "$user", conversation.Username);
        }
        tx.Commit();
        return Task.CompletedTask;
    }

    /// <summary>置顶的在前（按置顶顺序），其余按最后消息时间从新到旧。</summary>
    public Task<IReadOnlyList<Conversation>> ListConversationsAsync(int limit = 50, CancellationToken ct = default) =>
        Done<IReadOnlyList<Conversation>>(Query(
            $"SELECT {ConversationColumns} FROM conversations ORDER BY is_pinned DESC, pin_order, last_message_at DESC LIMIT $n",
            ReadConversation, "$n", limit));

    /// <summary>
    /// An unknown id gives a null result.
    /// </summary>
    public Task<Conversation> GetConversationAsync(string conversationId, CancellationToken ct = default)
    {
        using var c = Open();
        return Done(FindConversation(c, conversationId)!);
    }

    /// <summary>确保“给自己的备忘”会话存在。</summary>
    public Task EnsureNoteToSelfAsync(string selfServiceId, CancellationToken ct = default)
    {
        // A blank id writes nothing. INSERT OR IGNORE leaves an existing row untouched, including
        // its title and time, so repeated calls are harmless. The self id is used both as the row
        // id and as service_id.
        if (!string.IsNullOrWhiteSpace(selfServiceId))
        {
            Exec("INSERT OR IGNORE INTO conversations(id, service_id, title, preview, last_message_at) VALUES ($id, $id, 'Note to Self', '', $now)",
                "$id", selfServiceId, "$now", NowMs());
        }
        return Task.CompletedTask;
    }

    /// <summary>联系人与单聊会话，按显示名排序（新建会话、转发时挑人）。</summary>
    public Task<IReadOnlyList<ContactDirectoryEntry>> ListContactDirectoryAsync(CancellationToken ct = default)
    {
        using var c = Open();
        // Entries are keyed case-insensitively by service id, so a contact and a conversation
        // whose ids differ only in letter case end up as one entry.
        var entries = new Dictionary<string, ContactDirectoryEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var contact in Query(c, ContactSelect, ReadContact))
        {
            var name = contact.DisplayName;
            // A contact with neither a display name nor a username is skipped. A contact that has
            // only a username is listed under its username.
            if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(contact.Username)) continue;
            entries[contact.ServiceId] = new ContactDirectoryEntry(contact.ServiceId,
                string.IsNullOrWhiteSpace(name) ? contact.Username! : name!, contact.Number, contact.Username, contact.AvatarPath);
        }
        // Unblocked one-to-one conversations add people who are missing from contacts. On the same
        // id the contact entry wins, and conversations without a title are skipped. The
        // conversation id is used when the service id is blank.
        foreach (var conv in Query(c, $"SELECT {ConversationColumns} FROM conversations WHERE is_group = 0 AND is_blocked = 0", ReadConversation))
        {
            var id = string.IsNullOrWhiteSpace(conv.ServiceId) ? conv.Id : conv.ServiceId;
            if (!entries.ContainsKey(id) && !string.IsNullOrWhiteSpace(conv.Title))
                entries[id] = new ContactDirectoryEntry(id, conv.Title, null, conv.Username, conv.AvatarPath);
        }
        // Sorted by display name using the current culture, ignoring case.
        return Done<IReadOnlyList<ContactDirectoryEntry>>(entries.Values
            .OrderBy(e => e.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList());
    }

    public Task DeleteConversationAsync(string conversationId, CancellationToken ct = default)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        // Messages go first, then the group and sender-key rows, then the conversation row, all in
        // one transaction, so a failure part way leaves nothing committed.
        DeleteMessagesWhere(c, "conversation_id = $conv", "$conv", conversationId);
        foreach (var table in new[] { "group_state", "group_members", "group_change_log", "sender_key_shared" })
            Exec(c, $"DELETE FROM {table} WHERE conversation_id = $id", "$id", conversationId);
        Exec(c, "DELETE FROM conversations WHERE id = $id", "$id", conversationId);
        tx.Commit();
        return Task.CompletedTask;
    }

    public Task ClearConversationMessagesAsync(string conversationId, CancellationToken ct = default)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        DeleteMessagesWhere(c, "conversation_id = $conv", "$conv", conversationId);
        // Only the preview and the unread count are reset. last_message_at stays, so the
        // conversation keeps its place in the list.
        Exec(c, "UPDATE conversations SET preview = '', unread = 0 WHERE id = $id", "$id", conversationId);
        tx.Commit();
        return Task.CompletedTask;
    }

    /// <summary>置顶排在已置顶的最后；取消置顶清掉顺序。</summary>
    public Task SetConversationPinnedAsync(string conversationId, bool pinned, CancellationToken ct = default)
    {
        // Pinning appends after the highest current pin_order, or at 1 when nothing is pinned; for
        // example existing orders 1 and 2 give the new one 3. The is_pinned = 0 condition makes
        // pinning an already pinned conversation a no-op that keeps its place. Unpinning resets
        // the order to 0.
        Exec(pinned
                ? "UPDATE conversations SET is_pinned = 1, pin_order = (SELECT COALESCE(MAX(pin_order), 0) + 1 FROM conversations WHERE is_pinned = 1) WHERE id = $id AND is_pinned = 0"
                : "UPDATE conversations SET is_pinned = 0, pin_order = 0 WHERE id = $id",
            "$id", conversationId);
        return Task.CompletedTask;
    }

    /// <summary>置顶的恰是给定的会话，顺序照给定的。</summary>
    public Task ReplacePinnedConversationsAsync(IReadOnlyList<string> conversationIdsInOrder, CancellationToken ct = default)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        // Every pin is cleared first, then orders 1..n are assigned in list order. Ids with no row
        // are ignored by the UPDATE, and an empty list unpins all conversations.
        Exec(c, "UPDATE conversations SET is_pinned = 0, pin_order = 0 WHERE is_pinned = 1");
        for (var i = 0; i < conversationIdsInOrder.Count; i++)
            Exec(c, "UPDATE conversations SET is_pinned = 1, pin_order = $o WHERE id = $id", "$o", i + 1, "$id", conversationIdsInOrder[i]);
        tx.Commit();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The column name is placed into the SQL text, so each caller below passes a constant column
    /// name. The value travels as a parameter.
    /// </summary>
    private Task SetConversationColumn(string column, string conversationId, object? value)
    {
        Exec($"UPDATE conversations SET {column} = $v WHERE id = $id", "$v", value, "$id", conversationId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Negative counts are clamped to 0.
    /// </summary>
    public Task SetConversationUnreadAsync(string conversationId, int unreadCount, CancellationToken ct = default) =>
        SetConversationColumn("unread", conversationId, Math.Max(0, unreadCount));

    public Task SetConversationMarkedUnreadAsync(string conversationId, bool markedUnread, CancellationToken ct = default) =>
        SetConversationColumn("is_marked_unread", conversationId, markedUnread);

    public Task SetConversationDontNotifyMentionsAsync(string conversationId, bool enabled, CancellationToken ct = default) =>
        SetConversationColumn("dont_notify_mentions", conversationId, enabled);

    public Task SetConversationHiddenAsync(string conversationId, bool hidden, CancellationToken ct = default) =>
        SetConversationColumn("is_hidden", conversationId, hidden);

    public Task SetConversationHideStoryAsync(string conversationId, bool hideStory, CancellationToken ct = default) =>
        SetConversationColumn("hide_story", conversationId, hideStory);

    public Task SetConversationArchivedAsync(string conversationId, bool archived, CancellationToken ct = default) =>
        SetConversationColumn("is_archived", conversationId, archived);

    public Task SetConversationMutedUntilAsync(string conversationId, long mutedUntilMs, CancellationToken ct = default) =>
        SetConversationColumn("muted_until", conversationId, mutedUntilMs);

    public Task SetConversationBlockedAsync(string conversationId, bool blocked, CancellationToken ct = default) =>
        SetConversationColumn("is_blocked", conversationId, blocked);

    public Task SetConversationMessageRequestAsync(string conversationId, bool pending, CancellationToken ct = default) =>
        SetConversationColumn("is_message_request", conversationId, pending);

    public Task SetConversationExpireTimerAsync(string conversationId, int expireTimerSeconds, CancellationToken ct = default) =>
        SetConversationColumn("expire_timer", conversationId, expireTimerSeconds);

    public Task SetConversationDraftAsync(
        string conversationId,
        string draft,
        CancellationToken ct = default,
        IReadOnlyList<MessageTextStyle>? textStyles = null)
    {
        // An empty or null draft stores NULL for both the text and the styles. Styles are stored
        // only when there is text and at least one style.
        var empty = string.IsNullOrEmpty(draft);
        Exec("UPDATE conversations SET draft = $d, draft_styles = $s WHERE id = $id",
            "$d", empty ? null : draft, "$s", empty || textStyles is not { Count: > 0 } ? null : ToJson(textStyles), "$id", conversationId);
        return Task.CompletedTask;
    }

    // ---- 联系人 ----

    private const string ContactSelect =
        "SELECT service_id, number, profile_name, profile_key, about, avatar_path, nickname, note, username FROM contacts";

    /// <summary>
    /// Reader indexes follow the column order of ContactSelect.
    /// </summary>
    private static ContactRecord ReadContact(SqliteDataReader r) => new()
    {
        ServiceId = r.GetString(0), Number = Str(r, 1), ProfileName = Str(r, 2), ProfileKey = Bytes(r, 3), About = Str(r, 4),
        AvatarPath = Str(r, 5), Nickname = Str(r, 6), Note = Str(r, 7), Username = Str(r, 8),
    };

    /// <summary>按 ServiceId 合并：给出的（非空）字段覆盖，未给的保留原值。</summary>
    public Task UpsertContactAsync(ContactRecord contact, CancellationToken ct = default)
    {
        // Merges by service id: a null field in the record keeps the stored value, so this path
        // cannot clear a field, while SetContactColumn can. Example: a record that carries only
        // ProfileName updates the name and keeps the stored number and nickname.
        Exec("""
            INSERT INTO contacts(service_id, number, profile_name, profile_key, about, avatar_path, nickname, note, username)
            VALUES ($id, $num, $name, $key, $about, $avatar, $nick, $note, $user)
            ON CONFLICT(service_id) DO UPDATE SET number = COALESCE(excluded.number, number),
              profile_name = COALESCE(excluded.profile_name, profile_name), profile_key = COALESCE(excluded.profile_key, profile_key),
              about = COALESCE(excluded.about, about), avatar_path = COALESCE(excluded.avatar_path, avatar_path),
              nickname = COALESCE(excluded.nickname, nickname), note = COALESCE(excluded.note, note),
              username = COALESCE(excluded.username, username)
            """,
            "$id", contact.ServiceId, "$num", contact.Number, "$name", contact.ProfileName, "$key", contact.ProfileKey,
            "$about", contact.About, "$avatar", contact.AvatarPath, "$nick", contact.Nickname, "$note", contact.Note,
            "$user", contact.Username);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<ContactRecord>> ListContactsAsync(CancellationToken ct = default) =>
        Done<IReadOnlyList<ContactRecord>>(Query(ContactSelect + " ORDER BY service_id", ReadContact));

    public Task<ContactRecord> GetContactAsync(string serviceId, CancellationToken ct = default) =>
        Done(One(ContactSelect + " WHERE service_id = $id", ReadContact, "$id", serviceId)!);

    private Task SetContactColumn(string column, string serviceId, string? value)
    {
        // A blank value becomes NULL, which is how nickname, note or username get cleared. When
        // the contact does not exist, a row holding only the id and this column is created.
        var v = string.IsNullOrWhiteSpace(value) ? null : value;
        Exec($"INSERT INTO contacts(service_id, {column}) VALUES ($id, $v) ON CONFLICT(service_id) DO UPDATE SET {column} = excluded.{column}",
            "$id", serviceId, "$v", v);
        return Task.CompletedTask;
    }

    public Task SetContactNicknameAsync(string serviceId, string nickname, CancellationToken ct = default) =>
        SetContactColumn("nickname", serviceId, nickname);

    public Task SetContactNoteAsync(string serviceId, string note, CancellationToken ct = default) =>
        SetContactColumn("note", serviceId, note);

    public Task SetContactUsernameAsync(string serviceId, string username, CancellationToken ct = default) =>
        SetContactColumn("username", serviceId, username);
}
