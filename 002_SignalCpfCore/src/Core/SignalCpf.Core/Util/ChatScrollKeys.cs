namespace SignalCpf.Core.Util;

/// <summary>
/// Pure policy for message-list keyboard scroll shortcuts (Ctrl+Up / Ctrl+Down).
/// </summary>
public static class ChatScrollKeys
{
    /// <summary>
    /// Any extra Shift or Alt cancels, so Ctrl+Shift+Up or Ctrl+Shift+Down never scrolls.
    /// </summary>
    public static bool ShouldScrollTop(bool isUp, bool controlOrCommand, bool shift, bool alt) =>
        isUp && controlOrCommand && !shift && !alt;

    public static bool ShouldScrollBottom(bool isDown, bool controlOrCommand, bool shift, bool alt) =>
        isDown && controlOrCommand && !shift && !alt;
}
