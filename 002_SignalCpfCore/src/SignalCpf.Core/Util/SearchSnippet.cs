/*
 * Builds a one-line plain-text excerpt of a message body for search results. Format calls
 * MaskSpoilers first, so spoiler text never appears in the excerpt and cannot be matched by the
 * query. It then flattens line breaks and either centres a window on the first case-insensitive
 * match or falls back to the start of the text.
 */
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Util;

/// <summary>搜索结果预览的纯文本摘录 — 命中上下文，剧透字区间打码。</summary>
public static class SearchSnippet
{
    public const int Radius = 36;
    public const int MaxPlain = 88;
    public const string SpoilerMask = "•••";

    public static string Format(string body, string query, IReadOnlyList<MessageTextStyle>? styles = null)
    {
        // Masking runs before the newline replacement and Trim because style offsets index the raw
        // body, and trimming first would shift them.
        var clean = MaskSpoilers(body, styles).Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (clean.Length == 0)
            return "";
        var q = query ?? "";
        var idx = q.Length == 0 ? -1 : clean.IndexOf(q, StringComparison.OrdinalIgnoreCase);
        // With an empty query or no match, the result is the first 88 characters followed by an
        // ellipsis, or the whole text when it is no longer.
        if (idx < 0)
            return clean.Length > MaxPlain ? clean[..MaxPlain] + "…" : clean;
        // Example: clean length 200 with a 4-character match at 100 gives start 64 and end 140, a
        // 76-character slice with ellipses on both sides.
        var start = Math.Max(0, idx - Radius);
        var end = Math.Min(clean.Length, idx + q.Length + Radius);
        var slice = clean[start..end];
        if (start > 0)
            slice = "…" + slice;
        if (end < clean.Length)
            slice += "…";
        return slice;
    }

    public static string MaskSpoilers(string? body, IReadOnlyList<MessageTextStyle>? styles)
    {
        if (string.IsNullOrEmpty(body))
            return body ?? "";
        if (styles is not { Count: > 0 })
            return body;
        List<(int Start, int End)>? ranges = null;
        foreach (var style in styles)
        {
            if (style.Kind != MessageTextStyleKind.Spoiler || style.Length <= 0)
                continue;
            // Ranges are clamped into the body, so a style starting at or past the end collapses
            // to an empty range and is dropped.
            var start = Math.Clamp(style.Start, 0, body.Length);
            var end = Math.Clamp(style.Start + style.Length, start, body.Length);
            if (end <= start)
                continue;
            (ranges ??= []).Add((start, end));
        }

        if (ranges is not { Count: > 0 })
            return body;
        // Sorting by start lets one pass merge overlapping and touching ranges. For example,
        // (2,5), (4,9) and (12,14) become (2,9) and (12,14), giving body[0..2] + mask +
        // body[9..12] + mask + body[14..].
        ranges.Sort((a, b) => a.Start.CompareTo(b.Start));
        var sb = new System.Text.StringBuilder(body.Length);
        var copyFrom = 0;
        var ostart = ranges[0].Start;
        var oend = ranges[0].End;
        // The loop runs one step past the last range so that the final merged run is flushed
        // inside the loop.
        for (var i = 1; i <= ranges.Count; i++)
        {
            // Because the test is Start <= oend, ranges that merely touch also merge into a single
            // mask.
            if (i < ranges.Count && ranges[i].Start <= oend)
            {
                oend = Math.Max(oend, ranges[i].End);
                continue;
            }

            if (ostart > copyFrom)
                sb.Append(body, copyFrom, ostart - copyFrom);
            sb.Append(SpoilerMask);
            copyFrom = oend;
            if (i < ranges.Count)
            {
                ostart = ranges[i].Start;
                oend = ranges[i].End;
            }
        }

        if (copyFrom < body.Length)
            sb.Append(body, copyFrom, body.Length - copyFrom);
        return sb.ToString();
    }
}
