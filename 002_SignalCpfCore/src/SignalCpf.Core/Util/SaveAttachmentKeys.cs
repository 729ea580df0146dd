namespace SignalCpf.Core.Util;

/// <summary>群滚图 / 文件预览窗 Ctrl/⌘+S 保存附件 — 修饰键规则。</summary>
public static class SaveAttachmentKeys
{
    /// <summary>
    /// Holding Shift or Alt cancels the save, so Ctrl/⌘+Shift+S never saves.
    /// </summary>
    public static bool ShouldSave(bool isS, bool controlOrCommand, bool shift, bool alt) =>
        isS && controlOrCommand && !shift && !alt;
}
