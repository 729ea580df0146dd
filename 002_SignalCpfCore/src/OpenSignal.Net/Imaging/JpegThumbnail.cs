/*
 * Turns an image file or byte array into a JPEG at quality 75. Only images wider or taller than
 * 256 are shrunk, and then the longer side becomes 256 with the aspect ratio kept. Missing paths,
 * empty input, IO errors and undecodable images give null.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;

namespace SignalCpf.Net.Imaging;

/// <summary>小 JPEG 缩略图（引用预览等）：长边不超过 <see cref="MaxSide"/>；读不了的图返回 null。</summary>
public static class JpegThumbnail
{
    public const int MaxSide = 256;

    public static byte[]? TryCreate(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            return TryCreateFromBytes(File.ReadAllBytes(path));
        }
        catch (IOException)
        {
            return null;
        }
    }

    public static byte[]? TryCreateFromBytes(byte[]? image)
    {
        if (image is not { Length: > 0 }) return null;
        try
        {
            using var img = Image.Load(image);
            if (img.Width > MaxSide || img.Height > MaxSide)
                img.Mutate(x => x.Resize(new ResizeOptions { Size = new Size(MaxSide, MaxSide), Mode = ResizeMode.Max }));
            using var ms = new MemoryStream();
            img.Save(ms, new JpegEncoder { Quality = 75 });
            return ms.ToArray();
        }
        catch (Exception ex) when (ex is UnknownImageFormatException or InvalidImageContentException or NotSupportedException)
        {
            return null;
        }
    }
}
