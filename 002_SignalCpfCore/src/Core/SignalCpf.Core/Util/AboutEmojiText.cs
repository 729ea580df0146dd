/*
 * Trims the emoji text; null, empty or all-whitespace input becomes null.
 */
namespace SignalCpf.Core.Util;

/// <summary>资料 About 旁的表情：去掉空白，空则为 <c>null</c>。</summary>
public static class AboutEmojiText
{
    public static string? Normalize(string? emoji)
    {
        var trimmed = emoji?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }
}
