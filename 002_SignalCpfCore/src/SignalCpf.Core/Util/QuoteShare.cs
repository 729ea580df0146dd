/*
 * Builds quote records from loose fields, turns a quote into the single line shown in reply bars,
 * and looks up the quoted message in a local message list. FromParts turns blank values into null
 * and returns null when nothing is left to identify or show. Label text prefers the source
 * message's rendered wire text, then the quote's own text, then a placeholder chosen by the
 * content-type predicates at the end. FindSource matches on the send timestamp plus the author,
 * and matches outgoing messages against the local id.
 */
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Util;

/// <summary>引用（quote）的规范化、展示文本与就地查源；二进制编解码见 <c>DataMessageEncoder.EncodeQuote</c>/<c>ParseQuote</c>。</summary>
public static class QuoteShare
{
    /// <summary>把松散字段规范化成 <see cref="MessageQuote"/>：空白视为缺省，文件名只取文件名部分。</summary>
    public static MessageQuote? FromParts(
        string? authorServiceId,
        long sentAtMs,
        string? text,
        string? attachmentContentType = null,
        string? attachmentFileName = null,
        string? thumbnailPath = null)
    {
        // Author and content type are trimmed, while text and thumbnail path are kept exactly as
        // given and only turned into null when blank.
        var author = string.IsNullOrWhiteSpace(authorServiceId) ? null : authorServiceId.Trim();
        var normalizedText = string.IsNullOrWhiteSpace(text) ? null : text;
        var ct = string.IsNullOrWhiteSpace(attachmentContentType) ? null : attachmentContentType.Trim();
        // Path.GetFileName drops any directory part, so "dir/sub/photo.jpg" is stored as
        // "photo.jpg".
        var name = string.IsNullOrWhiteSpace(attachmentFileName) ? null : Path.GetFileName(attachmentFileName);
        var thumb = string.IsNullOrWhiteSpace(thumbnailPath) ? null : thumbnailPath;
        // A zero timestamp with every other field blank carries nothing, so null is returned, and
        // any single present field keeps the quote.
        if (sentAtMs == 0 && normalizedText == null && author == null && ct == null && name == null && thumb == null)
            return null;
        return new MessageQuote(author, sentAtMs, normalizedText, ct, name, thumb);
    }

    /// <summary>引用条 / reply 预览里应展示的一行：优先原文（含图标等），否则「[图片] 文件名」等。</summary>
    public static string FormatLabel(MessageQuote? quote)
    {
        if (quote is null) return "";
        if (!string.IsNullOrWhiteSpace(quote.Text)) return quote.Text!.Trim();
        var ct = quote.AttachmentContentType ?? "";
        var name = quote.AttachmentFileName;
        // Type checks run in order image, video, audio, so "image/svg+xml" fails IsImage and falls
        // through to the file name or the generic "引用消息" label.
        if (IsImage(ct))
            return string.IsNullOrWhiteSpace(name) ? "[图片]" : $"[图片] {name}";
        if (IsVideo(ct))
            return string.IsNullOrWhiteSpace(name) ? "[视频]" : $"[视频] {name}";
        if (IsAudio(ct))
            return string.IsNullOrWhiteSpace(name) ? "[语音]" : $"[语音] {name}";
        return string.IsNullOrWhiteSpace(name) ? "引用消息" : name!;
    }

    /// <summary>有源 wire 时与消息泡一致渲染（bodyRanges 变表情、mention 等）；否则退回 <see cref="FormatLabel(MessageQuote?)"/>。</summary>
    /// <param name="quote">引用。</param>
    /// <param name="sourceWireBody">本地源消息已解包的 wire 文本。</param>
    /// <param name="mentions">源消息 mention。</param>
    /// <param name="wireStyles">源消息行内样式。</param>
    /// <param name="displayName">解析 mention 显示名。</param>
    public static string FormatLabel(
        MessageQuote? quote,
        string? sourceWireBody,
        IReadOnlyList<MessageMention>? mentions,
        IReadOnlyList<MessageTextStyle>? wireStyles,
        Func<string, string> displayName)
    {
        // Rendered wire text is used only when it comes out non-blank; otherwise the quote's own
        // fields decide the label.
        if (!string.IsNullOrWhiteSpace(sourceWireBody))
        {
            var rendered = ConversationPreview.FromWire(sourceWireBody, mentions, wireStyles, displayName);
            if (!string.IsNullOrWhiteSpace(rendered)) return rendered!;
        }
        return FormatLabel(quote);
    }

    /// <summary>按 <c>发送时间 + 作者</c> 在本地消息池找源，仅做筛选。源已删除或不在池内则返回 <c>null</c>。</summary>
    public static ChatMessage? FindSource(MessageQuote? quote, IEnumerable<ChatMessage> pool, string? selfServiceId)
    {
        // A zero timestamp cannot identify a source, so no lookup is made.
        if (quote is null || quote.SentAtMs == 0 || pool is null) return null;
        var author = quote.AuthorServiceId;
        // The first match in pool order wins and deleted messages are skipped; a quote without an
        // author matches any message at that timestamp, and an outgoing message also matches when
        // the quote author equals selfServiceId.
        return pool.FirstOrDefault(m =>
            !m.IsDeleted && m.SentAtMs == quote.SentAtMs &&
            (string.IsNullOrWhiteSpace(author) ||
             string.Equals(m.SenderServiceId, author, StringComparison.OrdinalIgnoreCase) ||
             (m.IsOutgoing && string.Equals(selfServiceId, author, StringComparison.OrdinalIgnoreCase))));
    }

    /// <summary>图片 MIME（不含 svg）。</summary>
    public static bool IsImage(string? contentType) =>
        contentType is not null &&
        contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) &&
        !contentType.Contains("svg", StringComparison.OrdinalIgnoreCase);

    /// <summary>视频。</summary>
    public static bool IsVideo(string? contentType) =>
        contentType is not null && contentType.StartsWith("video/", StringComparison.OrdinalIgnoreCase);

    /// <summary>语音/音频。</summary>
    public static bool IsAudio(string? contentType) =>
        contentType is not null &&
        (contentType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) ||
         contentType.Contains("voice", StringComparison.OrdinalIgnoreCase));
}
