/*
 * Recognises phone numbers in pasted text and normalises them to '+' followed by 6 to 15 digits.
 * TryExtract first tries a share-link fragment. It then rejects long text and group invite links,
 * strips quotes, brackets and a tel: scheme, and accepts only digits, '+' and separators before
 * calling Normalize. TryShareUrl works the other way, appending a normalised number to
 * SharePrefix.
 */
namespace SignalCpf.Core.Util;

public static class PhoneLookupText
{
    public const string SharePrefix = "https://signal.me/#p/";

    /// <summary>
    /// Paste or recognise a phone number (given user name + mobile in Signal settings).
    /// Rejects long text such as invite links, group URLs, and UUID/ACI strings.
    /// </summary>
    public static string? TryExtract(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var raw = text.Trim();
        var fromUrl = TryExtractShareUrl(raw);
        if (fromUrl is not null)
        {
            return fromUrl;
        }

        // The 32-character cap applies only after the share-link check, so long share links still
        // yield a number.
        if (raw.Length > 32)
        {
            return null;
        }

        if (GroupInviteLinkText.TryExtract(raw) is not null)
        {
            return null;
        }

        raw = raw.Trim('"', '\'', '<', '>', '[', ']', '(', ')', '\u300C', '\u300D');
        if (raw.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
        {
            raw = raw[4..].TrimStart('/');
        }

        if (raw.Length == 0)
        {
            return null;
        }

        foreach (var ch in raw)
        {
            if (!char.IsDigit(ch) && ch != '+' && !IsSeparator(ch))
            {
                return null;
            }
        }

        return Normalize(raw);
    }

    /// <summary>Extract and normalize from a <c>#p/…</c> fragment (E.164 segment), or null if not that link.</summary>
    public static string? TryExtractShareUrl(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var trimmed = text.Trim()
            .Trim('"', '\'', '<', '>', '[', ']', '(', ')');
        var i = trimmed.IndexOf("#p/", StringComparison.OrdinalIgnoreCase);
        if (i < 0)
        {
            return null;
        }

        var segment = trimmed[(i + 3)..];
        // The number segment ends at the first query, anchor or whitespace character.
        var stop = segment.IndexOfAny(['?', '&', '#', ' ', '\t', '\r', '\n']);
        if (stop >= 0)
        {
            segment = segment[..stop];
        }

        return Normalize(segment);
    }

    public static string? TryShareUrl(string? e164)
    {
        var normalized = Normalize(e164);
        return normalized is null ? null : $"{SharePrefix}{normalized}";
    }

    public static string? Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var t = raw.Trim();
        var hashIdx = t.IndexOf("#p/", StringComparison.OrdinalIgnoreCase);
        if (hashIdx >= 0)
        {
            t = t[(hashIdx + 3)..];
            var stop = t.IndexOfAny(['?', '&', '#', ' ', '\t', '\r', '\n']);
            if (stop >= 0)
            {
                t = t[..stop];
            }
        }

        // Only digits and '+' are kept. Without a leading '+', leading zeros are dropped and '+'
        // is added, so "(555) 123-4567" becomes "+5551234567".
        var digits = new string(t.Where(c => char.IsDigit(c) || c == '+').ToArray());
        if (!digits.StartsWith('+'))
        {
            digits = "+" + digits.TrimStart('0');
        }

        var body = digits[1..];
        // A second '+', as in "+1+2345678", fails the all-digits check.
        if (body.Length is < 6 or > 15 || !body.All(char.IsDigit))
        {
            return null;
        }

        return digits;
    }

    private static bool IsSeparator(char c) =>
        char.IsWhiteSpace(c) || c is '-' or '(' or ')' or '.' or '/' or '\u00A0';
}
