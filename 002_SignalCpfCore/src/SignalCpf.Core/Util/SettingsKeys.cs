/*
 * True only for comma with Control or Command held and neither Shift nor Alt pressed.
 */
namespace SignalCpf.Core.Util;

/// <summary>⌘+, 打开选项 — 修饰键规则（macOS 习惯）。</summary>
public static class SettingsKeys
{
    public static bool ShouldOpen(bool isComma, bool controlOrCommand, bool shift, bool alt = false) =>
        isComma && controlOrCommand && !shift && !alt;
}
