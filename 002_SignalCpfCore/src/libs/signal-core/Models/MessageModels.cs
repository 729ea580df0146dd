namespace SignalCpf.Core.Models;

public enum MessageStatus
{
    Unspecified,
    Pending,
    Sent,
    Delivered,
    Read,
    Failed,
}

public enum MessageTextStyleKind
{
    Bold = 1,
    Italic = 2,
    Spoiler = 3,
    Strikethrough = 4,
    Monospace = 5,
}
