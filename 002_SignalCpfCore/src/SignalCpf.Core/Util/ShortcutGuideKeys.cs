/*
 * True only for slash with Control or Command held and neither Shift nor Alt pressed.
 */
namespace SignalCpf.Core.Util;

/// <summary>⌘+/ 打开“快捷功能”说明 — 修饰键规则（macOS 习惯）。</summary>
public static class ShortcutGuideKeys
{
    public static bool ShouldOpen(bool isSlash, bool controlOrCommand, bool shift, bool alt = false) =>
        isSlash && controlOrCommand && !shift && !alt;
}
