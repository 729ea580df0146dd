namespace SignalCpf.Core.Util;

/// <summary>文件管理器定位所需的纯字符串辅助（判定与 explorer 参数）。</summary>
public static class RevealInExplorer
{
    /// <summary>路径非空且文件存在时才能定位。</summary>
    public static bool CanReveal(string? path) =>
        !string.IsNullOrWhiteSpace(path) && File.Exists(path);

    /// <summary>Windows 资源管理器参数：<c>/select,"path"</c>。</summary>
    public static string Arguments(string path) => $"/select,\"{path}\"";
}
