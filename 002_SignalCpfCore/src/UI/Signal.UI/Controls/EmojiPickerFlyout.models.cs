using System;
using System.Collections.Generic;
namespace SignalCpf.Controls;
/// <summary>An emoji plus an optional alternate text label.</summary>
public sealed record EmojiItem(string Value, string Display)
{
    /// <summary>
    /// A bare string fills both fields, so UsesTextLabel is false.
    /// </summary>
    public static implicit operator EmojiItem(string emoji) => new(emoji, emoji);
    /// <summary>
    /// Ordinal comparison, so a Display differing only by case or normalization still counts as a
    /// label.
    /// </summary>
    public bool UsesTextLabel => !string.Equals(Value, Display, StringComparison.Ordinal);
}
/// <summary>A category in the emoji picker.</summary>
public sealed record EmojiCategory(string Title, string Icon, IReadOnlyList<EmojiItem> Items);
