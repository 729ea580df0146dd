namespace SignalCpf.Core.Util;

/// <summary>
/// Pure policy for the per-conversation chat search shortcut (Ctrl/⌘+F).
///
/// Only the accelerator gate is decided here, same pattern as <see cref="CloseChatKeys"/>.
/// </summary>
public static class ChatSearchKeys
{
    /// <summary>
    /// Shift must not be held and Alt blocks, so Ctrl/⌘+Shift+F does not open search.
    /// </summary>
    public static bool ShouldOpen(bool isF, bool controlOrCommand, bool shift, bool alt = false) =>
        isF && controlOrCommand && !shift && !alt;
}
