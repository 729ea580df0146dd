/*
 * Persists libsignal protocol state and per-group state in the SQLite store. Each method runs its
 * SQL synchronously through Exec, Query or Blob and returns an already completed task; the
 * cancellation tokens are accepted but never read. Session, pre-key and sender-key records are
 * opaque blobs written with insert-or-update on their keys. Group data lives in one group_state
 * row per conversation plus the group_members and group_change_log tables. Rows are created on
 * first write, so any setter works before other group data exists.
 */
using System.Text.Json;
using SignalCpf.Core.Models;

namespace SignalCpf.Storage;

// libsignal 的各存储（会话、身份、预密钥、发送者密钥）与群状态。
public sealed partial class SqliteMessageStore
{
    /// <summary>
    /// Upserts a blob keyed by one column. The table and column names are formatted into the SQL
    /// text, while the key and the record are bound as parameters.
    /// </summary>
    private Task PutBlob(string table, string keyColumn, object key, byte[] record)
    {
        Exec($"INSERT INTO {table}({keyColumn}, record) VALUES ($k, $r) ON CONFLICT({keyColumn}) DO UPDATE SET record = excluded.record",
            "$k", key, "$r", record);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The address column is NOCASE, so saving overwrites an existing entry that differs only in
    /// letter case.
    /// </summary>
    public Task SaveSessionAsync(string address, byte[] record, CancellationToken ct = default) =>
        PutBlob("sessions", "address", address, record);

    /// <summary>
    /// Blob returns null when no row matches, and the ! does not change that, so the task result
    /// can be null.
    /// </summary>
    public Task<byte[]> LoadSessionAsync(string address, CancellationToken ct = default) =>
        Done(Blob("SELECT record FROM sessions WHERE address = $a", "$a", address)!);

    public Task DeleteSessionAsync(string address, CancellationToken ct = default)
    {
        Exec("DELETE FROM sessions WHERE address = $a", "$a", address);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the device ids for which a session exists with the given service.
    /// </summary>
    public Task<IReadOnlyList<int>> ListSessionDeviceIdsAsync(string serviceId, CancellationToken ct = default)
    {
        // Addresses are stored as serviceId.deviceId. Including the dot in the prefix keeps "abc."
        // from matching rows that belong to "abcd".
        var prefix = serviceId + ".";
        // The text after the prefix is parsed as the device id. A suffix that is not an integer
        // becomes -1 and is dropped, and the results are de-duplicated and sorted; for example,
        // rows x.3, x.1 and x.bad give [1, 3].
        var ids = Query("SELECT address FROM sessions WHERE substr(address, 1, $n) = $p COLLATE NOCASE",
                r => r.GetString(0), "$n", prefix.Length, "$p", prefix)
            .Select(a => int.TryParse(a.AsSpan(prefix.Length), out var id) ? id : -1)
            .Where(id => id >= 0).Distinct().OrderBy(id => id).ToList();
        return Done<IReadOnlyList<int>>(ids);
    }

    /// <summary>删掉托管协议实现以 JSON 形式存下的会话（记录以 <c>{</c> 开头），原生 libsignal 的二进制会话不动。</summary>
    public Task PurgeManagedJsonSessionsAsync(CancellationToken ct = default)
    {
        // substr on a blob compares raw bytes, so only records whose first byte is that brace
        // match.
        Exec("DELETE FROM sessions WHERE substr(record, 1, 1) = X'7B'");
        return Task.CompletedTask;
    }

    public Task ClearSessionsAsync(CancellationToken ct = default)
    {
        Exec("DELETE FROM sessions");
        return Task.CompletedTask;
    }

    /// <summary>身份密钥换了：记为已变更并取消已验证。</summary>
    public Task SaveIdentityAsync(string address, byte[] identityKey, CancellationToken ct = default)
    {
        // On first insert both flags take their default of 0. On conflict, the CASE expressions
        // compare against the old identity_key, because SQLite evaluates SET expressions on the
        // pre-update row. The same key keeps both flags; a different key clears verified and sets
        // changed.
        Exec("""
            INSERT INTO identities(address, identity_key) VALUES ($a, $k)
            ON CONFLICT(address) DO UPDATE SET
              verified = CASE WHEN identity_key = excluded.identity_key THEN verified ELSE 0 END,
              changed = CASE WHEN identity_key = excluded.identity_key THEN changed ELSE 1 END,
              identity_key = excluded.identity_key
            """, "$a", address, "$k", identityKey);
        return Task.CompletedTask;
    }

    public Task<byte[]> LoadIdentityAsync(string address, CancellationToken ct = default) =>
        Done(Blob("SELECT identity_key FROM identities WHERE address = $a", "$a", address)!);

    /// <summary>
    /// An unknown address gives IdentityTrust.None. A NULL flag reads as false through Bool.
    /// </summary>
    public Task<IdentityTrust> GetIdentityTrustAsync(string address, CancellationToken ct = default) =>
        Done(One("SELECT verified, changed FROM identities WHERE address = $a",
            r => new IdentityTrust(Bool(r, 0), Bool(r, 1)), "$a", address) ?? IdentityTrust.None);

    /// <summary>标记（取消）已验证；验证过即不再提示“已变更”。</summary>
    public Task MarkIdentityVerifiedAsync(string address, bool verified, CancellationToken ct = default)
    {
        // Command binds $v as 1 or 0. Marking verified clears changed, while unverifying leaves
        // changed as it was. Nothing is created for an address with no row.
        Exec("UPDATE identities SET verified = $v, changed = CASE WHEN $v = 1 THEN 0 ELSE changed END WHERE address = $a",
            "$v", verified, "$a", address);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The uint key id is widened to long when bound.
    /// </summary>
    public Task SavePreKeyAsync(uint keyId, byte[] record, CancellationToken ct = default) => PutBlob("pre_keys", "id", keyId, record);

    /// <summary>
    /// A missing pre-key gives a null result, as with sessions.
    /// </summary>
    public Task<byte[]> LoadPreKeyAsync(uint keyId, CancellationToken ct = default) =>
        Done(Blob("SELECT record FROM pre_keys WHERE id = $id", "$id", keyId)!);

    public Task RemovePreKeyAsync(uint keyId, CancellationToken ct = default)
    {
        Exec("DELETE FROM pre_keys WHERE id = $id", "$id", keyId);
        return Task.CompletedTask;
    }

    public Task SaveSignedPreKeyAsync(uint keyId, byte[] record, CancellationToken ct = default) =>
        PutBlob("signed_pre_keys", "id", keyId, record);

    public Task<byte[]> LoadSignedPreKeyAsync(uint keyId, CancellationToken ct = default) =>
        Done(Blob("SELECT record FROM signed_pre_keys WHERE id = $id", "$id", keyId)!);

    public Task SaveKyberPreKeyAsync(uint keyId, byte[] record, CancellationToken ct = default) =>
        PutBlob("kyber_pre_keys", "id", keyId, record);

    /// <summary>
    /// A missing Kyber pre-key likewise gives a null result.
    /// </summary>
    public Task<byte[]> LoadKyberPreKeyAsync(uint keyId, CancellationToken ct = default) =>
        Done(Blob("SELECT record FROM kyber_pre_keys WHERE id = $id", "$id", keyId)!);

    public Task RemoveKyberPreKeyAsync(uint keyId, CancellationToken ct = default)
    {
        Exec("DELETE FROM kyber_pre_keys WHERE id = $id", "$id", keyId);
        return Task.CompletedTask;
    }

    /// <summary>余下的一次性预密钥个数。</summary>
    public Task<int> CountPreKeysAsync(CancellationToken ct = default) =>
        Done(Query("SELECT COUNT(*) FROM pre_keys", r => r.GetInt32(0))[0]);

    public Task SaveSenderKeyAsync(string address, byte[] distributionId, byte[] record, CancellationToken ct = default)
    {
        // Keeps one record per pair of address and distribution id. The address part of the key is
        // compared ignoring case.
        Exec("""
            INSERT INTO sender_keys(address, distribution_id, record) VALUES ($a, $d, $r)
            ON CONFLICT(address, distribution_id) DO UPDATE SET record = excluded.record
            """, "$a", address, "$d", distributionId, "$r", record);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Both the address and the distribution id bytes must match; no row gives null.
    /// </summary>
    public Task<byte[]> LoadSenderKeyAsync(string address, byte[] distributionId, CancellationToken ct = default) =>
        Done(Blob("SELECT record FROM sender_keys WHERE address = $a AND distribution_id = $d", "$a", address, "$d", distributionId)!);

    /// <summary>
    /// The result is null when the group has no state row or no distribution id yet.
    /// </summary>
    public Task<byte[]> GetGroupSenderDistributionIdAsync(string conversationId, CancellationToken ct = default) =>
        Done(Blob("SELECT distribution_id FROM group_state WHERE conversation_id = $c", "$c", conversationId)!);

    public Task SaveGroupSenderDistributionIdAsync(string conversationId, byte[] distributionId, CancellationToken ct = default) =>
        SetGroupColumn(conversationId, "distribution_id", distributionId);

    /// <summary>
    /// True when a row matches the conversation, the service id (ignoring case) and the exact
    /// distribution id bytes.
    /// </summary>
    public Task<bool> HasSharedSenderKeyAsync(string conversationId, string serviceId, byte[] distributionId, CancellationToken ct = default) =>
        Done(Query("SELECT 1 FROM sender_key_shared WHERE conversation_id = $c AND service_id = $s AND distribution_id = $d",
            r => 1, "$c", conversationId, "$s", serviceId, "$d", distributionId).Count > 0);

    public Task MarkSenderKeySharedAsync(string conversationId, string serviceId, byte[] distributionId, CancellationToken ct = default)
    {
        // INSERT OR IGNORE makes a repeated mark a no-op.
        Exec("INSERT OR IGNORE INTO sender_key_shared(conversation_id, service_id, distribution_id) VALUES ($c, $s, $d)",
            "$c", conversationId, "$s", serviceId, "$d", distributionId);
        return Task.CompletedTask;
    }

    // ---- 群状态 ----

    private Task SetGroupColumn(string conversationId, string column, object? value)
    {
        // Upserts a single group_state column. A newly created row gets defaults for all other
        // columns, for example revision 0 and terminated 0.
        Exec($"INSERT INTO group_state(conversation_id, {column}) VALUES ($c, $v) ON CONFLICT(conversation_id) DO UPDATE SET {column} = excluded.{column}",
            "$c", conversationId, "$v", value);
        return Task.CompletedTask;
    }

    /// <summary>成员名单换成给定的；留下的成员保留其管理员身份与标签。</summary>
    public Task ReplaceGroupMembersAsync(string conversationId, IReadOnlyList<string> serviceIds, uint revision, CancellationToken ct = default)
    {
        // .Result reads an already completed task, since the detailed list is queried
        // synchronously. Matching ignores case, like the NOCASE column.
        var existing = ListGroupMembersDetailedAsync(conversationId, ct).Result
            .ToDictionary(m => m.ServiceId, StringComparer.OrdinalIgnoreCase);
        // An id that is not already a member becomes GroupMemberRow(id, false). An existing member
        // keeps its stored row, including the admin flag, the labels and the stored spelling of
        // the id.
        return ReplaceGroupMembersAsync(conversationId,
            serviceIds.Select(id => existing.TryGetValue(id, out var m) ? m : new GroupMemberRow(id, false)).ToList(), revision, ct);
    }

    public Task ReplaceGroupMembersAsync(string conversationId, IReadOnlyList<GroupMemberRow> members, uint revision, CancellationToken ct = default)
    {
        // The delete, the reinserts and the revision update share one transaction and are
        // committed together.
        using var c = Open();
        using var tx = c.BeginTransaction();
        Exec(c, "DELETE FROM group_members WHERE conversation_id = $c", "$c", conversationId);
        // seq records the given order; the list queries sort by it, so member order survives a
        // round trip.
        var seq = 0;
        foreach (var m in members)
        {
            // ON CONFLICT handles an id repeated in the input, compared ignoring case. The later
            // entry's admin flag and labels replace the earlier ones, but the first seq is kept.
            Exec(c, """
                INSERT INTO group_members(conversation_id, service_id, is_admin, label_emoji, label_string, seq) VALUES ($c, $s, $a, $e, $l, $q)
                ON CONFLICT(conversation_id, service_id) DO UPDATE SET is_admin = excluded.is_admin,
                  label_emoji = excluded.label_emoji, label_string = excluded.label_string
                """, "$c", conversationId, "$s", m.ServiceId, "$a", m.IsAdministrator, "$e", m.LabelEmoji, "$l", m.LabelString, "$q", seq++);
        }
        // The revision is written together with the member list, creating the state row if it is
        // missing.
        Exec(c, "INSERT INTO group_state(conversation_id, revision) VALUES ($c, $r) ON CONFLICT(conversation_id) DO UPDATE SET revision = excluded.revision",
            "$c", conversationId, "$r", revision);
        tx.Commit();
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<string>> ListGroupMembersAsync(string conversationId, CancellationToken ct = default) =>
        Done<IReadOnlyList<string>>(Query("SELECT service_id FROM group_members WHERE conversation_id = $c ORDER BY seq",
            r => r.GetString(0), "$c", conversationId));

    public Task<IReadOnlyList<GroupMemberRow>> ListGroupMembersDetailedAsync(string conversationId, CancellationToken ct = default) =>
        Done<IReadOnlyList<GroupMemberRow>>(Query(
            "SELECT service_id, is_admin, label_emoji, label_string FROM group_members WHERE conversation_id = $c ORDER BY seq",
            r => new GroupMemberRow(r.GetString(0), Bool(r, 1), Str(r, 2), Str(r, 3)), "$c", conversationId));

    /// <summary>
    /// No state row gives 0 through FirstOrDefault. The stored integer is cast to uint.
    /// </summary>
    public Task<uint> GetGroupRevisionAsync(string conversationId, CancellationToken ct = default) =>
        Done(Query("SELECT revision FROM group_state WHERE conversation_id = $c", r => (uint)r.GetInt64(0), "$c", conversationId)
            .FirstOrDefault());

    public Task SetGroupDescriptionAsync(string conversationId, string description, CancellationToken ct = default) =>
        SetGroupColumn(conversationId, "description", description);

    /// <summary>
    /// The result is null when there is no row or no description, despite the non-null return type.
    /// </summary>
    public Task<string> GetGroupDescriptionAsync(string conversationId, CancellationToken ct = default) =>
        Done(Query("SELECT description FROM group_state WHERE conversation_id = $c", r => Str(r, 0), "$c", conversationId)
            .FirstOrDefault()!);

    public Task SetGroupAccessControlAsync(string conversationId, int attributesAccess, int membersAccess, CancellationToken ct = default)
    {
        Exec("""
            INSERT INTO group_state(conversation_id, attributes_access, members_access) VALUES ($c, $a, $m)
            ON CONFLICT(conversation_id) DO UPDATE SET attributes_access = excluded.attributes_access, members_access = excluded.members_access
            """, "$c", conversationId, "$a", attributesAccess, "$m", membersAccess);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only rows where attributes_access has been set count. Casting to a nullable tuple makes
    /// FirstOrDefault return null, rather than (0, 0), when nothing matches.
    /// </summary>
    public Task<(int AttributesAccess, int MembersAccess)?> GetGroupAccessControlAsync(string conversationId, CancellationToken ct = default) =>
        Done(Query("SELECT attributes_access, members_access FROM group_state WHERE conversation_id = $c AND attributes_access IS NOT NULL",
                r => ((int AttributesAccess, int MembersAccess)?)(r.GetInt32(0), r.GetInt32(1)), "$c", conversationId)
            .FirstOrDefault());

    public Task SetGroupInviteLinkStateAsync(string conversationId, byte[] password, int addFromInviteLink, CancellationToken ct = default)
    {
        Exec("""
            INSERT INTO group_state(conversation_id, invite_password, add_from_invite_link) VALUES ($c, $p, $a)
            ON CONFLICT(conversation_id) DO UPDATE SET invite_password = excluded.invite_password, add_from_invite_link = excluded.add_from_invite_link
            """, "$c", conversationId, "$p", password, "$a", addFromInviteLink);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The filter uses add_from_invite_link, so an unset link state gives null. The password is
    /// read as stored.
    /// </summary>
    public Task<(byte[] Password, int AddFromInviteLink)?> GetGroupInviteLinkStateAsync(string conversationId, CancellationToken ct = default) =>
        Done(Query("SELECT invite_password, add_from_invite_link FROM group_state WHERE conversation_id = $c AND add_from_invite_link IS NOT NULL",
                r => ((byte[] Password, int AddFromInviteLink)?)(Bytes(r, 0)!, r.GetInt32(1)), "$c", conversationId)
            .FirstOrDefault());

    public Task SetGroupTerminatedAsync(string conversationId, bool terminated, CancellationToken ct = default) =>
        SetGroupColumn(conversationId, "terminated", terminated);

    /// <summary>
    /// No state row gives false.
    /// </summary>
    public Task<bool> GetGroupTerminatedAsync(string conversationId, CancellationToken ct = default) =>
        Done(Query("SELECT terminated FROM group_state WHERE conversation_id = $c", r => Bool(r, 0), "$c", conversationId).FirstOrDefault());

    /// <summary>同一版本的同一条摘要只记一次。</summary>
    public Task AppendGroupChangeLogAsync(string conversationId, IReadOnlyList<GroupChangeLogEntry> entries, CancellationToken ct = default)
    {
        // All entries are written in one transaction. A repeated triple of conversation, revision
        // and summary is skipped through the UNIQUE constraint, and a null summary is stored as
        // empty text to satisfy NOT NULL.
        using var c = Open();
        using var tx = c.BeginTransaction();
        foreach (var e in entries)
            Exec(c, "INSERT OR IGNORE INTO group_change_log(conversation_id, revision, summary) VALUES ($c, $r, $s)",
                "$c", conversationId, "$r", e.Revision, "$s", e.Summary ?? "");
        tx.Commit();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Entries are ordered by revision, then by insertion order within a revision.
    /// </summary>
    public Task<IReadOnlyList<GroupChangeLogEntry>> ListGroupChangeLogAsync(string conversationId, CancellationToken ct = default) =>
        Done<IReadOnlyList<GroupChangeLogEntry>>(Query(
            "SELECT revision, summary FROM group_change_log WHERE conversation_id = $c ORDER BY revision, seq",
            r => new GroupChangeLogEntry((uint)r.GetInt64(0), r.GetString(1)), "$c", conversationId));

    public Task SaveGroupSendEndorsementsAsync(string conversationId, byte[] response, IReadOnlyList<string> membersIncludingSelf, CancellationToken ct = default)
    {
        // The member list is stored as JSON text, and a null list is stored as [].
        Exec("""
            INSERT INTO group_state(conversation_id, endorsements, endorsement_members) VALUES ($c, $r, $m)
            ON CONFLICT(conversation_id) DO UPDATE SET endorsements = excluded.endorsements, endorsement_members = excluded.endorsement_members
            """, "$c", conversationId, "$r", response, "$m", JsonSerializer.Serialize(membersIncludingSelf ?? []));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Rows without endorsements give null. The member JSON is parsed back into a list, and a JSON
    /// null becomes an empty list.
    /// </summary>
    public Task<(byte[] Response, IReadOnlyList<string> Members)?> LoadGroupSendEndorsementsAsync(string conversationId, CancellationToken ct = default) =>
        Done(Query("SELECT endorsements, endorsement_members FROM group_state WHERE conversation_id = $c AND endorsements IS NOT NULL",
                r => ((byte[] Response, IReadOnlyList<string> Members)?)(Bytes(r, 0)!,
                    JsonSerializer.Deserialize<List<string>>(r.GetString(1)) ?? []), "$c", conversationId)
            .FirstOrDefault());
}
