/*
 * Maps story text font styles both ways between the local enum and the protobuf TextAttachment
 * style. The five named styles map one to one. Any other value falls to the other side's Default,
 * so an unrecognised wire value becomes Default instead of failing.
 */
using Belvevio;
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Util;

/// <summary>文字动态的字体样式：<see cref="StoryTextStyle"/> ↔ <c>TextAttachment.Style</c>。</summary>
public static class StoryTextStyleWire
{
    /// <summary>
    /// Default and any unlisted local value are sent as the protobuf Default.
    /// </summary>
    public static TextAttachment.Types.Style ToProto(StoryTextStyle style) => style switch
    {
        StoryTextStyle.Regular => TextAttachment.Types.Style.Regular,
        StoryTextStyle.Bold => TextAttachment.Types.Style.Bold,
        StoryTextStyle.Serif => TextAttachment.Types.Style.Serif,
        StoryTextStyle.Script => TextAttachment.Types.Style.Script,
        StoryTextStyle.Condensed => TextAttachment.Types.Style.Condensed,
        _ => TextAttachment.Types.Style.Default,
    };

    /// <summary>
    /// Unknown or future protobuf styles read back as the local Default.
    /// </summary>
    public static StoryTextStyle FromProto(TextAttachment.Types.Style style) => style switch
    {
        TextAttachment.Types.Style.Regular => StoryTextStyle.Regular,
        TextAttachment.Types.Style.Bold => StoryTextStyle.Bold,
        TextAttachment.Types.Style.Serif => StoryTextStyle.Serif,
        TextAttachment.Types.Style.Script => StoryTextStyle.Script,
        TextAttachment.Types.Style.Condensed => StoryTextStyle.Condensed,
        _ => StoryTextStyle.Default,
    };
}
