// 替身（stand-in）：Signal 服务器的资料路由与放头像的 CDN 0。
//   PUT /v1/profile：按 version 存一版（名字等字段是客户端加密好的 base64，原样存取）；avatar=true 时给上传表单，
//     头像密文由 POST /cdn0/（multipart：key、file；群头像的 key 见 GroupRoutes）放进 <store>/cdn0/<key>；sameAvatar 沿用上一版的头像。
//   GET /v1/profile/{serviceId}[/{version}]：账号认证或 Unidentified-Access-Key；身份公钥总给，版本对得上才给那一版的字段。
//   GET /v1/profile/{serviceId}/{version}/{hex(request)}?credentialType=expiringProfileKey：那一版的字段加到期的
//     ProfileKey 凭证（signal_ffi 替身的格式，见 StandInCrypto）；request 的 uid 与 commitment 要对得上这一版。
//   GET /cdn{n}/{path}：<store>/cdn{n}/ 下的文件。
using System.Security.Cryptography;
using SignalCpf.Net.Http;

namespace SignalServer;

public static class ProfileRoutes
{
    public static void Map(WebApplication app, SignalStore store)
    {
        app.MapPut("/v1/profile", (HttpRequest http, SetProfileRequest req) =>
        {
            lock (store.Gate)
            {
                if (Auth.Device(store, http) is not (var account, _)) return Results.Unauthorized();
                if (string.IsNullOrWhiteSpace(req.Version)) return Results.StatusCode(422);
                var previous = account.CurrentProfileVersion is { } v ? account.Profiles.GetValueOrDefault(v) : null;
                var profile = new ProfileVersion
                {
                    Name = req.Name,
                    About = req.About,
                    AboutEmoji = req.AboutEmoji,
                    PaymentAddress = req.PaymentAddress,
                    PhoneNumberSharing = req.PhoneNumberSharing,
                    Commitment = req.Commitment,
                    Avatar = req.Avatar ? "profiles/" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant()
                        : req.SameAvatar ? previous?.Avatar : null,
                };
                account.Profiles[req.Version] = profile;
                account.CurrentProfileVersion = req.Version;
                store.Save(account);
                if (!req.Avatar) return Results.Ok();
                var date = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'");
                // The policy is just the base64 of the key and the signature is random bytes,
                // unlike an S3 POST form, where the policy is a base64 JSON document and the
                // signature an HMAC over it; for profile avatars the upload route below checks
                // only that the key is known.
                return Results.Json(new ProfileAvatarUploadAttributes
                {
                    Acl = "private",
                    Algorithm = "AWS4-HMAC-SHA256",
                    Credential = "stand-in/" + date[..8] + "/profiles/aws4_request",
                    Date = date,
                    Key = profile.Avatar,
                    Policy = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(profile.Avatar!)),
                    Signature = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(),
                });
            }
        });

        app.MapGet("/v1/profile/{serviceId}", (HttpRequest http, string serviceId) => Profile(store, http, serviceId, null));
        app.MapGet("/v1/profile/{serviceId}/{version}", (HttpRequest http, string serviceId, string version) => Profile(store, http, serviceId, version));
        app.MapGet("/v1/profile/{serviceId}/{version}/{request}", (HttpRequest http, string serviceId, string version, string request, string? credentialType) =>
        {
            if (credentialType != "expiringProfileKey") return Results.BadRequest();
            lock (store.Gate)
            {
                if (Auth.Device(store, http) is null) return Results.Unauthorized();
                var (target, pni) = store.ByServiceId(serviceId);
                if (target is null || pni || !target.Profiles.TryGetValue(version, out var profile)) return Results.NotFound();
                byte[] bytes;
                try { bytes = Convert.FromHexString(request); }
                catch (FormatException) { return Results.BadRequest(); }
                // request(329) = 0|uid17|commitment97|…：uid 是这个账号，commitment 是这一版资料存的那个
                if (bytes.Length != 329 || bytes[0] != 0 || profile.Commitment is null
                    || !bytes.AsSpan(1, 17).SequenceEqual(StandInCrypto.ServiceIdBytes(target.Aci, false))
                    || !bytes.AsSpan(18, 97).SequenceEqual(Convert.FromBase64String(profile.Commitment)))
                    return Results.StatusCode(403);
                var response = StandInCrypto.ExpiringProfileKeyCredential(bytes[1..18], bytes[18..115]);
                return Results.Json(new SignalProfileResponse
                {
                    IdentityKey = target.AciIdentityKey,
                    Name = profile.Name,
                    About = profile.About,
                    AboutEmoji = profile.AboutEmoji,
                    Avatar = profile.Avatar,
                    PaymentAddress = profile.PaymentAddress,
                    PhoneNumberSharing = profile.PhoneNumberSharing,
                    Credential = Convert.ToBase64String(response),
                });
            }
        });

        // 头像上传：key 必须是某个账号某一版资料的头像路径
        app.MapPost("/cdn0", async (HttpRequest http) =>
        {
            if (!http.HasFormContentType) return Results.BadRequest();
            var form = await http.ReadFormAsync();
            var key = form["key"].ToString();
            var file = form.Files.GetFile("file");
            bool known;
            lock (store.Gate)
                known = key.Length > 0 && (store.Accounts.Any(a => a.Profiles.Values.Any(p => p.Avatar == key))
                    || key.StartsWith("groups/") && form["x-amz-signature"] == GroupRoutes.AvatarSignature(key));
            if (!known || file is null) return Results.StatusCode(403);
            var path = Path.Combine(store.Dir, "cdn0", key);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using (var output = File.Create(path))
                await file.CopyToAsync(output);
            return Results.NoContent();
        });

        app.MapGet("/cdn{n:int}/{**path}", (int n, string path) =>
        {
            var root = Path.GetFullPath(Path.Combine(store.Dir, "cdn" + n));
            var full = Path.GetFullPath(Path.Combine(root, path));
            return full.StartsWith(root + Path.DirectorySeparatorChar) && File.Exists(full)
                ? Results.File(full, "application/octet-stream")
                : Results.NotFound();
        });
    }

    private static IResult Profile(SignalStore store, HttpRequest http, string serviceId, string? version)
    {
        lock (store.Gate)
        {
            var (target, pni) = store.ByServiceId(serviceId);
            var accessKey = Auth.AccessKeyHeader(http);
            if (accessKey is null ? Auth.Device(store, http) is null : target is not null && !Auth.AccessKeyMatches(target, accessKey))
                return Results.Unauthorized();
            if (target is null) return Results.NotFound();
            if (pni) return Results.Json(new SignalProfileResponse { IdentityKey = target.PniIdentityKey });
            var profile = version is null ? null : target.Profiles.GetValueOrDefault(version);
            // Unlike the real profile response, no capabilities, badges or unrestricted-access
            // flag are returned here.
            return Results.Json(new SignalProfileResponse
            {
                IdentityKey = target.AciIdentityKey,
                UnidentifiedAccess = target.UnidentifiedAccessKey is { } key
                    ? Convert.ToBase64String(HMACSHA256.HashData(Convert.FromBase64String(key), new byte[32]))
                    : null,
                Name = profile?.Name,
                About = profile?.About,
                AboutEmoji = profile?.AboutEmoji,
                Avatar = profile?.Avatar,
                PaymentAddress = profile?.PaymentAddress,
                PhoneNumberSharing = profile?.PhoneNumberSharing,
            });
        }
    }
}
