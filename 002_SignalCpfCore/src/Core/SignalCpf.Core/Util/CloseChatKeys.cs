namespace SignalCpf.Core.Util;

/// <summary>
/// Pure policy for the close/back-to-list accelerator (Ctrl/⌘+Shift+C).
/// </summary>
public static class CloseChatKeys
{
    /// <summary>
    /// Shift is required, so plain Ctrl/⌘+C never closes the chat.
    /// </summary>
    public static bool ShouldClose(bool isC, bool controlOrCommand, bool shift, bool alt = false) =>
        isC && controlOrCommand && shift && !alt;
}
