/*
 * Builds, attaches and summarizes link previews on story text attachments. TryCreate turns a URL
 * into a Preview, and Attach puts it on a StoryMessage. Domain and ListPreview derive display
 * text.
 */
using Belvevio;

namespace SignalCpf.Core.Util;

/// <summary>动态文字的链接预览（Preview）。</summary>
public static class StoryLinkPreviewWire
{
    public static bool HasPreview(TextAttachment? text) =>
        text?.Preview is { } preview && !string.IsNullOrWhiteSpace(preview.Url);

    /// <summary>URL + Title → Preview（仅 http / https）。</summary>
    public static Preview? TryCreate(string? url, string? title = null, string? description = null, AttachmentPointer? image = null)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return null;
        var preview = new Preview
        {
            Url = uri.AbsoluteUri,
            Title = title?.Trim() ?? "",
            Description = description?.Trim() ?? ""
        };
        if (image is not null)
            preview.Image = image;
        return preview;
    }

    public static bool Attach(StoryMessage story, Preview? preview)
    {
        // Returns false without changing anything when there is no story or text attachment, or
        // the preview has no URL. Otherwise any existing preview is replaced.
        if (story?.TextAttachment is null || preview is null ||
            string.IsNullOrWhiteSpace(preview.Url))
            return false;
        story.TextAttachment.Preview = preview;
        return true;
    }

    /// <summary>从 URL 取站点名（去掉 www.）。</summary>
    public static string? Domain(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return null;
        var host = uri.Host;
        if (host.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            host = host[4..];
        return string.IsNullOrWhiteSpace(host) ? null : host;
    }

    /// <summary>动态列表预览文案：文字优先，其次预览标题、URL。</summary>
    public static string ListPreview(string? text, Preview? preview)
    {
        // The fallback order is the trimmed text, then '动态' when there is no usable preview, then
        // the title, then the URL.
        if (!string.IsNullOrWhiteSpace(text))
            return text.Trim();
        if (preview is null || string.IsNullOrWhiteSpace(preview.Url))
            return "动态";
        if (!string.IsNullOrWhiteSpace(preview.Title))
            return preview.Title.Trim();
        return preview.Url.Trim();
    }
}
