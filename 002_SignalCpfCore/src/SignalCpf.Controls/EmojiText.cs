/*
 * Declares text and emoji segment kinds and an interface that exposes message text styles.
 */
using System.Collections.Generic;
using SignalCpf.Core.Models;

namespace SignalCpf.Controls;

public enum EmojiSegmentKind
{
    Text,
    Emoji,
}

public interface IEmojiTextStyleSource
{
    IReadOnlyList<MessageTextStyle> TextStyles { get; }
}
