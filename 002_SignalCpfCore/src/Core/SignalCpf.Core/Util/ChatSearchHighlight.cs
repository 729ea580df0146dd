namespace SignalCpf.Core.Util;

/// <summary>
/// In-member substring ranges for chat search highlight.
///
/// Produces non-overlapping, ordered (Start, Length) tuples over a member body. Used by the
/// message row to draw a background over the matched slices.
/// </summary>
public static class ChatSearchHighlight
{
    /// <summary>Cap matched ranges per row to keep layout cheap on pathological bodies.</summary>
    public const int MaxRanges = 64;

    public readonly record struct Range(int Start, int Length);

    /// <summary>
    /// Find case-insensitive substring hits for the whitespace-trimmed query. Matches are
    /// scanned left-to-right and never overlap.
    /// </summary>
    public static IReadOnlyList<Range> FindRanges(string? body, string? query)
    {
        if (string.IsNullOrEmpty(body) || string.IsNullOrWhiteSpace(query))
        {
            return [];
        }

        var needle = query!.Trim();
        if (needle.Length == 0)
        {
            return [];
        }

        List<Range>? list = null;
        var from = 0;
        // Stops after MaxRanges hits. Later matches in the body are not highlighted.
        while (from < body.Length && (list is null || list.Count < MaxRanges))
        {
            var index = body.IndexOf(needle, from, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                break;
            }

            // The list is allocated only on the first hit. No hits return an empty list.
            list ??= [];
            list.Add(new Range(index, needle.Length));
            // Advancing past the whole hit keeps ranges disjoint. "aa" in "aaaa" gives (0,2) and
            // (2,2), not three hits.
            from = index + needle.Length;
        }

        return list ?? [];
    }

    /// <summary>
    /// Linear scan over the ranges. An empty list covers nothing.
    /// </summary>
    public static bool Covers(IReadOnlyList<Range> ranges, int index)
    {
        for (var i = 0; i < ranges.Count; i++)
        {
            var range = ranges[i];
            if (index >= range.Start && index < range.Start + range.Length)
            {
                return true;
            }
        }

        return false;
    }
}
