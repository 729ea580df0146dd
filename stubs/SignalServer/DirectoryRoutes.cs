// 替身（stand-in）：Signal 的号码目录（CDSI）。真的 CDSI 在飞地里；这里是聊天服务器替身上的一条普通路由，
// 由 signal_ffi 替身的 signal_cdsi_lookup_new 调（它连的是进程环境变量 SIGNAL_SERVER_URL）。
//   GET  /v2/directory/auth（账号认证）→ {username: aci, password}：这次进程里给这个账号的目录口令。
//   POST /v1/cdsi/lookup（Basic 目录用户名:口令）：正文文本行 "e164 +号码"、"prev +号码"、"token hex"；
//     带 prev 时 token 必须是上次对这些号码给的（否则 400）。回应第一行 "token hex"（这次全部号码的），
//     其后每个注册了、可按号码找到的号码一行 "+号码 aci pni"（UUID 的 32 位 hex）。
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using SignalCpf.Net.Http;

namespace SignalServer;

public static class DirectoryRoutes
{
    public static void Map(WebApplication app, SignalStore store)
    {
        // Passwords exist only in this dictionary: one random value per ACI, kept for the life of
        // the process and never expired. Signal's server instead derives directory credentials
        // with an HMAC over the username and a timestamp, so they expire and need no stored state.
        var passwords = new ConcurrentDictionary<string, string>();

        app.MapGet("/v2/directory/auth", (HttpRequest http) =>
        {
            lock (store.Gate)
            {
                if (Auth.Device(store, http) is not (var account, _)) return Results.Unauthorized();
                var password = passwords.GetOrAdd(account.Aci, _ => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant());
                return Results.Json(new StorageAuthCredentials { Username = account.Aci, Password = password });
            }
        });

        app.MapPost("/v1/cdsi/lookup", async (HttpRequest http) =>
        {
            if (Auth.Basic(http.Headers.Authorization) is not (var user, var password)
                || !passwords.TryGetValue(user, out var expected) || expected != password) return Results.Unauthorized();
            var lines = (await new StreamReader(http.Body).ReadToEndAsync()).Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            List<string> Values(string key) => lines.Where(l => l.StartsWith(key + " ")).Select(l => l[(key.Length + 1)..]).ToList();
            var previous = Values("prev");
            if (previous.Count > 0 && Values("token").FirstOrDefault() != Token(user, previous))
                return Results.BadRequest("token does not match the previous numbers");

            var all = previous.Concat(Values("e164")).ToList();
            var body = new StringBuilder("token " + Token(user, all) + "\n");
            lock (store.Gate)
                foreach (var number in all.Distinct())
                    if (store.ByNumber(number) is { DiscoverableByPhoneNumber: true } account)
                        body.Append($"{number} {Guid.Parse(account.Aci):N} {Guid.Parse(account.Pni):N}\n");
            return Results.Bytes(Encoding.UTF8.GetBytes(body.ToString()), "text/plain");
        });
    }

    // 令牌：这个目录用户查过的全部号码（去重、排序）的摘要
    private static string Token(string user, IEnumerable<string> numbers) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(user + "|" + string.Join(",", numbers.Distinct().Order())))).ToLowerInvariant();
}
