/*
 * Peeks at the CPF clipboard for an image or non-empty text. The return value is always true, so
 * callers must read the out flags.
 */
using CPF.Input;

namespace SignalCpf.Controls.Helpers;

/// <summary>查询剪贴板是否含图片或文本（CPF 剪贴板）。</summary>
public static class NativeClipboardImage
{
    public static bool TryPeek(out bool hasImage, out bool hasText)
    {
        hasImage = Clipboard.Contains(DataFormat.Image);
        hasText = Clipboard.GetData(DataFormat.Text) is string { Length: > 0 };
        return true;
    }
}
