namespace SignalCpf.Core.Util;

/// <summary>
/// Pure policy for the chat list "menu" shortcut (Ctrl/⌘+Shift+L).
/// </summary>
public static class ChatMenuKeys
{
    /// <summary>
    /// Shift is required and Alt blocks it, so Ctrl/⌘+L alone never opens.
    /// </summary>
    public static bool ShouldOpen(bool isL, bool controlOrCommand, bool shift, bool alt = false) =>
        isL && controlOrCommand && shift && !alt;
}
