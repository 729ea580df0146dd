namespace SignalCpf.Core.Util;

/// <summary>退出快捷键判定。</summary>
public static class QuitAppKeys
{
    /// <summary>Q + Ctrl/Cmd 且不含 Shift/Alt 才应退出；避免与 Ctrl+Shift+Q 等冲突。</summary>
    public static bool ShouldQuit(bool isQ, bool controlOrCommand, bool shift, bool alt = false) =>
        isQ && controlOrCommand && !shift && !alt;
}
