namespace SignalCpf.Core.Util;

/// <summary>引用预览是否需要单独的静态帧（一次性查看不需要；GIF/视频需要）。</summary>
public static class QuotePoster
{
    /// <summary>是否需要为引用预览再请求帧。</summary>
    public static bool NeedsFrame(bool isGif, bool isVideo, bool isViewOnce) =>
        !isViewOnce && (isGif || isVideo);
}
