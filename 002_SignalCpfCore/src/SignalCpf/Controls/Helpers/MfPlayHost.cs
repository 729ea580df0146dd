/*
 * Hosts native Media Foundation playback, which has no player on this system. Every member reports
 * failure or nothing playing, so callers take their fallback path.
 */
namespace SignalCpf.Controls.Helpers;

/// <summary>
/// 原生视频宿主（Windows Media Foundation 的 MFPlay，放在窗口客户区里）。别的系统上没有它：
/// 取不到客户区大小、不播放，调用方改用系统默认程序打开视频。
/// </summary>
public static class MfPlayHost
{
    public static bool IsPlaying => false;

    public static bool TryGetClientSize(nint hwnd, out int width, out int height)
    {
        width = 0;
        height = 0;
        return false;
    }

    /// <summary>
    /// Returning false tells callers the video was not shown here.
    /// </summary>
    public static bool TryPlayVideo(string path, nint hwnd, int x, int y, int width, int height, bool loop) => false;

    public static void MoveVideo(int x, int y, int width, int height)
    {
        // 没有在播放的原生视频，无可移动。
    }
}
