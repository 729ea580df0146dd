// 替身（stand-in）：Signal 的远程备份路由（/v1/archives/*）与备份 CDN 3，数据在 <store>/archives.json 与 <store>/cdn3/。
//   PUT /v1/archives/backupid（账号认证）：记下账号的备份认证请求（signal_ffi 替身格式 0|HMAC(backupId,"BackupAuthRequest")）。
//   GET /v1/archives/auth?redemptionStartSeconds&redemptionEndSeconds（账号认证）→ {credentials: {messages: [...]}}：
//     每天一张回应(74) = 0|request32|time8|level1|HMAC(K_srv,"BackupAuthCredential"|request|time|level)。
//   其余路由用 X-Signal-ZK-Auth：presentation(58) = 0|backupId16|time8|level1|mac32，由 backupId 重算请求、找到账号、核 mac；
//     PUT /v1/archives/keys 记下备份公钥（签名要对得上），之后的请求要 X-Signal-ZK-Auth-Signature 是这把公钥对 presentation 的签名。
//   GET /v1/archives → {cdn: 3, backupDir: hex(backupId), mediaDir: <backupDir>/media}；
//   GET /v1/archives/auth/read → {headers: {Authorization: Bearer HMAC(K_srv,"BackupCdnRead"|backupDir)}}，GET /cdn3/{backupDir}/... 要带它；
//   GET /v1/archives/upload/form → 相对 CDN 3 的 <backupDir>/messageBackup；PUT /cdn3/{path} 只收发过表单的路径。
//   媒体备份：/v1/archives/auth 同时发 media 凭证（同一格式）；GET /v1/archives/media/upload/form → 相对 CDN 3 的 attachments/<key>；
//     PUT /v1/archives/media {sourceAttachment {cdn: 3, key}, objectLength, mediaId, encryptionKey, hmacKey}：把传上来的附件密文
//     再用 encryptionKey|hmacKey 封一层（IV|AES-256-CBC|HMAC-SHA256，同附件格式）放到 <mediaDir>/<mediaId>，回答 {cdn: 3}；
//     源不存在或长度不符 400。
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SignalCpf.Net.Crypto;
using SignalCpf.Net.Http;

namespace SignalServer;

public static class ArchiveRoutes
{
    private const int Cdn = 3;
    /// <summary>
    /// Every credential this stub issues carries this fixed level. In libsignal, 200 is the free
    /// backup level and 201 is the paid level, and the Signal server chooses the level from the
    /// account's backup subscription.
    /// </summary>
    private const byte Level = 200;

    private sealed class Archive
    {
        public string Request { get; set; } = "";
        public string? PublicKey { get; set; }
    }

    public static void Map(WebApplication app, SignalStore store)
    {
        var path = Path.Combine(store.Dir, "archives.json");
        var archives = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, Archive>>(File.ReadAllText(path)) ?? new()
            : new Dictionary<string, Archive>();
        void Save() => File.WriteAllText(path, JsonSerializer.Serialize(archives));
        var uploads = new ConcurrentDictionary<string, bool>();

        // 出示有效时返回 (账号 aci, 备份, backupId 的十六进制)
        (string Aci, Archive Archive, string BackupDir)? Presented(HttpRequest http, bool needSignature)
        {
            byte[] presentation, signature;
            try
            {
                presentation = Convert.FromBase64String(http.Headers["X-Signal-ZK-Auth"].ToString());
                signature = Convert.FromBase64String(http.Headers["X-Signal-ZK-Auth-Signature"].ToString());
            }
            catch (FormatException) { return null; }
            if (presentation.Length != 58 || presentation[0] != 0) return null;
            var backupId = presentation[1..17];
            var request = StandInCrypto.Mac(backupId, "BackupAuthRequest");
            var day = BinaryPrimitives.ReadInt64BigEndian(presentation.AsSpan(17));
            var mac = StandInCrypto.Mac(CallingRoutes.ServerKey(), "BackupAuthCredential", request, presentation[17..25], presentation[25..26]);
            if (!CryptographicOperations.FixedTimeEquals(mac, presentation.AsSpan(26)) || day > DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
            var requestBase64 = Convert.ToBase64String([0, .. request]);
            var (aci, archive) = archives.FirstOrDefault(a => a.Value.Request == requestBase64);
            if (archive is null) return null;
            if (needSignature && (archive.PublicKey is null
                || !StandInCrypto.Verify(archive.PublicKey, Convert.ToBase64String(presentation), Convert.ToBase64String(signature)))) return null;
            return (aci, archive, Convert.ToHexString(backupId).ToLowerInvariant());
        }

        app.MapPut("/v1/archives/backupid", (HttpRequest http, SetBackupIdRequestDto req) =>
        {
            lock (store.Gate)
            {
                if (Auth.Device(store, http) is not (var account, _)) return Results.Unauthorized();
                if (string.IsNullOrWhiteSpace(req.MessagesBackupAuthCredentialRequest)) return Results.StatusCode(422);
                var existing = archives.GetValueOrDefault(account.Aci);
                archives[account.Aci] = new Archive
                {
                    Request = req.MessagesBackupAuthCredentialRequest,
                    PublicKey = existing?.Request == req.MessagesBackupAuthCredentialRequest ? existing.PublicKey : null,
                };
                Save();
                return Results.NoContent();
            }
        });

        app.MapGet("/v1/archives/auth", (HttpRequest http, long redemptionStartSeconds, long redemptionEndSeconds) =>
        {
            lock (store.Gate)
            {
                if (Auth.Device(store, http) is not (var account, _)) return Results.Unauthorized();
                if (archives.GetValueOrDefault(account.Aci) is not { } archive) return Results.NotFound();
                if (redemptionEndSeconds < redemptionStartSeconds || redemptionEndSeconds - redemptionStartSeconds > 7 * 86400) return Results.BadRequest();
                var request = Convert.FromBase64String(archive.Request)[1..];
                var credentials = new List<BackupAuthCredentialDto>();
                for (var day = redemptionStartSeconds / 86400 * 86400; day <= redemptionEndSeconds; day += 86400)
                {
                    var time = new byte[8];
                    BinaryPrimitives.WriteInt64BigEndian(time, day);
                    var mac = StandInCrypto.Mac(CallingRoutes.ServerKey(), "BackupAuthCredential", request, time, [Level]);
                    credentials.Add(new BackupAuthCredentialDto { Credential = Convert.ToBase64String([0, .. request, .. time, Level, .. mac]), RedemptionTime = day });
                }
                // Media credentials here are the same list as the message credentials, built from
                // the messages request alone. The Signal server issues media credentials from a
                // separate media credential request that is registered with the backup ID.
                return Results.Json(new BackupAuthCredentialsDto { Credentials = credentials, MediaCredentials = credentials });
            }
        });

        app.MapPut("/v1/archives/keys", (HttpRequest http, SetBackupPublicKeyRequestDto req) =>
        {
            lock (store.Gate)
            {
                if (Presented(http, false) is not var (_, archive, _)) return Results.Unauthorized();
                if (!StandInCrypto.Verify(req.BackupIdPublicKey, http.Headers["X-Signal-ZK-Auth"].ToString(), http.Headers["X-Signal-ZK-Auth-Signature"].ToString()))
                    return Results.BadRequest();
                archive.PublicKey = req.BackupIdPublicKey;
                Save();
                return Results.NoContent();
            }
        });

        app.MapGet("/v1/archives", (HttpRequest http) =>
        {
            lock (store.Gate)
                return Presented(http, true) is var (_, _, dir)
                    ? Results.Json(new BackupArchiveInfoDto { Cdn = Cdn, BackupDir = dir, MediaDir = dir + "/media" })
                    : Results.Unauthorized();
        });

        app.MapGet("/v1/archives/auth/read", (HttpRequest http, int cdn) =>
        {
            lock (store.Gate)
                return Presented(http, true) is not var (_, _, dir) ? Results.Unauthorized()
                    : cdn != Cdn ? Results.BadRequest()
                    : Results.Json(new BackupCdnReadAuthDto { Headers = new Dictionary<string, string> { ["Authorization"] = ReadAuth(dir) } });
        });

        app.MapGet("/cdn3/{**location}", (HttpRequest http, string location) =>
        {
            if (http.Headers.Authorization.ToString() != ReadAuth(location.Split('/')[0])) return Results.StatusCode(403);
            var root = Path.GetFullPath(Path.Combine(store.Dir, "cdn" + Cdn));
            var full = Path.GetFullPath(Path.Combine(root, location));
            return full.StartsWith(root + Path.DirectorySeparatorChar) && File.Exists(full)
                ? Results.File(full, "application/octet-stream")
                : Results.NotFound();
        });

        app.MapGet("/v1/archives/media/upload/form", (HttpRequest http, long uploadLength) =>
        {
            lock (store.Gate)
            {
                if (Presented(http, true) is null) return Results.Unauthorized();
                if (uploadLength <= 0 || uploadLength > 100L << 20) return Results.StatusCode(413);
                var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                uploads["attachments/" + key] = true;
                return Results.Json(new AttachmentUploadForm
                {
                    Cdn = Cdn,
                    Key = key,
                    Headers = new Dictionary<string, string>(),
                    SignedUploadLocation = "attachments/" + key,
                });
            }
        });

        app.MapPut("/v1/archives/media", (HttpRequest http, CopyBackupMediaRequestDto req) =>
        {
            string dir;
            lock (store.Gate)
            {
                if (Presented(http, true) is not var (_, _, backupDir)) return Results.Unauthorized();
                dir = backupDir;
            }
            byte[] keys;
            try { keys = [.. Convert.FromBase64String(req.EncryptionKey ?? ""), .. Convert.FromBase64String(req.HmacKey ?? "")]; }
            catch (FormatException) { return Results.BadRequest(); }
            var source = Path.Combine(store.Dir, "cdn" + Cdn, "attachments", Path.GetFileName(req.SourceAttachment?.Key ?? ""));
            if (req.SourceAttachment?.Cdn != Cdn || !File.Exists(source) || new FileInfo(source).Length != req.ObjectLength
                || keys.Length != 64 || string.IsNullOrEmpty(req.MediaId) || Path.GetFileName(req.MediaId) != req.MediaId)
                return Results.BadRequest();
            var target = Path.Combine(store.Dir, "cdn" + Cdn, dir, "media", req.MediaId);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllBytes(target, AttachmentCipher.Seal(File.ReadAllBytes(source), keys));
            File.Delete(source);
            return Results.Json(new CopyBackupMediaResponseDto { Cdn = Cdn });
        });

        app.MapGet("/v1/archives/upload/form", (HttpRequest http, long uploadLength) =>
        {
            lock (store.Gate)
            {
                if (Presented(http, true) is not var (_, _, dir)) return Results.Unauthorized();
                if (uploadLength <= 0 || uploadLength > 100L << 20) return Results.StatusCode(413);
                var location = dir + "/messageBackup";
                uploads[location] = true;
                return Results.Json(new AttachmentUploadForm
                {
                    Cdn = Cdn,
                    Key = location,
                    Headers = new Dictionary<string, string>(),
                    SignedUploadLocation = location,
                });
            }
        });

        app.MapPut("/cdn3/{**location}", async (HttpRequest http, string location) =>
        {
            if (!uploads.TryRemove(location, out _)) return Results.StatusCode(403);
            var file = Path.Combine(store.Dir, "cdn" + Cdn, location);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await using (var output = File.Create(file))
                await http.Body.CopyToAsync(output);
            return Results.Ok();
        });
    }

    private static string ReadAuth(string backupDir) =>
        "Bearer " + Convert.ToHexString(StandInCrypto.Mac(StandInCrypto.ServerKey(), "BackupCdnRead", Encoding.UTF8.GetBytes(backupDir))).ToLowerInvariant();
}
