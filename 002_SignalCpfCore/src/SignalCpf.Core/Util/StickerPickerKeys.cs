namespace SignalCpf.Core.Util;

/// <summary>Ctrl/⌘+Shift+O 打开 Stickers 表情贴纸面板 — 修饰键规则（macOS 习惯）。</summary>
public static class StickerPickerKeys
{
    /// <summary>
    /// Unlike the other shortcuts here, Shift is required, and Alt cancels.
    /// </summary>
    public static bool ShouldOpen(bool isO, bool controlOrCommand, bool shift, bool alt = false) =>
        isO && controlOrCommand && shift && !alt;
}
