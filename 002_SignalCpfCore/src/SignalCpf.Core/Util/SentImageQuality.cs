/*
 * Decides whether a picked image is re-encoded before sending and supplies the target size,
 * quality and name. ShouldScale screens by content type and flags. ShouldKeepOriginal compares
 * measured dimensions and size against the same tier's MaxEdge and ThresholdBytes. Fit and
 * JpegFileName give the scaled dimensions and a .jpg name for the output.
 */
namespace SignalCpf.Core.Util;

/// <summary>已选图片发送前 scale-to-fit。</summary>
public static class SentImageQuality
{
    /// <summary>标准上传：最大边 1600px、JPEG 质量 70。</summary>
    public const int StandardMaxEdge = 1600;

    /// <summary>高清照片上传：最大边 4096px、JPEG 质量 75。</summary>
    public const int HighMaxEdge = 4096;

    public const long StandardJpegQuality = 70;
    public const long HighJpegQuality = 75;

    /// <summary>无需压缩的字节阈值（标准约 0.2MiB / 高清约 0.4MiB）。</summary>
    public const long StandardThresholdBytes = 209_715;

    public const long HighThresholdBytes = 419_430;

    /// <summary>源文件过大（80MiB）时跳过解码。</summary>
    public const long MaxSourceBytes = 80L * 1024 * 1024;

    /// <summary>可尝试 scale-to-fit；GIF / SVG 保持原样。</summary>
    public static bool ShouldScale(string contentType, bool gif, bool voiceNote)
    {
        if (gif || voiceNote)
            return false;
        // ShouldScale rejects the gif and voiceNote flags before it looks at the type. After that
        // it rejects blank, non-image, GIF and SVG types, all compared case-insensitively.
        if (string.IsNullOrWhiteSpace(contentType))
            return false;
        if (!contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            return false;
        if (contentType.Equals("image/gif", StringComparison.OrdinalIgnoreCase))
            return false;
        if (contentType.Equals("image/svg+xml", StringComparison.OrdinalIgnoreCase))
            return false;
        return true;
    }

    public static int MaxEdge(bool highQuality) => highQuality ? HighMaxEdge : StandardMaxEdge;

    public static long JpegQuality(bool highQuality) =>
        highQuality ? HighJpegQuality : StandardJpegQuality;

    public static long ThresholdBytes(bool highQuality) =>
        highQuality ? HighThresholdBytes : StandardThresholdBytes;

    /// <summary>保持长宽比，最长边缩到 maxEdge。</summary>
    public static (int Width, int Height) Fit(int width, int height, int maxEdge)
    {
        // Non-positive sizes or a non-positive edge are returned unchanged.
        if (width <= 0 || height <= 0 || maxEdge <= 0)
            return (width, height);
        var longest = Math.Max(width, height);
        if (longest <= maxEdge)
            return (width, height);
        // Example: 4000×3000 with maxEdge 1600 gives scale 0.4 and 1600×1200. Math.Max(1, …) stops
        // a very thin image such as 10000×1 from rounding a side to 0.
        var scale = (double)maxEdge / longest;
        var w = Math.Max(1, (int)Math.Round(width * scale));
        var h = Math.Max(1, (int)Math.Round(height * scale));
        return (w, h);
    }

    /// <summary>尺寸已在阈值内且（非 JPEG 时）体积够小则保留原文件。</summary>
    public static bool ShouldKeepOriginal(
        string contentType,
        int width,
        int height,
        long fileBytes,
        bool highQuality)
    {
        // An unknown file size or unknown dimensions keep the original.
        if (fileBytes <= 0 || width <= 0 || height <= 0)
            return true;
        if (Math.Max(width, height) > MaxEdge(highQuality))
            return false;
        // A JPEG inside the edge limit is kept whatever its byte size. Other types must also be at
        // or under the tier's byte threshold.
        if (contentType.Equals("image/jpeg", StringComparison.OrdinalIgnoreCase))
            return true;
        return fileBytes <= ThresholdBytes(highQuality);
    }

    public static string JpegFileName(string? fileName)
    {
        // 'photo.png' becomes 'photo.jpg'. A null or blank name, or one such as '.png' with no
        // base part, becomes 'image.jpg'.
        var baseName = Path.GetFileNameWithoutExtension(
            string.IsNullOrWhiteSpace(fileName) ? "image" : fileName);
        if (string.IsNullOrWhiteSpace(baseName))
            baseName = "image";
        return baseName + ".jpg";
    }
}
