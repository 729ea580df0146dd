/*
 * Emits black video frames for calls on a timer and encodes BGRA frames as preview JPEGs. Start
 * creates an instance whose timer first fires after 66 ms and then every 66 ms. Each tick raises
 * Captured with a fresh black 640×480 frame. Dispose stops the timer.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SignalCpf.Core.Util;

/// <summary>
/// 通话的摄像头。这里没有摄像头设备：一个简单的替身，开着时每 66 ms（15 帧/秒）给出一帧 640×480 的黑帧。
/// 另有把 BGRA 帧做成预览 JPEG 的 <see cref="ToJpeg"/>。
/// </summary>
internal sealed class RingRtcVideoIo : IDisposable
{
    public const int Width = 640, Height = 480, FrameIntervalMs = 66;
    private readonly Timer _timer;

    /// <summary>
    /// The callback runs on a thread-pool thread. With no subscriber, the frame is built and
    /// dropped. Each tick allocates a new 640×480×4 = 1,228,800-byte buffer.
    /// </summary>
    private RingRtcVideoIo() => _timer = new Timer(_ => Captured?.Invoke(BlackFrame()), null, FrameIntervalMs, FrameIntervalMs);

    public event Action<RingRtcVideoFrame>? Captured;

    public static RingRtcVideoIo Start() => new();

    internal static RingRtcVideoFrame BlackFrame() => new(new byte[Width * Height * 4], Width, Height, Width * 4);

    /// <summary>BGRA 像素编成 JPEG，宽过 <paramref name="maxWidth"/> 时按比例缩小；像素不够时返回 null。</summary>
    public static byte[]? ToJpeg(byte[] bgra, int width, int height, int stride, int maxWidth)
    {
        // The last row needs only width*4 bytes, not a full stride. At 640×480 with stride 2600,
        // the minimum length is 2600*479 + 2560 = 1,247,960.
        if (width <= 0 || height <= 0 || stride < width * 4 || bgra.Length < stride * (height - 1) + width * 4) return null;
        var tight = new byte[width * height * 4];
        // Rows are copied one by one to strip any stride padding, because LoadPixelData reads
        // tightly packed pixels.
        for (var row = 0; row < height; row++) Buffer.BlockCopy(bgra, row * stride, tight, row * width * 4, width * 4);
        using var image = Image.LoadPixelData<Bgra32>(tight, width, height);
        // A height of 0 keeps the aspect ratio, so 1280×720 with maxWidth 640 becomes 640×360. A
        // maxWidth of zero or less disables scaling.
        if (maxWidth > 0 && width > maxWidth) image.Mutate(x => x.Resize(maxWidth, 0));
        using var output = new MemoryStream();
        image.SaveAsJpeg(output);
        return output.ToArray();
    }

    public void Dispose() => _timer.Dispose();
}
