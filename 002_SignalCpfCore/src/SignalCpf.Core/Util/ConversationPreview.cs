/*
 * Turns a wire message body into a one-line preview in three fixed steps. Spoiler ranges are
 * masked first. Mention placeholders are then replaced with names by MentionCodec.FormatForDisplay
 * using the displayName callback. Finally, runs of whitespace are collapsed. Masking must come
 * before name substitution because style offsets index into the raw body, and names of other
 * lengths would shift them.
 */
using System.Text;
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Util;

/// <summary>
/// 会话列表 / 引用条 / 通知里的一行预览：由 wire 正文（U+FFFC 占位的 mention、bodyRanges 样式）渲染，
/// 剧透部分遮住，mention 换成名字，换行与多余空白折成一个空格。
/// </summary>
public static class ConversationPreview
{
    public const char SpoilerMask = '■';

    public static string FromWire(
        string? body,
        IReadOnlyList<MessageMention>? mentions,
        IReadOnlyList<MessageTextStyle>? styles,
        Func<string, string> displayName)
    {
        // A null or empty body yields an empty preview, and displayName is never called.
        if (string.IsNullOrEmpty(body))
        {
            return "";
        }

        var masked = MaskSpoilers(body, styles);
        var rendered = MentionCodec.FormatForDisplay(masked, mentions, displayName);
        return CollapseWhitespace(rendered);
    }

    /// <summary>剧透范围内的字换成遮罩（mention 占位保留，之后换名字时位置不变）。</summary>
    private static string MaskSpoilers(string body, IReadOnlyList<MessageTextStyle>? styles)
    {
        if (styles is null || !styles.Any(s => s.Kind == MessageTextStyleKind.Spoiler))
        {
            return body;
        }

        var chars = body.ToCharArray();
        foreach (var s in styles.Where(s => s.Kind == MessageTextStyleKind.Spoiler))
        {
            // Ranges are clamped to the body. For example, Start -2 with Length 5 masks indices 0
            // to 2, and a range lying wholly past the end masks nothing.
            var start = Math.Max(0, s.Start);
            var end = Math.Min(chars.Length, s.Start + s.Length);
            for (var i = start; i < end; i++)
            {
                // Whitespace stays unmasked, so word gaps survive into CollapseWhitespace.
                if (chars[i] != MentionCodec.Placeholder && !char.IsWhiteSpace(chars[i]))
                {
                    chars[i] = SpoilerMask;
                }
            }
        }

        return new string(chars);
    }

    private static string CollapseWhitespace(string text)
    {
        var sb = new StringBuilder(text.Length);
        var space = false;
        foreach (var c in text)
        {
            if (char.IsWhiteSpace(c))
            {
                // No space is pending while sb is empty, and a pending space is written only
                // before the next visible character. So "  a \n b " becomes "a b".
                space = sb.Length > 0;
                continue;
            }

            if (space)
            {
                sb.Append(' ');
                space = false;
            }

            sb.Append(c);
        }

        return sb.ToString();
    }
}
