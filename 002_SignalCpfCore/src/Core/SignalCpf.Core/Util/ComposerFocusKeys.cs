namespace SignalCpf.Core.Util;

/// <summary>
/// Pure policy for the compose-focus accelerator: Ctrl/⌘+Shift with the focus key, without Alt.
/// </summary>
public static class ComposerFocusKeys
{
    /// <summary>
    /// Shift is required and Alt blocks. Which key counts as the focus key is decided by the
    /// caller.
    /// </summary>
    public static bool ShouldFocus(bool isFocusKey, bool controlOrCommand, bool shift, bool alt = false) =>
        isFocusKey && controlOrCommand && shift && !alt;
}
