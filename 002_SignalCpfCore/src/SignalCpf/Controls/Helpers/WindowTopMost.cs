namespace SignalCpf.Controls.Helpers;

/// <summary>窗口置顶（Windows 的 SetWindowPos HWND_TOPMOST）。别的系统上返回 false，窗口照常。</summary>
public static class WindowTopMost
{
    public static bool TrySet(nint hwnd, bool topMost) => false;
}
