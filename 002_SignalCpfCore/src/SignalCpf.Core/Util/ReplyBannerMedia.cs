namespace SignalCpf.Core.Util;

/// <summary>回复栏「客户端合成预览」判定：本地无现成缩略图时，才需要单独拉一帧画面做静态封面。</summary>
public static class ReplyBannerMedia
{
    /// <summary>是否需要为回复栏按需生成静态预览图。</summary>
    public static bool NeedsPoster(bool hasImagePreview, bool isGif, bool isVideo, bool isViewOnce) =>
        !isViewOnce && !hasImagePreview && (isGif || isVideo);
}
