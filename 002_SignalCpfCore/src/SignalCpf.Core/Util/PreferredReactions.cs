namespace SignalCpf.Core.Util;

/// <summary>表情栏下标语义：最近表情区第 0~5 项等价于 <see cref="Defaults"/> 的 [0..5]；第 6 项恒为「+」。</summary>
public static class PreferredReactions
{
    /// <summary>常用表情条槽位数（不含末尾固定的「+」）。</summary>
    public const int Count = 6;

    /// <summary>短且稳定的跨端默认，顺序与 <c>DesktopSettingsService.DefaultPreferredReactionEmojis</c> 一致。</summary>
    public static readonly string[] Defaults = { "❤️", "👍", "👎", "😂", "😮", "😢" };

    /// <summary>按 Trim 与非空过滤后，按顺序取前 <see cref="Count"/> 个有效项，不足部分用 <see cref="Defaults"/> 顺序补齐。</summary>
    public static IReadOnlyList<string> Normalize(IEnumerable<string>? items)
    {
        // Clone so that writing into merged never alters the shared Defaults array.
        var merged = (string[])Defaults.Clone();
        if (items is null) return merged;
        var n = 0;
        foreach (var item in items)
        {
            var t = item?.Trim();
            if (string.IsNullOrEmpty(t)) continue;
            // Valid items overwrite slots from the front, and unfilled slots keep their defaults.
            // ["🔥"," "] gives 🔥,👍,👎,😂,😮,😢. Duplicates are not removed.
            merged[n++] = t!;
            if (n >= Count) break;
        }
        return merged;
    }

    /// <summary>把规范化后的 6 项编码为单个换行分隔字符串，适合落在 Setting 的 TEXT 列。</summary>
    public static string Encode(IEnumerable<string> items) => string.Join('\n', Normalize(items));

    /// <summary>反解码：空/null 时按 <see cref="Defaults"/>；非空时按行读取再 <see cref="Normalize"/>（含丢弃超过 <see cref="Count"/> 条后其余槽位仍用 <see cref="Defaults"/> 补齐）。</summary>
    public static IReadOnlyList<string> Decode(string? stored)
    {
        return string.IsNullOrWhiteSpace(stored)
            ? Normalize(null)
            : Normalize(stored.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>两组的规范化结果逐项相等（保存前判重用，避免在等价时反复落库）。</summary>
    public static bool Same(IEnumerable<string> left, IEnumerable<string> right)
        => Normalize(left).SequenceEqual(Normalize(right));
}
