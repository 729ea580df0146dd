/*
 * Extracts mentions and inline styles from a received message's body ranges. Both parsers drop
 * ranges that are empty or extend past the body. Parse keeps ranges carrying a text ACI or a
 * 16-byte binary ACI. ParseStyles keeps the five known styles and skips the rest.
 */
using Belvevio;
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Util;

/// <summary>
/// 收到的 <see cref="DataMessage"/> 的 <c>bodyRanges</c>：带 ACI 的是 mention（文本或 16 字节二进制 ACI），
/// 带样式的是行内样式（粗体、斜体、剧透、删除线、等宽）。越界或空的范围丢掉。
/// </summary>
public static class MentionWire
{
    public static IReadOnlyList<MessageMention> Parse(DataMessage? data)
    {
        if (data is null || data.BodyRanges.Count == 0)
        {
            return [];
        }

        // The bound is the body's string length in UTF-16 units. A null body gives 0, so every
        // range is dropped.
        var bodyLength = data.Body?.Length ?? 0;
        var result = new List<MessageMention>();
        foreach (var range in data.BodyRanges)
        {
            if (!InBody(range, bodyLength))
            {
                continue;
            }

            // The binary form is read big-endian, so bytes 00 11 22 33… print as "00112233-…". Any
            // other length gives null and the range is skipped.
            var aci = range.AssociatedValueCase switch
            {
                BodyRange.AssociatedValueOneofCase.MentionAci => range.MentionAci,
                BodyRange.AssociatedValueOneofCase.MentionAciBinary when range.MentionAciBinary.Length == 16 =>
                    new Guid(range.MentionAciBinary.Span, bigEndian: true).ToString(),
                _ => null,
            };
            // A blank text ACI is dropped as well.
            if (!string.IsNullOrWhiteSpace(aci))
            {
                // Both casts fit in int because InBody has already bounded them by the body
                // length.
                result.Add(new MessageMention((int)range.Start, (int)range.Length, aci));
            }
        }

        return result;
    }

    public static IReadOnlyList<MessageTextStyle> ParseStyles(DataMessage? data)
    {
        if (data is null || data.BodyRanges.Count == 0)
        {
            return [];
        }

        var bodyLength = data.Body?.Length ?? 0;
        var result = new List<MessageTextStyle>();
        foreach (var range in data.BodyRanges)
        {
            if (range.AssociatedValueCase != BodyRange.AssociatedValueOneofCase.Style || !InBody(range, bodyLength))
            {
                continue;
            }

            var kind = range.Style switch
            {
                BodyRange.Types.Style.Bold => MessageTextStyleKind.Bold,
                BodyRange.Types.Style.Italic => MessageTextStyleKind.Italic,
                BodyRange.Types.Style.Spoiler => MessageTextStyleKind.Spoiler,
                BodyRange.Types.Style.Strikethrough => MessageTextStyleKind.Strikethrough,
                BodyRange.Types.Style.Monospace => MessageTextStyleKind.Monospace,
                _ => MessageTextStyleKind.Unknown,
            };
            // Unknown covers NONE and any style not listed above.
            if (kind != MessageTextStyleKind.Unknown)
            {
                result.Add(new MessageTextStyle((int)range.Start, (int)range.Length, kind));
            }
        }

        return result;
    }

    /// <summary>
    /// The sum is taken in 64 bits so a very large start plus length cannot wrap around back into
    /// range.
    /// </summary>
    private static bool InBody(BodyRange range, int bodyLength) =>
        range.Length > 0 && (long)range.Start + range.Length <= bodyLength;
}
