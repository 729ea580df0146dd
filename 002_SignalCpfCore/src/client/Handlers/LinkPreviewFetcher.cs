using Belvevio;
using SignalCpf.Core.Models;
using SignalCpf.Net.Http;

namespace SignalCpf.Client.Handlers;

// 收到的链接预览：DataMessage.preview 的第一条 → 界面模型；带图时下载图片存到附件目录旁边。
internal static class LinkPreviewFetcher
{
    public static LinkPreview? FromProto(DataMessage? data)
    {
        var preview = data?.Preview.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.Url));
        return preview is null ? null : new LinkPreview(preview.Url, preview.Title ?? "", preview.Description ?? "");
    }

    /// <summary>下载预览图（失败或没有图时原样返回预览）。</summary>
    public static async Task<LinkPreview?> PersistPreviewImageAsync(
        DataMessage? data,
        string messageId,
        LinkPreview? preview,
        SignalRestClient rest,
        string? dataDirectory,
        CancellationToken ct)
    {
        var image = data?.Preview.FirstOrDefault(p => p.Url == preview?.Url)?.Image;
        if (preview is null || image is null || string.IsNullOrEmpty(dataDirectory)) return preview;

        try
        {
            var bytes = await rest.DownloadAttachmentAsync(image, ct).ConfigureAwait(false);
            if (bytes.Length == 0) return preview;
            var dir = Path.Combine(dataDirectory, "attachments");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "preview-" + messageId + ".img");
            await File.WriteAllBytesAsync(path, bytes, ct).ConfigureAwait(false);
            return preview with { ImagePath = path };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return preview;
        }
    }
}
