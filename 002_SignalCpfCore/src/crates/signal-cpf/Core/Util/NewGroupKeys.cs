namespace SignalCpf.Core.Util;

/// <summary>
/// Shift is required, so this and NewChatKeys never both match.
/// </summary>
public static class NewGroupKeys
{
    /// <summary>
    /// Ctrl+Shift+N opens 新建群组 (Signal desktop). Plain Ctrl+N opens 新建聊天.
    /// </summary>
    public static bool ShouldOpen(bool isN, bool controlOrCommand, bool shift, bool alt = false) =>
        isN && controlOrCommand && shift && !alt;
}
