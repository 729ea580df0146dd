/*
 * Holds a fixed, read-only set of four emoji categories for the picker. Each category has a name,
 * a tab glyph that repeats its own first item, and its emoji strings, each converted to an
 * EmojiItem.
 */
namespace SignalCpf.Controls;

/// <summary>表情面板的分类与表情。</summary>
public static class EmojiCatalog
{
    public static IReadOnlyList<EmojiCategory> Categories { get; } =
    [
        new("笑脸", "😀", new EmojiItem[] { "😀", "😃", "😄", "😁", "😆", "😅", "😂", "🙂", "😉", "😊", "😍", "😘", "😜", "🤔", "😐", "😴", "😢", "😭", "😡", "😱" }),
        new("手势", "👍", new EmojiItem[] { "👍", "👎", "👌", "✌️", "🤝", "👏", "🙏", "👋", "💪", "👀" }),
        new("心形", "❤️", new EmojiItem[] { "❤️", "🧡", "💛", "💚", "💙", "💜", "🖤", "💔", "💯", "🔥" }),
        new("物品", "🎉", new EmojiItem[] { "🎉", "🎁", "📷", "📎", "📌", "⏰", "☕", "🍺", "⚽", "🚗" }),
    ];
}
