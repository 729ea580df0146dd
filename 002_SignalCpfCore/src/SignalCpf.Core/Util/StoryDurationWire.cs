/*
 * Computes how long a story stays on screen. DurationMs routes text stories to TextMs, which adds
 * seconds by grapheme count and for a link preview. Everything else goes to MediaMs, which uses
 * the video or GIF duration when it is known.
 */
using Belvevio;
using SignalCpf.Core.Models;
using System.Globalization;

namespace SignalCpf.Core.Util;

/// <summary>动态展示时长。</summary>
public static class StoryDurationWire
{
    /// <summary>动态展示基准 5s。</summary>
    public const long DefaultMs = 5_000;

    /// <summary>视频最长展示 30s。</summary>
    public const long MaxVideoMs = 30 * 1000;

    /// <summary>链接预览额外 +2s。</summary>
    public const long LinkPreviewExtraMs = 2_000;

    /// <summary>文字动态每 15 字展示 1s（首 15 字含在基准内）。</summary>
    public const int CharsPerExtraSecond = 15;

    /// <summary>grapheme 计数（花字 / 表情按 1 字算）。</summary>
    public static int GraphemeCount(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return 0;
        var it = StringInfo.GetTextElementEnumerator(text);
        var n = 0;
        while (it.MoveNext())
            n++;
        return n;
    }

    public static long TextMs(string? text, bool hasLinkPreview)
    {
        // For 31 graphemes, ceil(31/15) − 1 = 2 extra seconds gives 7000 ms, or 9000 ms with a
        // preview. Empty text stays at 5000.
        var extraSeconds = Math.Max(0, (int)Math.Ceiling(GraphemeCount(text) / (double)CharsPerExtraSecond) - 1);
        return DefaultMs + extraSeconds * 1000L + (hasLinkPreview ? LinkPreviewExtraMs : 0);
    }

    public static long MediaMs(StoryViewKind kind, string? contentType = null, long? videoDurationMs = null)
    {
        if (kind != StoryViewKind.Video && !StorySend.IsGif(contentType))
            return DefaultMs;
        if (videoDurationMs is not > 0)
            return DefaultMs;
        // A GIF plays three times, kept within 5–30 s: 1200 ms gives 5000 and 4000 ms gives 12000.
        // A video is only capped at 30 s.
        if (StorySend.IsGif(contentType))
            return Math.Min(Math.Max(videoDurationMs.Value * 3, DefaultMs), MaxVideoMs);
        return Math.Min(videoDurationMs.Value, MaxVideoMs);
    }

    public static long DurationMs(StoryView? view, long? videoDurationMs = null)
    {
        if (view is null)
            return DefaultMs;
        return view.Kind == StoryViewKind.Text
            ? TextMs(view.Text, !string.IsNullOrWhiteSpace(view.PreviewUrl))
            : MediaMs(view.Kind, view.ContentType, videoDurationMs);
    }
}
