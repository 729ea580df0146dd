/*
 * Encodes and decodes call video through the OpenH264 C interface, which is loaded at runtime and
 * reached through each native instance's function-table slots. TryCreate creates and initializes
 * an encoder and a decoder independently and keeps whichever succeeded, so one codec may encode,
 * decode, or both. Outgoing frames go BGRA → BgraToNv12, which scales to 640×480, → EncodeNv12,
 * which rebuilds I420 and concatenates the encoder's layer buffers. Incoming Annex-B units go
 * through TryDecode, which converts the decoded picture to BGRA. One lock serializes encode,
 * decode and Dispose on the shared native handles.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SignalCpf.Core.Util;

/// <summary>
/// 通话视频的 H.264 编解码，经系统的 OpenH264（Debian 的 <c>libopenh264-7</c>，<c>libopenh264.so.7</c>）的 C 接口
/// （<c>WelsCreateSVCEncoder</c>/<c>WelsCreateDecoder</c> 与其函数表）。找不到库时 <see cref="TryCreate"/> 返回 null，
/// 通话不发也不解视频。编码的画面固定 640×480（<see cref="BgraToNv12"/> 缩放到这个大小），输出 Annex-B。
/// </summary>
internal sealed unsafe class RingRtcH264Codec : IDisposable
{
    /// <summary>
    /// Every encoded picture has these fixed dimensions, so an NV12 input must hold 640×480 luma
    /// plus 2×(320×240) chroma, which is 460,800 bytes.
    /// </summary>
    public const int Width = 640, Height = 480;
    private const int VideoFormatI420 = 23, FrameTypeSkip = 4, OptionIdrInterval = 1, IdrInterval = 16;
    /// <summary>
    /// Resolved once per process; 0 means no candidate library name loaded, which makes TryCreate
    /// return null.
    /// </summary>
    private static readonly nint Library = Load();

    /// <summary>
    /// Guards both native handles, so Dispose cannot destroy an instance while an encode or decode
    /// call is using it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Native instance pointers; 0 means that side was never initialized or is already disposed.
    /// </summary>
    private nint _encoder, _decoder;
    /// <summary>
    /// Running presentation time handed to the encoder, advanced by one frame interval per call.
    /// </summary>
    private long _timestamp;

    /// <summary>
    /// The constructor is private, so instances come only from TryCreate.
    /// </summary>
    private RingRtcH264Codec() { }

    public bool CanEncode => _encoder != 0;
    public bool CanDecode => _decoder != 0;

    public static RingRtcH264Codec? TryCreate()
    {
        // Without the library the call goes on without video.
        if (Library == 0) return null;
        var codec = new RingRtcH264Codec();
        try
        {
            nint encoder = 0, decoder = 0;
            // Creation and initialization are separate native steps; if initialization fails, the
            // created encoder is destroyed rather than kept half set up.
            var createEncoder = (delegate* unmanaged<nint*, int>)NativeLibrary.GetExport(Library, "WelsCreateSVCEncoder");
            if (createEncoder(&encoder) == 0 && encoder != 0)
            {
                // Slot 0 initializes with the basic parameter block: 640×480, an 800 kbit/s target
                // and 15 fps; a non-zero status means failure.
                var param = new EncParamBase { UsageType = 0, PicWidth = Width, PicHeight = Height, TargetBitrate = 800_000, RcMode = 1, MaxFrameRate = 15f };
                if (((delegate* unmanaged<nint, EncParamBase*, int>)Slot(encoder, 0))(encoder, &param) == 0)
                {
                    // 每 16 帧（约一秒）一个 IDR：丢了关键帧的收端不久就能重新解出画面
                    var idrInterval = IdrInterval;
                    ((delegate* unmanaged<nint, int, int*, int>)Slot(encoder, 7))(encoder, OptionIdrInterval, &idrInterval);
                    codec._encoder = encoder;
                }
                else ((delegate* unmanaged<nint, void>)NativeLibrary.GetExport(Library, "WelsDestroySVCEncoder"))(encoder);
            }
            // The decoder is tried whatever happened to the encoder, so a failed encoder still
            // leaves decoding possible.
            var createDecoder = (delegate* unmanaged<nint*, int>)NativeLibrary.GetExport(Library, "WelsCreateDecoder");
            if (createDecoder(&decoder) == 0 && decoder != 0)
            {
                var param = new DecodingParam { TargetDqLayer = 0xFF, VideoPropertySize = 8 };
                if (((delegate* unmanaged<nint, DecodingParam*, int>)Slot(decoder, 0))(decoder, &param) == 0) codec._decoder = decoder;
                else ((delegate* unmanaged<nint, void>)NativeLibrary.GetExport(Library, "WelsDestroyDecoder"))(decoder);
            }
        }
        catch (EntryPointNotFoundException) { }
        // A missing export jumps to the catch above, but a side initialized before it stays
        // usable; with neither side initialized the result is null.
        if (codec.CanEncode || codec.CanDecode) return codec;
        return null;
    }

    /// <summary>编一帧 640×480 的 NV12；<paramref name="keyFrame"/> 时先要求 IDR。跳过的帧返回空。</summary>
    public byte[] EncodeNv12(byte[] nv12, bool keyFrame)
    {
        // Short input returns an empty array, the same result as a skipped frame, for example
        // anything under 460,800 bytes.
        if (nv12.Length < Width * Height * 3 / 2) return [];
        // OpenH264 只收 I420：把 NV12 的交错色度拆成 U、V 两个平面
        var i420 = new byte[Width * Height * 3 / 2];
        // The luma plane has the same layout in NV12 and I420, so it is copied unchanged.
        Buffer.BlockCopy(nv12, 0, i420, 0, Width * Height);
        // Each chroma plane holds a quarter of the luma samples: 640×480/4 = 76,800 bytes.
        var quarter = Width * Height / 4;
        // NV12 chroma alternates U and V, so even offsets feed the U plane and odd offsets the V
        // plane; NV12 bytes 307,200 and 307,201 land at I420 bytes 307,200 and 384,000.
        for (var i = 0; i < quarter; i++)
        {
            i420[Width * Height + i] = nv12[Width * Height + 2 * i];
            i420[Width * Height + quarter + i] = nv12[Width * Height + 2 * i + 1];
        }
        // The plane conversion happens outside the lock; only the native calls are serialized.
        lock (_gate)
        {
            if (_encoder == 0) return [];
            // Slot 6 is called with 1 before encoding, so this frame is requested as an IDR.
            if (keyFrame) ((delegate* unmanaged<nint, byte, int>)Slot(_encoder, 6))(_encoder, 1);
            var info = new FrameBsInfo();
            fixed (byte* p = i420)
            {
                // The timestamp moves forward before the encode call, so it also advances for
                // frames that are later skipped or rejected.
                var picture = new SourcePicture { ColorFormat = VideoFormatI420, PicWidth = Width, PicHeight = Height, TimeStamp = _timestamp += RingRtcVideoIo.FrameIntervalMs };
                // I420 strides: full width for luma and half width for each chroma plane.
                picture.Stride[0] = Width; picture.Stride[1] = Width / 2; picture.Stride[2] = Width / 2;
                // These pointers point into the pinned array and are valid only inside this fixed
                // block, which is why the slot 4 encode call stays inside it.
                picture.Data0 = (nint)p; picture.Data1 = (nint)(p + Width * Height); picture.Data2 = (nint)(p + Width * Height + quarter);
                if (((delegate* unmanaged<nint, SourcePicture*, FrameBsInfo*, int>)Slot(_encoder, 4))(_encoder, &picture, &info) != 0) return [];
            }
            // Rate control can skip a frame; callers see that as an empty array.
            if (info.FrameType == FrameTypeSkip) return [];
            using var output = new MemoryStream();
            // Layers are appended in order; the bound of 128 matches the capacity of LayerArray,
            // so a larger count cannot index past the struct.
            for (var l = 0; l < info.LayerNum && l < 128; l++)
            {
                var layer = info.Layers[l];
                var size = 0;
                // A layer's NAL units lie back to back in BsBuf, so the sum of their lengths gives
                // the byte span to copy.
                for (var n = 0; n < layer.NalCount; n++) size += ((int*)layer.NalLengthInByte)[n];
                output.Write(new ReadOnlySpan<byte>((void*)layer.BsBuf, size));
            }
            // The native buffers are copied into a managed array before the lock is released.
            return output.ToArray();
        }
    }

    /// <summary>解一个 Annex-B 访问单元；出了一帧时给出 BGRA 像素。</summary>
    public bool TryDecode(byte[] annexB, out byte[]? bgra, out int width, out int height, out int stride)
    {
        // Outputs are reset first, so every false return leaves null and zeros.
        bgra = null; width = height = stride = 0;
        lock (_gate)
        {
            // With no decoder or empty input, false is returned without calling native code.
            if (_decoder == 0 || annexB.Length == 0) return false;
            // Receives the three plane pointers of the decoded picture from the slot 3 decode
            // call.
            var planes = stackalloc nint[3];
            var info = new BufferInfo();
            fixed (byte* src = annexB)
                if (((delegate* unmanaged<nint, byte*, int, nint*, BufferInfo*, int>)Slot(_decoder, 3))(_decoder, src, annexB.Length, planes, &info) != 0) return false;
            // Only status 1 with a luma plane yields a picture; anything else means no frame came
            // out of this unit.
            if (info.BufferStatus != 1 || planes[0] == 0) return false;
            // The output is packed BGRA with 4 bytes per pixel and no row padding, whatever the
            // decoder's own strides are.
            width = info.Width; height = info.Height; stride = width * 4;
            bgra = new byte[stride * height];
            byte* y = (byte*)planes[0], u = (byte*)planes[1], v = (byte*)planes[2];
            for (var row = 0; row < height; row++)
                for (var col = 0; col < width; col++)
                {
                    // For 4:2:0 chroma each U/V sample covers a 2×2 block, hence row/2 and col/2,
                    // and both chroma planes use Stride1; Y loses its 16 offset and U, V their 128
                    // bias.
                    int c = y[row * info.Stride0 + col] - 16, d = u[row / 2 * info.Stride1 + col / 2] - 128, e = v[row / 2 * info.Stride1 + col / 2] - 128;
                    var o = row * stride + col * 4;
                    // This is fixed-point BT.601 with coefficients scaled by 256 and +128 for
                    // rounding; Y=235, U=V=128 gives c=219 and (298·219+128)>>8 = 255 in every
                    // channel, which is white.
                    bgra[o] = Clamp((298 * c + 516 * d + 128) >> 8);
                    bgra[o + 1] = Clamp((298 * c - 100 * d - 208 * e + 128) >> 8);
                    bgra[o + 2] = Clamp((298 * c + 409 * e + 128) >> 8);
                    // Alpha is opaque.
                    bgra[o + 3] = 255;
                }
            return true;
        }
    }

    /// <summary>640×480 的黑帧（BT.601 有限范围：Y=16，色度 128）。</summary>
    public static byte[] BlackNv12()
    {
        var nv12 = new byte[Width * Height * 3 / 2];
        // Luma 16 with neutral chroma 128 is black in limited range.
        nv12.AsSpan(0, Width * Height).Fill(16);
        nv12.AsSpan(Width * Height).Fill(128);
        return nv12;
    }

    /// <summary>BGRA 按最近邻缩放到 640×480 并转成 NV12（BT.601 有限范围）。</summary>
    public static byte[] BgraToNv12(byte[] bgra, int width, int height, int stride)
    {
        var nv12 = new byte[Width * Height * 3 / 2];
        for (var row = 0; row < Height; row++)
            for (var col = 0; col < Width; col++)
            {
                // Nearest-neighbour source pixel: for a 1280×720 source with stride 5120, output
                // (row 240, col 320) reads row 360, col 640, at offset 360·5120 + 640·4 =
                // 1,845,760.
                var o = row * height / Height * stride + col * width / Width * 4;
                int b = bgra[o], g = bgra[o + 1], r = bgra[o + 2];
                // BT.601 limited-range luma; pure white (255,255,255) gives ((220·255+128)>>8)+16
                // = 235.
                nv12[row * Width + col] = Clamp(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
                // Chroma is taken from the top-left pixel of each 2×2 block, not averaged over it.
                if ((row & 1) != 0 || (col & 1) != 0) continue;
                // Interleaved chroma rows are Width bytes of U,V pairs; col is even here, so uv
                // points at the U byte and uv+1 at V.
                var uv = Width * Height + row / 2 * Width + col;
                nv12[uv] = Clamp(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                // Grey input (r=g=b) makes both chroma sums zero, so U and V come out at 128.
                nv12[uv + 1] = Clamp(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
            }
        return nv12;
    }

    /// <summary>
    /// Each instance is uninitialized through its table slot before it is destroyed; zeroing the
    /// handles makes a second Dispose do nothing and makes later encodes return empty and decodes
    /// return false.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_encoder != 0)
            {
                ((delegate* unmanaged<nint, int>)Slot(_encoder, 3))(_encoder);
                ((delegate* unmanaged<nint, void>)NativeLibrary.GetExport(Library, "WelsDestroySVCEncoder"))(_encoder);
                _encoder = 0;
            }
            if (_decoder != 0)
            {
                ((delegate* unmanaged<nint, int>)Slot(_decoder, 1))(_decoder);
                ((delegate* unmanaged<nint, void>)NativeLibrary.GetExport(Library, "WelsDestroyDecoder"))(_decoder);
                _decoder = 0;
            }
        }
    }

    /// <summary>
    /// Keeps fixed-point results in byte range, for example -20 → 0 and 300 → 255.
    /// </summary>
    private static byte Clamp(int value) => (byte)Math.Clamp(value, 0, 255);

    /// <summary>编码器/解码器对象的第一个字是函数表指针。</summary>
    private static nint Slot(nint instance, int index) => ((nint*)*(nint*)instance)[index];

    /// <summary>
    /// Tries the names in order and keeps the first library that loads; 0 when none does.
    /// </summary>
    private static nint Load()
    {
        foreach (var name in new[] { "libopenh264.so.7", "libopenh264.so", "libopenh264.dylib", "openh264" })
            if (NativeLibrary.TryLoad(name, out var handle)) return handle;
        return 0;
    }

    /// <summary>
    /// These structs are read and written by native code through raw pointers, so field order and
    /// types follow the C layouts exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct EncParamBase { public int UsageType, PicWidth, PicHeight, TargetBitrate, RcMode; public float MaxFrameRate; }

    /// <summary>
    /// Four plane pointers and strides; the I420 path sets the first three.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SourcePicture
    {
        public int ColorFormat;
        public fixed int Stride[4];
        public nint Data0, Data1, Data2, Data3;
        public int PicWidth, PicHeight;
        public long TimeStamp;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LayerBsInfo
    {
        public byte TemporalId, SpatialId, QualityId;
        public int FrameType;
        public byte LayerType;
        public int SubSeqId, NalCount;
        public nint NalLengthInByte, BsBuf;
    }

    /// <summary>
    /// A fixed 128-entry inline array gives FrameBsInfo its native size and lets Layers be indexed
    /// directly.
    /// </summary>
    [InlineArray(128)]
    private struct LayerArray { private LayerBsInfo _first; }

    [StructLayout(LayoutKind.Sequential)]
    private struct FrameBsInfo
    {
        public int LayerNum;
        public LayerArray Layers;
        public int FrameType, FrameSizeInBytes;
        public long TimeStamp;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DecodingParam
    {
        public nint FileNameRestructed;
        public uint CpuLoad;
        public byte TargetDqLayer;
        public int EcActiveIdc;
        public byte ParseOnly;
        public uint VideoPropertySize;
        public int VideoBsType;
    }

    /// <summary>
    /// Dst0–Dst2 are declared, but TryDecode reads the decoded plane pointers from the separate
    /// array it passes to the decode call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BufferInfo
    {
        public int BufferStatus;
        public ulong InBsTimeStamp, OutYuvTimeStamp;
        public int Width, Height, Format, Stride0, Stride1;
        public nint Dst0, Dst1, Dst2;
    }
}
