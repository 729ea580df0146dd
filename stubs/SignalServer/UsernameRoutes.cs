// 替身（stand-in）：Signal 服务器的用户名与用户名链接路由，数据在 <store>/usernames.json。
//   PUT /v1/accounts/username_hash/reserve：从给的哈希里挑第一个没被别人占的，留给这个账号（5 分钟）；都被占时 409。
//   PUT /v1/accounts/username_hash/confirm：确认自己保留的哈希（证明要 32 字节以上；不验零知识证明），
//     有 encryptedUsername 时同时存成用户名链接，回 usernameLinkHandle；没保留过时 409。
//   DELETE /v1/accounts/username_hash：去掉自己的用户名（链接一起去掉）。
//   GET /v1/accounts/username_hash/{base64url}：不认证，确认过的哈希 → {uuid: aci}；没有时 404。
//   PUT /v1/accounts/username_link：换一个链接句柄存新的加密用户名；GET /v1/accounts/username_link/{handle}：不认证取回。
using System.Text.Json;
using SignalCpf.Net.Http;

namespace SignalServer;

public static class UsernameRoutes
{
    private const long ReserveMs = 5 * 60 * 1000;

    private sealed class Book
    {
        public Dictionary<string, UsernameEntry> Hashes { get; set; } = new();
        public Dictionary<string, LinkEntry> Links { get; set; } = new();
    }

    private sealed class UsernameEntry
    {
        public string Aci { get; set; } = "";
        public bool Confirmed { get; set; }
        public long ReservedUntil { get; set; }
    }

    private sealed class LinkEntry
    {
        public string Aci { get; set; } = "";
        public string Value { get; set; } = "";
    }

    public static void Map(WebApplication app, SignalStore store)
    {
        var path = Path.Combine(store.Dir, "usernames.json");
        var book = File.Exists(path) ? JsonSerializer.Deserialize<Book>(File.ReadAllText(path)) ?? new Book() : new Book();
        void Save() => File.WriteAllText(path, JsonSerializer.Serialize(book));
        static string Key(byte[] hash) => Convert.ToBase64String(hash).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        void DropAccount(string aci, bool keepReservations)
        {
            foreach (var (k, v) in book.Hashes.ToList())
                if (v.Aci == aci && (v.Confirmed || !keepReservations)) book.Hashes.Remove(k);
            foreach (var (k, v) in book.Links.ToList())
                if (v.Aci == aci) book.Links.Remove(k);
        }

        app.MapPut("/v1/accounts/username_hash/reserve", (HttpRequest http, ReserveUsernameHashRequest req) =>
        {
            lock (store.Gate)
            {
                if (Auth.Device(store, http) is not (var account, _)) return Results.Unauthorized();
                if (req.UsernameHashes.Count is 0 or > 20 || req.UsernameHashes.Any(h => h.Length != 32)) return Results.StatusCode(422);
                foreach (var hash in req.UsernameHashes)
                {
                    var entry = book.Hashes.GetValueOrDefault(Key(hash));
                    if (entry is not null && entry.Aci != account.Aci && (entry.Confirmed || entry.ReservedUntil > Now())) continue;
                    if (entry is { Confirmed: true }) return Results.Json(new ReserveUsernameHashResponse { UsernameHash = hash });
                    book.Hashes[Key(hash)] = new UsernameEntry { Aci = account.Aci, ReservedUntil = Now() + ReserveMs };
                    Save();
                    return Results.Json(new ReserveUsernameHashResponse { UsernameHash = hash });
                }
                return Results.StatusCode(409);
            }
        });

        app.MapPut("/v1/accounts/username_hash/confirm", (HttpRequest http, ConfirmUsernameHashRequest req) =>
        {
            lock (store.Gate)
            {
                if (Auth.Device(store, http) is not (var account, _)) return Results.Unauthorized();
                if (req.UsernameHash.Length != 32 || req.ZkProof.Length < 32) return Results.StatusCode(422);
                var key = Key(req.UsernameHash);
                if (book.Hashes.GetValueOrDefault(key) is not { } entry || entry.Aci != account.Aci
                    || (!entry.Confirmed && entry.ReservedUntil < Now())) return Results.StatusCode(409);
                DropAccount(account.Aci, true);
                book.Hashes[key] = new UsernameEntry { Aci = account.Aci, Confirmed = true };
                string? handle = null;
                if (req.EncryptedUsername.Length > 0)
                {
                    handle = Guid.NewGuid().ToString();
                    book.Links[handle] = new LinkEntry { Aci = account.Aci, Value = Convert.ToBase64String(req.EncryptedUsername) };
                }
                Save();
                return Results.Json(new ConfirmUsernameHashResponse { UsernameLinkHandle = handle });
            }
        });

        app.MapDelete("/v1/accounts/username_hash", (HttpRequest http) =>
        {
            lock (store.Gate)
            {
                if (Auth.Device(store, http) is not (var account, _)) return Results.Unauthorized();
                DropAccount(account.Aci, false);
                Save();
                return Results.NoContent();
            }
        });

        // Unauthenticated lookups have no rate limit in this stub, whereas the real server limits
        // username hash lookups per client address.
        app.MapGet("/v1/accounts/username_hash/{hash}", (string hash) =>
        {
            lock (store.Gate)
                return book.Hashes.GetValueOrDefault(hash) is { Confirmed: true } entry
                    ? Results.Json(new AccountIdentifierResponse { Uuid = entry.Aci })
                    : Results.NotFound();
        });

        app.MapPut("/v1/accounts/username_link", (HttpRequest http, PutUsernameLinkRequest req) =>
        {
            lock (store.Gate)
            {
                if (Auth.Device(store, http) is not (var account, _)) return Results.Unauthorized();
                if (req.UsernameLinkEncryptedValue.Length is 0 or > 128) return Results.StatusCode(422);
                if (!book.Hashes.Values.Any(e => e.Aci == account.Aci && e.Confirmed)) return Results.StatusCode(409);
                foreach (var (k, v) in book.Links.ToList())
                    if (v.Aci == account.Aci) book.Links.Remove(k);
                var handle = Guid.NewGuid().ToString();
                book.Links[handle] = new LinkEntry { Aci = account.Aci, Value = Convert.ToBase64String(req.UsernameLinkEncryptedValue) };
                Save();
                return Results.Json(new ConfirmUsernameHashResponse { UsernameLinkHandle = handle });
            }
        });

        app.MapGet("/v1/accounts/username_link/{handle}", (string handle) =>
        {
            lock (store.Gate)
                return book.Links.GetValueOrDefault(handle.ToLowerInvariant()) is { } link
                    ? Results.Json(new UsernameLinkLookupResponse { UsernameLinkEncryptedValue = link.Value })
                    : Results.NotFound();
        });
    }
}
