/*
 * Reads file paths from the CPF clipboard, keeping only paths that currently exist as files.
 * Directories therefore drop out, and clipboard data that is not a string sequence gives an empty
 * list.
 */
using CPF.Input;

namespace SignalCpf.Controls.Helpers;

/// <summary>剪贴板里的文件路径（CF_HDROP 之外取 CPF 剪贴板的 FileNames），没有时为空列表。</summary>
public static class NativeClipboardFiles
{
    public static IReadOnlyList<string> TryGetPaths() => Clipboard.GetData(DataFormat.FileNames) switch
    {
        IEnumerable<string> paths => paths.Where(File.Exists).ToList(),
        _ => [],
    };
}
