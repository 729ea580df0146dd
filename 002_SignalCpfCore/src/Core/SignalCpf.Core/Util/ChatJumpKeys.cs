namespace SignalCpf.Core.Util;

/// <summary>
/// Pure policy for the chat "jump" shortcut (Ctrl/⌘+J): scroll to the first unread
/// message or the latest one.
/// </summary>
public static class ChatJumpKeys
{
    /// <summary>
    /// 是否触发「滚动到未读 / 最新」（Ctrl/⌘+J）。
    /// </summary>
    /// <param name="isJ">规范化按键是否是 <c>J</c> / <c>Key.J</c>。</param>
    /// <param name="controlOrCommand">Control（或 macOS 上的 Command）是否按下。</param>
    /// <param name="shift">Shift 是否按下。</param>
    /// <param name="alt">Alt 是否按下（按下视为系统级菜单快捷键，应保留）。</param>
    public static bool ShouldFocusUnreadOrLast(bool isJ, bool controlOrCommand, bool shift, bool alt) =>
        isJ && controlOrCommand && !shift && !alt;
}
