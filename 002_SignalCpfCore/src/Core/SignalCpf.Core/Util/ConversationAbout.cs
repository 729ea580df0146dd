namespace SignalCpf.Core.Util;

/// <summary>
/// 服务端 About 字段 → 仅在 1:1 覆盖资料中展示的文案（about 字段与 emoji）。
/// <para>
/// 群与 Note-to-Self 不展示（与资料/about 可见范围一致）。
/// </para>
/// </summary>
public static class ConversationAbout
{
    /// <param name="about">Signal profile About text (独立一句话, not a mood).</param>
    /// <param name="isGroup">True when the chat is a group — omit About.</param>
    /// <param name="isNoteToSelf">True for self chat — omit About.</param>
    /// <param name="aboutEmoji">Optional profile emoji shown with About on the overview card.</param>
    /// <returns>
    /// 展示用 About 文本；空白则为 <c>null</c>。有 emoji 时合并为「🎉 About 文案」。
    /// </returns>
    public static string? ForChatSettings(string? about, bool isGroup, bool isNoteToSelf, string? aboutEmoji = null)
    {
        // Groups and Note-to-Self never show About, even when the profile has one.
        if (isGroup || isNoteToSelf)
        {
            return null;
        }

        // A null emoji after normalizing means no emoji.
        var emoji = AboutEmojiText.Normalize(aboutEmoji);
        var trimmed = about?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed) && emoji is null)
        {
            return null;
        }

        if (emoji is null)
        {
            return trimmed;
        }

        // An emoji with blank About is shown alone. "🎉" with "Hi" gives "🎉 Hi".
        return string.IsNullOrWhiteSpace(trimmed)
            ? emoji
            : $"{emoji} {trimmed}";
    }
}
