/*
 * Capture exclusion is unavailable here: the call changes nothing and always returns false.
 */
namespace SignalCpf.Controls.Helpers;

/// <summary>窗口防截屏（Windows 的 SetWindowDisplayAffinity）。别的系统上没有这一能力：返回 false，窗口照常。</summary>
public static class WindowCaptureGuard
{
    public static bool TrySetExcludeFromCapture(nint hwnd, bool enabled) => false;
}
