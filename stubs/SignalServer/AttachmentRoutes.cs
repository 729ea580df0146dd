// 替身（stand-in）：Signal 的附件上传表单与 CDN。
//   GET /v4/attachments/form/upload（账号认证）→ {cdn: 2, key, headers, signedUploadLocation: "attachments/<key>"}（相对 CDN 2）；
//   PUT /cdn2/attachments/<key>：正文（附件密文）放进 <store>/cdn2/attachments/<key>，只收发过表单且还没传过的 key；
//   下载走 ProfileRoutes 里的 GET /cdn{n}/{path}。
using System.Collections.Concurrent;
using System.Security.Cryptography;
using SignalCpf.Net.Http;

namespace SignalServer;

public static class AttachmentRoutes
{
    private const int Cdn = 2;

    public static void Map(WebApplication app, SignalStore store)
    {
        var issued = new ConcurrentDictionary<string, bool>();

        app.MapGet("/v4/attachments/form/upload", (HttpRequest http) =>
        {
            lock (store.Gate)
                if (Auth.Device(store, http) is null) return Results.Unauthorized();
            var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(15)).Replace('+', '-').Replace('/', '_');
            issued[key] = true;
            return Results.Json(new AttachmentUploadForm
            {
                Cdn = Cdn,
                Key = key,
                Headers = new Dictionary<string, string>(),
                SignedUploadLocation = "attachments/" + key,
            });
        });

        // A single PUT stores the whole body and the form carries no headers, whereas Signal's CDN
        // 2 form points at a signed, resumable cloud-storage upload.
        app.MapPut("/cdn2/attachments/{key}", async (HttpRequest http, string key) =>
        {
            if (!issued.TryRemove(key, out _)) return Results.StatusCode(403);
            var path = Path.Combine(store.Dir, "cdn" + Cdn, "attachments", key);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using (var output = File.Create(path))
                await http.Body.CopyToAsync(output);
            return Results.Ok();
        });
    }
}
