/*
 * Declares what a window host supplies to the app: quitting, screen-capture protection,
 * always-on-top, the unread badge, popup preparation, native video sync, clipboard reads and
 * captcha display. Every member except TryShowCaptcha must be implemented by each host.
 */
using System.Collections.Generic;
using CPF.Controls;

namespace SignalCpf.Controls;

/// <summary>应用窗口宿主提供的能力：退出、窗口状态、剪贴板、视频宿主等。</summary>
public interface ISignalAppHost
{
    void RequestQuit();

    /// <summary>启用或关闭窗口的防截屏保护。</summary>
    void ApplyScreenSecurity(bool enabled);

    /// <summary>窗口置顶。</summary>
    void ApplyAlwaysOnTop(bool enabled);

    /// <summary>程序坞/任务栏未读角标。</summary>
    void ApplyUnreadBadge(int count);

    /// <summary>为菜单弹窗做宿主相关的准备。</summary>
    void PreparePopup(Popup popup);

    /// <summary>按播放器状态同步原生视频宿主。</summary>
    void SyncVideoHost(bool playerOpen, bool isVideo, string path, bool loop, System.Action<string> reportError);

    /// <summary>剪贴板中的文件路径。</summary>
    IReadOnlyList<string> GetClipboardFilePaths();

    /// <summary>剪贴板文本。</summary>
    string GetClipboardText();

    /// <summary>查询剪贴板是否含图片或文本。</summary>
    bool TryPeekClipboardImage(out bool hasImage, out bool hasText);

    /// <summary>弹出人机验证页并把 token 回调给调用端；默认不支持（返回 false）。</summary>
    public bool TryShowCaptcha(string url, System.Action<string> onToken) => false;
}
