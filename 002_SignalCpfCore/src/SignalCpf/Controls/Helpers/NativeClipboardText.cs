using CPF.Input;

namespace SignalCpf.Controls.Helpers;

/// <summary>剪贴板文本。Windows 的 user32 剪贴板不在此处；取 CPF 的剪贴板，没有文本时返回空串。</summary>
public static class NativeClipboardText
{
    public static string TryGet() => Clipboard.GetData(DataFormat.Text) as string ?? string.Empty;
}
