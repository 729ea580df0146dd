/*
 * Maps an emoji string to a PNG bitmap under the application's Assets/Emoji folder, with file
 * names built from the glyph's codepoints in lowercase hex joined by hyphens. GetImage first
 * canonicalises a few symbols to their emoji forms. It then tries the full codepoint name and, if
 * different, the name without variation selectors, caching the result per canonical glyph.
 * AllCatalogEmojis gathers every glyph the catalog uses so the files can be checked against it.
 */
using System.Collections.Concurrent;
using System.Globalization;
using CPF.Drawing;

namespace SignalCpf.Controls;

public static class EmojiImageLoader
{
    /// <summary>
    /// Also stores null results, so a glyph with no file is looked for on disk only once; entries
    /// are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Image?> Cache = new(StringComparer.Ordinal);

    public static string AssetRoot => Path.Combine(AppContext.BaseDirectory, "Assets", "Emoji");

    /// <summary>根据 Emoji 字形返回 Twemoji 位图；缺失时返回 null。</summary>
    public static Image? GetImage(string emoji)
    {
        if (string.IsNullOrEmpty(emoji))
        {
            return null;
        }

        emoji = CanonicalGlyph(emoji);
        return Cache.GetOrAdd(emoji, static key =>
        {
            foreach (var fileName in CandidateFileNames(key))
            {
                var path = Path.Combine(AssetRoot, $"{fileName}.png");
                if (!File.Exists(path))
                {
                    continue;
                }

                try
                {
                    // An image that fails to load falls through to the next candidate name; if
                    // every candidate fails, null is cached.
                    return Image.FromFile(path);
                }
                catch
                {
                    // 继续尝试其它候选文件名
                }
            }

            return null;
        });
    }

    /// <summary>统一成 Twemoji / Unicode 14+ 常用形态（去掉个别易缺图的裸码位）。</summary>
    public static string CanonicalGlyph(string emoji) => emoji switch
    {
        "✎" => "✏",
        "↻" => "🔄",
        "➤" => "➡\uFE0F",
        "▢" => "⚪",
        "☺" => "☺\uFE0F",
        "✕" => "❌",
        "↑" => "⬆\uFE0F",
        "↓" => "⬇\uFE0F",
        "↩" => "↩\uFE0F",
        "♡" => "❤\uFE0F",
        _ => emoji
    };

    public static string ToTwemojiFileName(string emoji) =>
        CandidateFileNames(CanonicalGlyph(emoji)).First();

    public static IEnumerable<string> CandidateFileNames(string emoji)
    {
        // For codepoint 0x2764 followed by 0xFE0F, full is 2764-fe0f and stripped is 2764, and
        // they are tried in that order; without a selector the two match and only one name is
        // yielded.
        var full = ToCodepointKey(emoji, stripVariationSelectors: false);
        var stripped = ToCodepointKey(emoji, stripVariationSelectors: true);
        if (!string.IsNullOrEmpty(full))
        {
            yield return full;
        }

        if (!string.IsNullOrEmpty(stripped) && !string.Equals(stripped, full, StringComparison.Ordinal))
        {
            yield return stripped;
        }
    }

    private static string ToCodepointKey(string emoji, bool stripVariationSelectors)
    {
        var parts = new List<string>();
        var enumerator = StringInfo.GetTextElementEnumerator(emoji);
        while (enumerator.MoveNext())
        {
            foreach (var rune in enumerator.GetTextElement().EnumerateRunes())
            {
                if (stripVariationSelectors && rune.Value is 0xFE0E or 0xFE0F)
                {
                    continue;
                }

                // Hex is unpadded and lowercase, so 0x1F600 becomes 1f600.
                parts.Add(rune.Value.ToString("x", CultureInfo.InvariantCulture));
            }
        }

        return string.Join('-', parts);
    }

    /// <summary>目录内全部 PNG 对应的 Emoji 字形（去重），用于面板校验与缺失统计。</summary>
    public static IReadOnlyList<string> AllCatalogEmojis()
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var c in EmojiCatalog.Categories)
        {
            set.Add(c.Icon);
            foreach (var e in c.Items)
            {
                set.Add(e.Value);
            }
        }

        // Ordinal sorting gives the same order under every culture.
        return set.OrderBy(x => x, StringComparer.Ordinal).ToList();
    }
}
