namespace SignalCpf.Core.Util;

/// <summary>
/// The caller decides which key is the nav key. Only the modifiers are checked here.
/// </summary>
public static class NavSectionKeys
{
    /// <summary>
    /// Ctrl+Tab / Ctrl+; step from message timeline into 聊天 / 联系人 / 设置.
    /// Shift and Alt must be released.
    /// </summary>
    public static bool ShouldCycle(
        bool isNavKey,
        bool controlOrCommand,
        bool shift,
        bool alt = false) =>
        isNavKey && controlOrCommand && !shift && !alt;
}
