/*
 * Builds the outgoing link preview for a message body. It finds the first http(s) URL and skips
 * links that SignalAppLink classifies as the app's own. It then downloads the page under a size
 * cap and reads the title, description and image from its meta tags. BuildLinkPreviewAsync drives
 * the flow, calling ReadLimitedAsync for both the page and the image and Meta for each tag lookup.
 * The result pairs the protocol Preview, whose image is uploaded as an attachment, with a local
 * LinkPreview that points at a copy of the image saved under the data directory.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Belvevio;
using SignalCpf.Core.Models;
using SignalCpf.Core.Util;

namespace SignalCpf.Client;

/// <summary>
/// 发出的链接预览：正文里第一个 http(s) 链接（Signal 自己的链接除外）的网页由本机取来，标题取 og:title（没有时取 &lt;title&gt;），描述取 og:description，
/// og:image 的图片加密上传后作为预览图。取不到标题时不带预览。
/// </summary>
public sealed partial class SignalClient
{
    /// <summary>
    /// ReadLimitedAsync enforces these caps while streaming: 512 KiB for the page HTML and 2 MiB
    /// for the image. Going over either throws InvalidDataException, and BuildLinkPreviewAsync
    /// turns that into no preview.
    /// </summary>
    private const int MaxPreviewPageBytes = 512 * 1024;
    private const int MaxPreviewImageBytes = 2 * 1024 * 1024;
    /// <summary>
    /// All preview fetches share this one client. Its 10-second timeout surfaces as
    /// TaskCanceledException, which is one of the exceptions that drop the preview.
    /// </summary>
    private static readonly HttpClient PreviewHttp = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// A match stops at whitespace, angle brackets or a double quote, so a URL inside an HTML
    /// attribute or wrapped in &lt;...&gt; ends cleanly.
    /// </summary>
    private static readonly Regex UrlPattern = new(@"https?://[^\s<>""]+", RegexOptions.IgnoreCase);

    private async Task<(Preview Proto, LinkPreview Local)?> BuildLinkPreviewAsync(string body, CancellationToken ct)
    {
        var match = UrlPattern.Match(body ?? "");
        // Only the first match is tried. Trailing sentence punctuation is trimmed before parsing,
        // so a URL followed by ")." loses both characters; if the trimmed text is not an absolute
        // URI, there is no preview.
        if (!match.Success || !Uri.TryCreate(match.Value.TrimEnd('.', ',', ')', '!', '?'), UriKind.Absolute, out var url))
            return null;
        // Signal 自己的链接（群邀请、通话、电话、用户名）由收方的界面打开，不去网上取预览
        if (SignalAppLink.Classify(url.ToString()) != SignalAppLinkKind.None)
            return null;
        // An HttpRequestException, TaskCanceledException, IOException or InvalidDataException
        // raised anywhere in this block (fetches, upload or file write) yields null. Other
        // exceptions propagate.
        try
        {
            // The page bytes are always decoded as UTF-8, whatever charset the server declares.
            var html = Encoding.UTF8.GetString(await ReadLimitedAsync(url, MaxPreviewPageBytes, ct));
            var title = Meta(html, "og:title");
            // The fallback only captures title text that contains no '<', and it is HTML-decoded
            // and trimmed the same way as meta content.
            if (string.IsNullOrWhiteSpace(title) && Regex.Match(html, @"<title[^>]*>([^<]*)</title>", RegexOptions.IgnoreCase) is { Success: true } t)
                title = WebUtility.HtmlDecode(t.Groups[1].Value).Trim();
            if (string.IsNullOrWhiteSpace(title))
                return null;
            var description = Meta(html, "og:description") ?? "";
            var proto = new Preview { Url = url.ToString(), Title = title, Description = description };
            string? imagePath = null;
            // og:image is resolved against the page URL, so a relative "/img/a.png" becomes
            // absolute on the same host. Non-http(s) results are skipped, and the preview is sent
            // without an image.
            if (Meta(html, "og:image") is { } image && Uri.TryCreate(url, image, out var imageUrl)
                && (imageUrl.Scheme == Uri.UriSchemeHttp || imageUrl.Scheme == Uri.UriSchemeHttps))
            {
                var bytes = await ReadLimitedAsync(imageUrl, MaxPreviewImageBytes, ct);
                // The MIME type is guessed from the path extension alone: ".PNG" or ".png" gives
                // image/png, and anything else is labelled image/jpeg.
                var type = Path.GetExtension(imageUrl.AbsolutePath).Equals(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg";
                proto.Image = await UploadAttachmentAsync(bytes, type, "", 0, ct);
                var dir = Path.Combine(_options.DataDirectory, "attachments");
                Directory.CreateDirectory(dir);
                // The GUID gives each saved preview image its own file. This path becomes
                // LinkPreview.ImagePath for local display.
                imagePath = Path.Combine(dir, "preview-" + Guid.NewGuid().ToString("N") + (type == "image/png" ? ".png" : ".jpg"));
                await File.WriteAllBytesAsync(imagePath, bytes, ct);
            }
            return (proto, new LinkPreview(proto.Url, title, description, imagePath));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidDataException)
        {
            // 网页取不到时消息照发，不带预览
            return null;
        }
    }

    /// <summary>
    /// Headers-read mode lets the body be streamed instead of buffered. A non-success status throws
    /// HttpRequestException from EnsureSuccessStatusCode. The size is checked before each 16 KiB
    /// chunk is written, so a body of exactly the limit passes, one more byte throws, and no
    /// partial data is ever returned.
    /// </summary>
    private static async Task<byte[]> ReadLimitedAsync(Uri url, int limit, CancellationToken ct)
    {
        using var response = await PreviewHttp.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(chunk, ct)) > 0)
        {
            if (buffer.Length + read > limit)
                throw new InvalidDataException("链接预览的内容太大。");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    /// <summary>&lt;meta property="name" content="..."&gt;，两个属性的先后都认。</summary>
    private static string? Meta(string html, string name)
    {
        // Meta scans <meta> tags in document order and returns the first one whose key equals name
        // exactly (case-sensitive) and that has a content attribute.
        foreach (Match tag in Regex.Matches(html, @"<meta\s[^>]*>", RegexOptions.IgnoreCase))
        {
            var attrs = new Dictionary<string, string>(StringComparer.Ordinal);
            // Attribute names are lowercased, and TryAdd keeps the first of any duplicates. Only
            // quoted values match; [1..^1] strips the quotes, and unquoted attributes are ignored.
            foreach (Match a in Regex.Matches(tag.Value, @"(\w[\w:-]*)\s*=\s*(""[^""]*""|'[^']*')"))
                attrs.TryAdd(a.Groups[1].Value.ToLowerInvariant(), a.Groups[2].Value[1..^1]);
            // The name attribute is consulted only when the tag has no property attribute. A tag
            // with a non-matching property is skipped even if its name matches.
            if ((attrs.GetValueOrDefault("property") ?? attrs.GetValueOrDefault("name")) == name && attrs.TryGetValue("content", out var content))
                return WebUtility.HtmlDecode(content).Trim();
        }
        return null;
    }
}
