// 替身（stand-in）：贴纸 CDN 的发布与 GIF 搜索。
//   PUT /stickers/{packId}/{**path}：发布者（运行或测试）放上贴纸包的密文文件（manifest.proto、full/<id>），存到 <store>/cdn0/stickers/<packId>/<path>，
//     客户端经 GET /cdn0/stickers/... 取；
//   PUT /gifs/{name}：放一个 GIF 到 <store>/gifs/；GET /v1/gifs/search?q=：名字含 q 的 GIF（id、title、previewUrl、downloadUrl）；GET /gifs/{name}：GIF 本身。
namespace SignalServer;

public static class StickerGifRoutes
{
    public static void Map(WebApplication app, SignalStore store)
    {
        app.MapPut("/stickers/{packId}/{**path}", async (HttpRequest http, string packId, string path) =>
        {
            if (packId.Length != 32 || !packId.All(Uri.IsHexDigit)) return Results.BadRequest();
            var root = Path.GetFullPath(Path.Combine(store.Dir, "cdn0", "stickers", packId.ToLowerInvariant()));
            var full = Path.GetFullPath(Path.Combine(root, path));
            if (!full.StartsWith(root + Path.DirectorySeparatorChar)) return Results.BadRequest();
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            await using (var output = File.Create(full))
                await http.Body.CopyToAsync(output);
            return Results.NoContent();
        });

        var gifs = Path.Combine(store.Dir, "gifs");
        app.MapPut("/gifs/{name}", async (HttpRequest http, string name) =>
        {
            if (Path.GetFileName(name) != name || !name.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)) return Results.BadRequest();
            Directory.CreateDirectory(gifs);
            await using (var output = File.Create(Path.Combine(gifs, name)))
                await http.Body.CopyToAsync(output);
            return Results.NoContent();
        });

        app.MapGet("/v1/gifs/search", (string? q) =>
        {
            var query = (q ?? "").Trim();
            var hits = !Directory.Exists(gifs) || query.Length == 0 ? [] : Directory.GetFiles(gifs, "*.gif")
                .Select(Path.GetFileName)
                .Where(n => n!.Contains(query, StringComparison.OrdinalIgnoreCase))
                .Order()
                .Select(n => new { id = n, title = Path.GetFileNameWithoutExtension(n), previewUrl = "/gifs/" + n, downloadUrl = "/gifs/" + n })
                .ToArray();
            return Results.Json(hits);
        });

        app.MapGet("/gifs/{name}", (string name) =>
        {
            var full = Path.Combine(gifs, Path.GetFileName(name));
            return File.Exists(full) ? Results.File(full, "image/gif") : Results.NotFound();
        });
    }
}
