/*
 * Finds a group invite link in pasted text and rewrites it in the https form. Prefixes are tried
 * in array order and matched case-insensitively. The fragment runs until whitespace, a quote, an
 * angle or closing bracket, or the CJK closing corner bracket.
 */
namespace SignalCpf.Core.Util;

/// <summary>从粘贴的文字里找出群邀请链接 <c>https://signal.group/#…</c>（也认 <c>sgnl://signal.group/#…</c>）。</summary>
public static class GroupInviteLinkText
{
    private static readonly string[] Starts =
    [
        "https://signal.group/#",
        "http://signal.group/#",
        "https://www.signal.group/#",
        "sgnl://signal.group/#",
    ];

    /// <returns>规范成 <c>https://signal.group/#片段</c> 的链接；文字里没有时为 <c>null</c>。</returns>
    public static string? TryExtract(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // The first prefix in Starts that occurs anywhere wins, even when a later prefix appears
        // earlier in the text.
        foreach (var start in Starts)
        {
            var i = text.IndexOf(start, StringComparison.OrdinalIgnoreCase);
            if (i < 0)
            {
                continue;
            }

            var fragment = text[(i + start.Length)..];
            var stop = fragment.IndexOfAny([' ', '\t', '\r', '\n', '"', '\'', '<', '>', ')', ']', '\u300D']);
            if (stop >= 0)
            {
                fragment = fragment[..stop];
            }

            if (fragment.Length > 0)
            {
                return "https://signal.group/#" + fragment;
            }
        }

        return null;
    }
}
