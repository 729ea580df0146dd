/*
 * Four story enums; StoryTextStyle.Default is its zero value, yet PublishTextStoryAsync defaults
 * textStyle to Regular instead.
 */
namespace SignalCpf.Core.Models;

public enum StoryViewKind
{
    Text,
    Image,
    Video,
    File,
}

public enum StorySendStatus
{
    Pending,
    Sent,
    Delivered,
    Read,
    Viewed,
    Failed,
}

public enum StoryTextStyle
{
    Default,
    Regular,
    Bold,
    Serif,
    Script,
    Condensed,
}

public enum StoryTextBackground
{
    None,
    Background,
    Inverse,
}
