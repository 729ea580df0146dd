namespace SignalCpf.Core.Util;

/// <summary>
/// Shift is required, so plain Ctrl+M does not toggle mute.
/// </summary>
public static class MuteChatKeys
{
    /// <summary>
    /// Ctrl+Shift+M mutes/unmutes chat (desktop). Alt must be released.
    /// </summary>
    public static bool ShouldToggle(bool isM, bool controlOrCommand, bool shift, bool alt = false) =>
        isM && controlOrCommand && shift && !alt;
}
