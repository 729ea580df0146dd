/*
 * Normalizes, truncates and folds story attachment captions, counting graphemes so emoji and
 * combined characters count as one and are never split. Apply stores the normalized caption or
 * clears it. Display and HasReadMore decide how much of it shows.
 */
using Belvevio;
using System.Text;
using System.Globalization;

namespace SignalCpf.Core.Util;

/// <summary>动态附件说明（AttachmentPointer.Caption）— 按 grapheme 截断与“阅读更多”折叠。</summary>
public static class StoryCaptionWire
{
    /// <summary>超过 <see cref="InitialLength"/> + Buffer 字才折叠，避免只藏起几个字。</summary>
    public const int Buffer = 20;

    /// <summary>"阅读更多"折叠前保留的字数。</summary>
    public const int InitialLength = 200;

    /// <summary>caption 上限（grapheme）。</summary>
    public const int MaxLength = 700;

    public static string? Normalize(string? caption)
    {
        // Blank captions become null, which makes Apply clear the field. Other captions are
        // trimmed and capped at 700 graphemes.
        if (string.IsNullOrWhiteSpace(caption))
            return null;
        return Truncate(caption.Trim(), MaxLength);
    }

    /// <summary>
    /// Folding starts at 220 graphemes. A collapsed 230-grapheme caption shows its first 200, while
    /// one of 215 shows whole.
    /// </summary>
    public static bool HasReadMore(string? caption, bool expanded)
        => !expanded
           && StoryDurationWire.GraphemeCount(caption) >= InitialLength + Buffer;

    /// <summary>需折叠时按 <see cref="InitialLength"/> 截，否则按 <see cref="MaxLength"/> 截。</summary>
    public static string Display(string? caption, bool expanded)
    {
        if (string.IsNullOrEmpty(caption))
            return "";
        return expanded || !HasReadMore(caption, false)
            ? Truncate(caption, MaxLength)
            : Truncate(caption, InitialLength);
    }

    public static void Apply(AttachmentPointer pointer, string? caption)
    {
        var normalized = Normalize(caption);
        if (normalized == null)
        {
            if (pointer.HasCaption)
                pointer.ClearCaption();
            return;
        }
        pointer.Caption = normalized;
    }

    public static string Truncate(string text, int maxGraphemes)
    {
        if (maxGraphemes <= 0 || string.IsNullOrEmpty(text))
            return "";
        if (StoryDurationWire.GraphemeCount(text) <= maxGraphemes)
            return text;

        var it = StringInfo.GetTextElementEnumerator(text);
        var builder = new StringBuilder();
        var remaining = maxGraphemes;
        // MoveNext runs before the countdown, so the loop appends exactly maxGraphemes text
        // elements.
        while (it.MoveNext() && remaining-- > 0)
            builder.Append(it.GetTextElement());
        return builder.ToString();
    }
}
