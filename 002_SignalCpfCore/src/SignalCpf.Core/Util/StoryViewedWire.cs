/*
 * Helps record who viewed a story and converts the storage-service viewed-receipts setting.
 * TryViewerId turns a receipt sender into a viewer id. ShouldRecordViewer then decides whether to
 * store that viewer against a story. FromOptional and ToOptional convert the tri-state setting to
 * and from bool?.
 */
using Belvevio;
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Util;

/// <summary>动态「已查看」回执（ReceiptMessage.VIEWED）与存储服务里的「查看回执」开关。</summary>
public static class StoryViewedWire
{
    /// <summary>回执的发送者作为查看者；空或就是自己（自己的其它设备）时为 <c>null</c>。</summary>
    public static string? TryViewerId(string? sender, string? selfAci)
    {
        // Both sides are trimmed before the comparison below, and case is ignored, so " ABC " and
        // "abc" count as self.
        var viewer = sender?.Trim();
        if (string.IsNullOrEmpty(viewer))
        {
            return null;
        }

        return string.Equals(viewer, selfAci?.Trim(), StringComparison.OrdinalIgnoreCase) ? null : viewer;
    }

    /// <summary>只给自己发出的动态记查看者，且查看者不是自己。</summary>
    public static bool ShouldRecordViewer(StoryItem? story, string? viewer, string? selfAci)
    {
        if (story is null || string.IsNullOrWhiteSpace(viewer) || string.IsNullOrWhiteSpace(selfAci))
        {
            return false;
        }

        // A story counts as the user's own if it is marked outgoing or its author id equals self,
        // ignoring case. Unlike TryViewerId, no trimming is done here.
        var own = story.IsOutgoing
            || string.Equals(story.AuthorServiceId, selfAci, StringComparison.OrdinalIgnoreCase);
        return own && !string.Equals(viewer, selfAci, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>存储服务的三态开关 → 本地值；未设置为 <c>null</c>。</summary>
    public static bool? FromOptional(OptionalBool value) => value switch
    {
        OptionalBool.Enabled => true,
        OptionalBool.Disabled => false,
        _ => null,
    };

    /// <summary>
    /// Null maps to Unset, so FromOptional(ToOptional(x)) returns x for all three values.
    /// </summary>
    public static OptionalBool ToOptional(bool? enabled) => enabled switch
    {
        true => OptionalBool.Enabled,
        false => OptionalBool.Disabled,
        null => OptionalBool.Unset,
    };
}
