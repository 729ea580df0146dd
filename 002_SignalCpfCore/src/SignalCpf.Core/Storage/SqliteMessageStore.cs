/*
 * Provides the SQLite-backed store for all account data. The constructor creates the data
 * directory, builds the connection string and sets up the schema. After that, every operation
 * opens its own connection through Open, runs parameterized SQL built by Command, and disposes the
 * connection. Arguments are passed as flat name/value pairs, and Command converts bools, enums and
 * unsigned integers to SQLite integers. Small values without a table of their own are kept as
 * blobs in the kv table. Dispose turns pooling off for all later operations.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SignalCpf.Core.Models;

namespace SignalCpf.Storage;

/// <summary>
/// 账号数据目录里的 <c>signalcpf.db</c>（SQLite，WAL）：会话、消息、反应、附件、联系人、群、
/// libsignal 各存储、贴纸、通话记录与通话链接、动态、CDSI 状态、GIF 最近使用。
/// 每次操作开一个（连接池里的）连接，可被多个线程同时调用。
/// </summary>
public sealed partial class SqliteMessageStore : IMessageStore, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// The field is not readonly, because Dispose replaces it with a non-pooling connection string.
    /// </summary>
    private string _connectionString;

    /// <summary>消息全文检索是否走 FTS5 trigram 表（SQLite 不带 trigram 时为 false，检索全用 LIKE）。</summary>
    public bool FullTextSearchAvailable { get; private set; }

    public string DatabasePath { get; }

    public SqliteMessageStore(string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);
        DatabasePath = Path.Combine(dataDirectory, "signalcpf.db");
        // A private cache gives each connection its own page cache, and ReadWriteCreate creates
        // the file on first open if it is missing.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
        }.ToString();
        // Running schema setup here makes the store usable right after construction.
        // InitializeAsync repeats it without effect, since every statement uses IF NOT EXISTS.
        EnsureSchema();
    }

    public Task InitializeAsync(CancellationToken ct = default)
    {
        EnsureSchema();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // This connection is never opened. It only carries the original connection string, so that
        // ClearPool can find the pool to empty.
        using var c = new SqliteConnection(_connectionString);
        // 关闭后才收尾的操作（如接收循环）不再把连接放回池里：用完即关，最后一个连接关上时 WAL 文件随之收起
        _connectionString = new SqliteConnectionStringBuilder(_connectionString) { Pooling = false }.ToString();
        // Clears the pool belonging to the old string. Later operations use the non-pooling string
        // set just above.
        SqliteConnection.ClearPool(c);
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    private void EnsureSchema()
    {
        using var c = Open();
        // WAL is set before any table is created. In SQLite, WAL journal mode persists in the
        // database file, so later connections keep it.
        using (var wal = c.CreateCommand())
        {
            wal.CommandText = "PRAGMA journal_mode=WAL;";
            wal.ExecuteNonQuery();
        }
        Exec(c, Schema);
        // The FTS table and its triggers are created separately, so a missing FTS5 or trigram
        // tokenizer disables search instead of failing schema setup.
        try
        {
            // This is an external-content index over the message body, keyed by the messages
            // rowid. The three triggers keep it in step on insert, delete and body update. Deletes
            // use the special 'delete' command with the old body, which an external-content table
            // needs in order to remove entries.
            Exec(c, """
                CREATE VIRTUAL TABLE IF NOT EXISTS messages_fts USING fts5(body, content='messages', content_rowid='rowid', tokenize='trigram');
                CREATE TRIGGER IF NOT EXISTS messages_fts_ai AFTER INSERT ON messages BEGIN
                  INSERT INTO messages_fts(rowid, body) VALUES (new.rowid, new.body); END;
                CREATE TRIGGER IF NOT EXISTS messages_fts_ad AFTER DELETE ON messages BEGIN
                  INSERT INTO messages_fts(messages_fts, rowid, body) VALUES ('delete', old.rowid, old.body); END;
                CREATE TRIGGER IF NOT EXISTS messages_fts_au AFTER UPDATE OF body ON messages BEGIN
                  INSERT INTO messages_fts(messages_fts, rowid, body) VALUES ('delete', old.rowid, old.body);
                  INSERT INTO messages_fts(rowid, body) VALUES (new.rowid, new.body); END;
                """);
            FullTextSearchAvailable = true;
        }
        catch (SqliteException)
        {
            // SQLite 没有 FTS5 或 trigram 分词器：检索退回 LIKE。
            FullTextSearchAvailable = false;
        }
    }

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running it again only adds missing tables and
    /// indexes. COLLATE NOCASE on the service-id, address and author columns makes keys and lookups
    /// ignore case.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS conversations(
          id TEXT PRIMARY KEY, service_id TEXT, title TEXT NOT NULL DEFAULT '', preview TEXT, last_message_at INTEGER NOT NULL DEFAULT 0,
          unread INTEGER NOT NULL DEFAULT 0, is_group INTEGER NOT NULL DEFAULT 0, is_pinned INTEGER NOT NULL DEFAULT 0, avatar_path TEXT,
          expire_timer INTEGER NOT NULL DEFAULT 0, draft TEXT, is_archived INTEGER NOT NULL DEFAULT 0, muted_until INTEGER NOT NULL DEFAULT 0,
          is_blocked INTEGER NOT NULL DEFAULT 0, is_message_request INTEGER NOT NULL DEFAULT 0, is_marked_unread INTEGER NOT NULL DEFAULT 0,
          dont_notify_mentions INTEGER NOT NULL DEFAULT 0, is_hidden INTEGER NOT NULL DEFAULT 0, draft_styles TEXT,
          pin_order INTEGER NOT NULL DEFAULT 0, username TEXT, hide_story INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS messages(
          id TEXT PRIMARY KEY, conversation_id TEXT NOT NULL, sender TEXT NOT NULL DEFAULT '', body TEXT NOT NULL DEFAULT '',
          sent_at INTEGER NOT NULL, received_at INTEGER NOT NULL, is_outgoing INTEGER NOT NULL, status INTEGER NOT NULL,
          is_deleted INTEGER NOT NULL DEFAULT 0, expire_timer INTEGER NOT NULL DEFAULT 0, expire_at INTEGER, edited_at INTEGER,
          is_view_once INTEGER NOT NULL DEFAULT 0, view_once_opened INTEGER NOT NULL DEFAULT 0, sealed_sender INTEGER NOT NULL DEFAULT 0,
          story_author TEXT COLLATE NOCASE, story_sent_at INTEGER, deleted_by_admin TEXT,
          quote TEXT, mentions TEXT, link_preview TEXT, poll TEXT, shared_contact TEXT, text_styles TEXT);
        CREATE INDEX IF NOT EXISTS messages_conv_sent ON messages(conversation_id, sent_at);
        CREATE INDEX IF NOT EXISTS messages_sent ON messages(sent_at);
        CREATE INDEX IF NOT EXISTS messages_story ON messages(story_author, story_sent_at);
        CREATE TABLE IF NOT EXISTS attachments(
          id TEXT PRIMARY KEY, message_id TEXT NOT NULL, file_name TEXT NOT NULL DEFAULT '', content_type TEXT NOT NULL DEFAULT '',
          size INTEGER NOT NULL DEFAULT 0, local_path TEXT, cdn_key TEXT, is_voice INTEGER NOT NULL DEFAULT 0,
          is_sticker INTEGER NOT NULL DEFAULT 0, is_gif INTEGER NOT NULL DEFAULT 0, sticker_pack_id TEXT, sticker_id INTEGER,
          seq INTEGER NOT NULL DEFAULT 0);
        CREATE INDEX IF NOT EXISTS attachments_message ON attachments(message_id);
        CREATE TABLE IF NOT EXISTS reactions(
          message_id TEXT NOT NULL, author TEXT NOT NULL COLLATE NOCASE, emoji TEXT NOT NULL, updated_at INTEGER NOT NULL,
          PRIMARY KEY(message_id, author));
        CREATE TABLE IF NOT EXISTS contacts(
          service_id TEXT PRIMARY KEY COLLATE NOCASE, number TEXT, profile_name TEXT, profile_key BLOB, about TEXT,
          avatar_path TEXT, nickname TEXT, note TEXT, username TEXT);
        CREATE TABLE IF NOT EXISTS sessions(address TEXT PRIMARY KEY COLLATE NOCASE, record BLOB NOT NULL);
        CREATE TABLE IF NOT EXISTS identities(
          address TEXT PRIMARY KEY COLLATE NOCASE, identity_key BLOB NOT NULL,
          verified INTEGER NOT NULL DEFAULT 0, changed INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS pre_keys(id INTEGER PRIMARY KEY, record BLOB NOT NULL);
        CREATE TABLE IF NOT EXISTS signed_pre_keys(id INTEGER PRIMARY KEY, record BLOB NOT NULL);
        CREATE TABLE IF NOT EXISTS kyber_pre_keys(id INTEGER PRIMARY KEY, record BLOB NOT NULL);
        CREATE TABLE IF NOT EXISTS sender_keys(
          address TEXT NOT NULL COLLATE NOCASE, distribution_id BLOB NOT NULL, record BLOB NOT NULL, PRIMARY KEY(address, distribution_id));
        CREATE TABLE IF NOT EXISTS sender_key_shared(
          conversation_id TEXT NOT NULL, service_id TEXT NOT NULL COLLATE NOCASE, distribution_id BLOB NOT NULL,
          PRIMARY KEY(conversation_id, service_id, distribution_id));
        CREATE TABLE IF NOT EXISTS kv(key TEXT PRIMARY KEY, value BLOB);
        CREATE TABLE IF NOT EXISTS group_state(
          conversation_id TEXT PRIMARY KEY, revision INTEGER NOT NULL DEFAULT 0, description TEXT,
          attributes_access INTEGER, members_access INTEGER, invite_password BLOB, add_from_invite_link INTEGER,
          terminated INTEGER NOT NULL DEFAULT 0, distribution_id BLOB, endorsements BLOB, endorsement_members TEXT);
        CREATE TABLE IF NOT EXISTS group_members(
          conversation_id TEXT NOT NULL, service_id TEXT NOT NULL COLLATE NOCASE, is_admin INTEGER NOT NULL DEFAULT 0,
          label_emoji TEXT, label_string TEXT, seq INTEGER NOT NULL DEFAULT 0, PRIMARY KEY(conversation_id, service_id));
        CREATE TABLE IF NOT EXISTS group_change_log(
          seq INTEGER PRIMARY KEY AUTOINCREMENT, conversation_id TEXT NOT NULL, revision INTEGER NOT NULL, summary TEXT NOT NULL,
          UNIQUE(conversation_id, revision, summary));
        CREATE TABLE IF NOT EXISTS sticker_packs(
          pack_id TEXT PRIMARY KEY COLLATE NOCASE, pack_key BLOB NOT NULL, title TEXT, author TEXT, cover_id INTEGER NOT NULL DEFAULT 0,
          position INTEGER NOT NULL DEFAULT 0, is_deleted INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS sticker_files(
          pack_id TEXT NOT NULL COLLATE NOCASE, sticker_id INTEGER NOT NULL, emoji TEXT, content_type TEXT NOT NULL, local_path TEXT,
          PRIMARY KEY(pack_id, sticker_id));
        CREATE TABLE IF NOT EXISTS call_history(
          call_id INTEGER NOT NULL, conversation_id TEXT NOT NULL, peer TEXT NOT NULL DEFAULT '', is_outgoing INTEGER NOT NULL,
          media INTEGER NOT NULL, accepted INTEGER NOT NULL, end_reason INTEGER NOT NULL, timestamp INTEGER NOT NULL,
          expires_at INTEGER, unseen INTEGER NOT NULL DEFAULT 0, PRIMARY KEY(call_id, conversation_id));
        CREATE TABLE IF NOT EXISTS call_links(
          room_id TEXT PRIMARY KEY, root_key BLOB NOT NULL, admin_passkey BLOB, deleted_at INTEGER NOT NULL DEFAULT 0,
          name TEXT, restrictions TEXT, expiration INTEGER NOT NULL DEFAULT 0);
        CREATE INDEX IF NOT EXISTS call_links_root ON call_links(root_key);
        CREATE TABLE IF NOT EXISTS stories(
          author TEXT NOT NULL COLLATE NOCASE, ts INTEGER NOT NULL, expires_at INTEGER NOT NULL DEFAULT 0,
          is_outgoing INTEGER NOT NULL DEFAULT 0, is_group INTEGER NOT NULL DEFAULT 0, conversation_id TEXT, preview TEXT,
          allows_replies INTEGER NOT NULL DEFAULT 0, payload BLOB, local_path TEXT, viewed INTEGER NOT NULL DEFAULT 0,
          has_replies INTEGER NOT NULL DEFAULT 0, has_replies_from_self INTEGER NOT NULL DEFAULT 0, PRIMARY KEY(author, ts));
        CREATE TABLE IF NOT EXISTS story_viewers(
          author TEXT NOT NULL COLLATE NOCASE, ts INTEGER NOT NULL, viewer TEXT NOT NULL COLLATE NOCASE, viewed_at INTEGER NOT NULL,
          PRIMARY KEY(author, ts, viewer));
        CREATE TABLE IF NOT EXISTS story_send_states(
          author TEXT NOT NULL COLLATE NOCASE, ts INTEGER NOT NULL, recipient TEXT NOT NULL COLLATE NOCASE, status INTEGER NOT NULL,
          updated_at INTEGER NOT NULL, PRIMARY KEY(author, ts, recipient));
        CREATE TABLE IF NOT EXISTS story_lists(
          id TEXT PRIMARY KEY COLLATE NOCASE, name TEXT NOT NULL DEFAULT '', recipients TEXT NOT NULL DEFAULT '[]',
          deleted_at INTEGER NOT NULL DEFAULT 0, allows_replies INTEGER NOT NULL DEFAULT 0, is_block_list INTEGER NOT NULL DEFAULT 0);
        """;

    // ---- 小工具：每次操作一个连接，参数按 $名 绑定 ----

    private SqliteConnection Open()
    {
        var c = new SqliteConnection(_connectionString);
        c.Open();
        return c;
    }

    private static SqliteCommand Command(SqliteConnection c, string sql, object?[] args)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        // Arguments are read as name/value pairs, and a trailing unpaired element is ignored. For
        // example, ("$a", x, "$b", true) binds $a to x and $b to 1.
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            // Null becomes DBNull, a bool becomes 1 or 0, and an enum becomes its numeric value. A
            // ulong is reinterpreted as a signed long, so ulong.MaxValue is stored as -1; a uint
            // widens to long.
            cmd.Parameters.AddWithValue((string)args[i]!, args[i + 1] switch
            {
                null => DBNull.Value,
                bool b => b ? 1 : 0,
                Enum e => Convert.ToInt64(e),
                ulong u => unchecked((long)u),
                uint u => (long)u,
                var v => v,
            });
        }
        return cmd;
    }

    private static int Exec(SqliteConnection c, string sql, params object?[] args)
    {
        // Returns the number of affected rows.
        using var cmd = Command(c, sql, args);
        return cmd.ExecuteNonQuery();
    }

    private int Exec(string sql, params object?[] args)
    {
        // Opens and disposes one connection per call, so no connection is shared between
        // operations.
        using var c = Open();
        return Exec(c, sql, args);
    }

    private static List<T> Query<T>(SqliteConnection c, string sql, Func<SqliteDataReader, T> map, params object?[] args)
    {
        using var cmd = Command(c, sql, args);
        // All rows are read into the list before the reader and the connection are disposed, so
        // the caller never holds an open reader.
        using var r = cmd.ExecuteReader();
        var list = new List<T>();
        while (r.Read()) list.Add(map(r));
        return list;
    }

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params object?[] args)
    {
        using var c = Open();
        return Query(c, sql, map, args);
    }

    /// <summary>
    /// Returns the first mapped row, or null when no row matches.
    /// </summary>
    private T? One<T>(string sql, Func<SqliteDataReader, T> map, params object?[] args) where T : class =>
        Query(sql, map, args).FirstOrDefault();

    /// <summary>
    /// Returns the first column of the first row as bytes. The result is null both when no row
    /// matches and when the value is NULL.
    /// </summary>
    private byte[]? Blob(string sql, params object?[] args) =>
        Query(sql, r => r.IsDBNull(0) ? null : (byte[])r[0], args).FirstOrDefault();

    private static string? Str(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
    private static long? Long(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetInt64(i);
    /// <summary>
    /// NULL reads as false, and any nonzero integer reads as true.
    /// </summary>
    private static bool Bool(SqliteDataReader r, int i) => !r.IsDBNull(i) && r.GetInt64(i) != 0;
    private static byte[]? Bytes(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : (byte[])r[i];

    private static string? ToJson<T>(T? value) => value is null ? null : JsonSerializer.Serialize(value);
    private static T? FromJson<T>(SqliteDataReader r, int i) where T : class =>
        r.IsDBNull(i) ? null : JsonSerializer.Deserialize<T>(r.GetString(i));

    private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Wraps a synchronously computed result in a completed task.
    /// </summary>
    private static Task<T> Done<T>(T value) => Task.FromResult(value);

    // ---- kv：发件人证书、CDSI 状态、GIF 最近使用 ----

    private void PutKv(string key, byte[]? value) =>
        Exec("INSERT INTO kv(key, value) VALUES ($k, $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value", "$k", key, "$v", value);

    /// <summary>
    /// A missing key and a stored NULL value both give null.
    /// </summary>
    private byte[]? GetKv(string key) => Blob("SELECT value FROM kv WHERE key = $k", "$k", key);

    public Task SaveSenderCertificateAsync(byte[] certificate, CancellationToken ct = default)
    {
        PutKv("sender_certificate", certificate);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The result is null when no certificate has been stored.
    /// </summary>
    public Task<byte[]> LoadSenderCertificateAsync(CancellationToken ct = default) => Done(GetKv("sender_certificate")!);

    public Task SaveCdsiLookupStateAsync(byte[] token, IReadOnlyList<string> previousE164s, CancellationToken ct = default)
    {
        // The token and the e164 list are two kv entries written separately, not in one
        // transaction. A null list is stored as [].
        PutKv("cdsi_token", token);
        PutKv("cdsi_e164s", JsonSerializer.SerializeToUtf8Bytes(previousE164s ?? []));
        return Task.CompletedTask;
    }

    public Task<CdsiLookupState> LoadCdsiLookupStateAsync(CancellationToken ct = default)
    {
        var token = GetKv("cdsi_token");
        // Without a token there is no saved state, and the result is null; a stored e164 list
        // without a token is ignored.
        if (token is null) return Done<CdsiLookupState>(null!);
        // A missing entry, or one that holds JSON null, reads as an empty list.
        var e164s = GetKv("cdsi_e164s") is { } json ? JsonSerializer.Deserialize<List<string>>(json) ?? [] : [];
        return Done(new CdsiLookupState(token, e164s));
    }

    public Task SaveGifRecentsAsync(IReadOnlyList<GifSearchHit> hits, CancellationToken ct = default)
    {
        // A null list is saved as [].
        PutKv("gif_recents", JsonSerializer.SerializeToUtf8Bytes(hits ?? []));
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<GifSearchHit>> LoadGifRecentsAsync(CancellationToken ct = default)
    {
        var json = GetKv("gif_recents");
        // Each loaded hit is copied with IsRecent set to true. When nothing is stored, the result
        // is an empty list.
        IReadOnlyList<GifSearchHit> hits = json is null
            ? []
            : (JsonSerializer.Deserialize<List<GifSearchHit>>(json) ?? []).Select(h => h with { IsRecent = true }).ToList();
        return Done(hits);
    }
}
