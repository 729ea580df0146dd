/*
 * Converts between the composer's typed @Name text and the wire form, where each mention is one
 * placeholder character plus a span naming an ACI. EncodeCore is shared by Encode and
 * TypedToWireMap, so the wire string and the typed-to-wire index map always come from the same
 * walk. On receipt, FormatForDisplay swaps placeholders for names, and WireToDisplayMap produces
 * matching index offsets. Both depend on FormatMentionName and on UnknownMention's length to agree
 * on display text. FindMember matches a member by name first, then by ACI.
 */
using System.Text;
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Util;

/// <summary>
/// Outgoing mention encoding: ASCII @Name in the composer -> Signal wire U+FFFC + mention spans
/// (libsignal / Android MentionAnnotation.MENTION_PLACEHOLDER).
/// </summary>
public static class MentionCodec
{
    public const char Placeholder = '\uFFFC';
    /// <summary>
    /// Shown for any placeholder that has no usable span, and its length drives the display-map
    /// offsets for such placeholders.
    /// </summary>
    public const string UnknownMention = "@提及";

    /// <summary>
    /// Drops the typed-to-wire map, which TypedToWireMap exposes separately.
    /// </summary>
    public static (string Wire, IReadOnlyList<MessageMention> Mentions) Encode(
        string typedBody,
        IReadOnlyList<(string Aci, string Name)> members)
    {
        var encoded = EncodeCore(typedBody, members);
        return (encoded.Wire, encoded.Mentions);
    }

    /// <summary>Typed (ASCII composer) index to wire (placeholder) index boundaries; length N+1.</summary>
    public static int[] TypedToWireMap(string typedBody, IReadOnlyList<(string Aci, string Name)> members) =>
        EncodeCore(typedBody, members).TypedToWire;

    /// <summary>Wire index to display index map for incoming mentions (ASCII names).</summary>
    public static int[] WireToDisplayMap(
        string wireBody,
        IReadOnlyList<MessageMention>? mentions,
        Func<string, string> displayName)
    {
        var wire = wireBody ?? "";
        var map = new int[wire.Length + 1];
        // An empty body yields a one-element map holding 0.
        if (wire.Length == 0)
        {
            return map;
        }

        // Only spans that lie inside the body are kept, sorted so the walk meets them in order. A
        // span that fails the bounds is read as plain text.
        var spans = (mentions ?? [])
            .Where(m => m.Length > 0 && m.Start >= 0 && m.Start + m.Length <= wire.Length)
            .OrderBy(m => m.Start)
            .ToList();
        var display = 0;
        var i = 0;
        var span = 0;
        while (i < wire.Length)
        {
            if (span < spans.Count && spans[span].Start == i)
            {
                var m = spans[span];
                var label = FormatMentionName(m.Aci, displayName);
                for (var k = 0; k < m.Length && i + k <= wire.Length; k++)
                {
                    map[i + k] = display;
                }

                display += label.Length;
                i += m.Length;
                span++;
            }
            else
            {
                map[i] = display;
                // Follows FormatForDisplay's fallback so offsets agree for placeholders with no
                // span.
                display += wire[i] == Placeholder ? UnknownMention.Length : 1;
                i++;
            }
        }

        map[wire.Length] = display;
        return map;
    }

    /// <summary>Receiver display: replace U+FFFC with mention names (ASCII).</summary>
    public static string FormatForDisplay(
        string wireBody,
        IReadOnlyList<MessageMention>? mentions,
        Func<string, string> displayName)
    {
        var body = wireBody ?? "";
        if (string.IsNullOrEmpty(body))
        {
            return body;
        }

        if (mentions is not { Count: > 0 })
        {
            return body.Replace(Placeholder.ToString(), UnknownMention, StringComparison.Ordinal);
        }

        var result = body;
        // Splicing from the highest Start down leaves earlier offsets valid. The closing Replace
        // handles placeholders that no valid span covers.
        foreach (var m in mentions.OrderByDescending(m => m.Start))
        {
            if (m.Start < 0 || m.Length <= 0 || m.Start + m.Length > result.Length)
            {
                continue;
            }

            var name = FormatMentionName(m.Aci, displayName);
            result = result[..m.Start] + name + result[(m.Start + m.Length)..];
        }

        return result.Replace(Placeholder.ToString(), UnknownMention, StringComparison.Ordinal);
    }

    private static EncodedMentions EncodeCore(
        string typedBody,
        IReadOnlyList<(string Aci, string Name)> members)
    {
        typedBody ??= "";
        var typedToWire = new int[typedBody.Length + 1];
        // With no text or no members, the map is the identity and no mentions are produced.
        if (typedBody.Length == 0 || members.Count == 0)
        {
            for (var n = 0; n <= typedBody.Length; n++)
            {
                typedToWire[n] = n;
            }

            return new EncodedMentions(typedBody, [], typedToWire);
        }

        // Sorting longest name first makes "@Annabel" pick Annabel over Anna. Entries with a blank
        // ACI or name are dropped.
        var ranked = members
            .Where(m => !string.IsNullOrWhiteSpace(m.Aci) && !string.IsNullOrWhiteSpace(m.Name))
            .Select(m => (Aci: m.Aci.Trim(), Name: m.Name.Trim()))
            .OrderByDescending(m => m.Name.Length)
            .ToList();

        var wire = new StringBuilder(typedBody.Length);
        var mentions = new List<MessageMention>();
        var typedIdx = 0;
        while (typedIdx < typedBody.Length)
        {
            // '@' only starts a mention at the start of the text or after whitespace, so "a@b"
            // stays literal.
            if (typedBody[typedIdx] == '@' && (typedIdx == 0 || char.IsWhiteSpace(typedBody[typedIdx - 1])))
            {
                var rest = typedBody.AsSpan(typedIdx + 1);
                var match = FindMember(rest, ranked);
                if (match is not null)
                {
                    var start = wire.Length;
                    var nameLen = match.Value.Name.Length;
                    // This re-checks whether the match came by name or by ACI, to know how many
                    // typed characters it used. For "@Bo hi" with member Bo, typedLen is 3, one
                    // placeholder goes in at wire index 0, and typed indices 0 to 2 all map to 0.
                    var byName = rest.StartsWith(match.Value.Name.AsSpan(), StringComparison.OrdinalIgnoreCase)
                        && (rest.Length == nameLen || !IsNameContinue(rest[nameLen]));
                    var typedLen = 1 + (byName ? nameLen : match.Value.Aci.Length);
                    wire.Append(Placeholder);
                    mentions.Add(new MessageMention(start, 1, match.Value.Aci));
                    for (var k = 0; k < typedLen && typedIdx + k < typedToWire.Length; k++)
                    {
                        typedToWire[typedIdx + k] = start;
                    }

                    typedIdx += typedLen;
                    continue;
                }
            }

            // Plain characters are copied one-to-one, each recording its wire position.
            typedToWire[typedIdx] = wire.Length;
            wire.Append(typedBody[typedIdx]);
            typedIdx++;
        }

        // The final boundary lets a caret at the end of the typed text map to the end of the wire.
        typedToWire[typedBody.Length] = wire.Length;
        return new EncodedMentions(wire.ToString(), mentions, typedToWire);
    }

    /// <summary>
    /// A blank display name falls back to the first 8 characters of the ACI. A leading '@' is added
    /// only when it is missing.
    /// </summary>
    private static string FormatMentionName(string aci, Func<string, string> displayName)
    {
        var name = displayName(aci);
        if (string.IsNullOrWhiteSpace(name))
        {
            name = aci.Length >= 8 ? aci[..8] : aci;
        }

        return name.StartsWith('@') ? name : "@" + name;
    }

    private static (string Aci, string Name)? FindMember(
        ReadOnlySpan<char> rest,
        List<(string Aci, string Name)> ranked)
    {
        foreach (var m in ranked)
        {
            if (rest.Length >= m.Name.Length && rest.Slice(0, m.Name.Length).Equals(m.Name.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                if (rest.Length == m.Name.Length || !IsNameContinue(rest[m.Name.Length]))
                {
                    return m;
                }
            }
        }

        foreach (var m in ranked)
        {
            if (rest.Length >= m.Aci.Length && rest.Slice(0, m.Aci.Length).Equals(m.Aci.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                if (rest.Length == m.Aci.Length || !IsNameContinue(rest[m.Aci.Length]))
                {
                    return m;
                }
            }
        }

        return null;
    }

    private static bool IsNameContinue(char c) =>
        char.IsLetterOrDigit(c) || c == '-' || c == '_';

    /// <param name="Wire">Message body with U+FFFC placeholders (Signal wire format).</param>
    /// <param name="TypedToWire">Boundaries from typed ASCII index to wire index; length N+1.</param>
    private readonly record struct EncodedMentions(
        string Wire,
        IReadOnlyList<MessageMention> Mentions,
        int[] TypedToWire);
}
