namespace SignalCpf.Net.Imaging;

/// <summary>
/// Windows Media Foundation 的媒体解码。这里没有 Media Foundation：取不到视频帧，返回 null
/// （调用方此时不带缩略图）。
/// </summary>
public static class MediaFoundationAudio
{
    public static byte[]? TryGetFirstVideoFrameBmp(string? path) => null;
}
