/*
 * Turns a received message's link previews into a local LinkPreview. FromProto takes the first
 * preview with a non-blank URL. PersistPreviewImageAsync finds the preview with that same URL,
 * downloads its image and records the saved path. It returns the preview unchanged when there is
 * no image, no data directory, or one of the listed download or file errors.
 */
using Belvevio;
using SignalCpf.Core.Models;
using SignalCpf.Net.Http;

namespace SignalCpf.Client.Handlers;

/// <summary>收到的消息里的链接预览：取第一条预览的文字，图片（附件指针）下载解密后存到本地。</summary>
internal static class LinkPreviewFetcher
{
    public static LinkPreview? FromProto(DataMessage? data)
    {
        var p = data?.Preview.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Url));
        return p is null ? null : new LinkPreview(p.Url, p.Title ?? "", p.Description ?? "");
    }

    /// <summary>预览带图片时下载到 <c>attachments/preview-{消息 id}</c>；下载不了时返回不带图片的预览。</summary>
    public static async Task<LinkPreview?> PersistPreviewImageAsync(
        DataMessage? data,
        string messageId,
        LinkPreview? preview,
        SignalRestClient rest,
        string? dataDirectory,
        CancellationToken ct)
    {
        if (preview is null || string.IsNullOrWhiteSpace(dataDirectory)) return preview;
        // Matched by exact URL, so if several previews share the URL, the first one's image is
        // used.
        var image = data?.Preview.FirstOrDefault(x => x.Url == preview.Url)?.Image;
        if (image is null || image.Key.IsEmpty) return preview;
        try
        {
            var bytes = await rest.DownloadAttachmentAsync(image, ct);
            var dir = Path.Combine(dataDirectory, "attachments");
            Directory.CreateDirectory(dir);
            var safe = new string(messageId.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
            // Only exactly "image/png" gets .png; every other type is saved as .jpg. The same
            // message id always overwrites the same file.
            var path = Path.Combine(dir, $"preview-{safe}{(image.ContentType == "image/png" ? ".png" : ".jpg")}");
            await File.WriteAllBytesAsync(path, bytes, ct);
            return preview with { ImagePath = path };
        }
        catch (Exception ex) when (ex is SignalApiException or InvalidOperationException or IOException or HttpRequestException)
        {
            return preview;
        }
    }
}
