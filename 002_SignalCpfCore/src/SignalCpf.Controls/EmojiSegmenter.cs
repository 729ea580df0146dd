/*
 * Splits a string into grapheme clusters with StringInfo and classifies each as plain text or
 * emoji by scanning its codepoints. Consecutive text clusters are merged into one Text segment,
 * while each emoji cluster becomes its own segment. The output keeps the input's order and
 * concatenates back to it. ContainsImageableEmoji runs the same split and asks EmojiImageLoader
 * for a bitmap, which also fills that loader's cache.
 */
using System.Globalization;
using System.Text;
using System.Text.Unicode;

namespace SignalCpf.Controls;

/// <summary>将文本按字形簇切分为「普通文字 / Emoji」片段，用于 Twemoji 混排。</summary>
public static class EmojiSegmenter
{
    public static IReadOnlyList<EmojiSegment> Split(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return Array.Empty<EmojiSegment>();
        }

        var result = new List<EmojiSegment>();
        var textBuf = new StringBuilder();
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
        {
            var element = enumerator.GetTextElement();
            if (LooksLikeEmoji(element))
            {
                // Text gathered so far is emitted before the emoji so segment order matches the
                // input; two emoji in a row give two segments.
                FlushText(result, textBuf);
                result.Add(new EmojiSegment(EmojiSegmentKind.Emoji, element));
                continue;
            }

            textBuf.Append(element);
        }

        // Emits trailing text; FlushText never adds an empty segment.
        FlushText(result, textBuf);
        return result;
    }

    public static bool ContainsImageableEmoji(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        foreach (var seg in Split(text))
        {
            if (seg.Kind != EmojiSegmentKind.Emoji)
            {
                continue;
            }

            // Returns at the first emoji that has a bitmap; an emoji with no image file does not
            // count.
            if (EmojiImageLoader.GetImage(seg.Value) is { } _)
            {
                return true;
            }
        }

        return false;
    }

    private static void FlushText(List<EmojiSegment> result, StringBuilder textBuf)
    {
        if (textBuf.Length == 0)
        {
            return;
        }

        result.Add(new EmojiSegment(EmojiSegmentKind.Text, textBuf.ToString()));
        textBuf.Clear();
    }

    private static bool LooksLikeEmoji(string element)
    {
        if (string.IsNullOrEmpty(element))
        {
            return false;
        }

        var hasRegionalIndicator = false;
        var hasEmojiCodepoint = false;
        var hasZwj = false;
        var hasKeycap = false;
        foreach (var rune in element.EnumerateRunes())
        {
            var v = rune.Value;
            if (v is >= 0x1F1E6 and <= 0x1F1FF)
            {
                hasRegionalIndicator = true;
            }
            if (v == 0x200D)
            {
                hasZwj = true;
            }

            if (v == 0x20E3)
            {
                hasKeycap = true;
            }

            if (IsEmojiCodepoint(v))
            {
                hasEmojiCodepoint = true;
            }
        }

        // Checks run in order, and any one flag is enough: a flag cluster, a keycap sequence, or a
        // single codepoint in the emoji ranges each returns true.
        if (hasRegionalIndicator)
        {
            return true;
        }

        // ZWJ 序列（👨‍👩‍👧）必须同时含 ZWJ 且含其它 Emoji 码位，不能只看 ZWJ。
        if (hasZwj && hasEmojiCodepoint)
        {
            return true;
        }

        if (hasKeycap)
        {
            return true;
        }

        if (hasEmojiCodepoint)
        {
            return true;
        }

        // VS16 只放行已在 Emoji 表里的码位，避免 ← 等箭头符号误走 Twemoji。
        if (element.EnumerateRunes().Any(r => r.Value == 0xFE0F))
        {
            // Reached only when no codepoint fell in the emoji ranges, so of the symbol list only
            // 0x203C and 0x2049 can pass here, each needing a 0xFE0F in the cluster.
            if (element.EnumerateRunes().Any(r =>
                    IsEmojiCodepoint(r.Value) || IsSymbolLikelyEmoji(r.Value)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Whole blocks are matched, so any codepoint inside these ranges counts; CJK ideographs fall
    /// outside every range and stay text.
    /// </summary>
    private static bool IsEmojiCodepoint(int v) =>
        v is >= 0x2600 and <= 0x27BF     // 杂项符号、Dingbats（含 ✨ ✅ 等常用）
            or >= 0x1F300 and <= 0x1FAFF // 补充平面 Emoji
            or >= 0x1F004 and <= 0x1F0CF // 麻将牌、扑克牌
            or >= 0x2300 and <= 0x23FF   // 杂项技术符号（⌚ ⏰ 等）
            or >= 0x2B00 and <= 0x2BFF   // 杂项符号箭头区（⬇⬆⬅）
            or 0x3299 or 0x3297          // CJK 圆圈表意字（罕见）
            or 0x3030 or 0x303D;         // 波浪符、部分符号

    private static bool IsSymbolLikelyEmoji(int v) =>
        v is 0x203C or 0x2049 or 0x2660 or 0x2663 or 0x2665 or 0x2666
            or 0x2714 or 0x2716 or 0x2753 or 0x2757 or 0x2764;
}
