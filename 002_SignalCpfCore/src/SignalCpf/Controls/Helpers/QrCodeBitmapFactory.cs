using System;
using System.IO;
using System.IO.Compression;
using Net.Codecrete.QrCodeGenerator;

namespace SignalCpf.Controls.Helpers;

/// <summary>
/// Renders an arbitrary string (e.g. the device-link <c>sgnl://linkdevice?uuid=…&amp;pub_key=…</c>
/// URL) or byte payload as a QR code image. We encode the QR via the pure-C#
/// <c>Net.Codecrete.QrCodeGenerator</c> library, emit a PNG with System.IO compression
/// primitives, and decode it with <see cref="CPF.Drawing.Image.FromStream"/>. Any failure returns
/// null.
/// </summary>
public static class QrCodeBitmapFactory
{
    /// <summary>
    /// scale is the number of pixels per module, and border is the quiet-zone width in modules on
    /// each side.
    /// </summary>
    public static CPF.Drawing.Image? TryCreate(string url, int scale = 8, int border = 2)
    {
        var png = TryCreatePng(url, scale, border);
        return png == null ? null : ImageFromPng(png);
    }

    public static CPF.Drawing.Image? TryCreate(byte[] payload, int scale = 4, int border = 2)
    {
        var png = TryCreatePng(payload, scale, border);
        return png == null ? null : ImageFromPng(png);
    }

    /// <summary>Renders <paramref name="text"/> to PNG bytes; null if the text is blank or cannot be
    /// encoded at Medium ECC.</summary>
    public static byte[]? TryCreatePng(string text, int scale = 8, int border = 2)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            // If the text is too long for any QR version at Medium ECC, the encoder throws, and
            // the catch turns that into null.
            var qr = QrCode.EncodeText(text, QrCode.Ecc.Medium);
            return ToPng(qr, scale, border);
        }
        catch { return null; }
    }

    public static byte[]? TryCreatePng(byte[] payload, int scale = 4, int border = 2)
    {
        // A null or empty payload returns null without calling the encoder.
        if (payload == null || payload.Length <= 0) return null;
        try
        {
            var qr = QrCode.EncodeBinary(payload, QrCode.Ecc.Medium);
            return ToPng(qr, scale, border);
        }
        catch { return null; }
    }

    private static byte[] ToPng(QrCode qr, int scale, int border)
    {
        var modules = qr.Size;
        // For example, a 21-module code with border 2 and scale 8 gives an image (21 + 4) * 8 =
        // 200 pixels square.
        var size = (modules + border * 2) * scale;
        // 8-bit grayscale, no alpha — `rowLength` is `1 + size` (filter byte + one byte per
        // pixel). Black QR modules become 0 (black), everything else 255 (white).
        var rowLength = 1 + size;
        // One filter byte plus size pixel bytes per row. For a 200-pixel image that is 200 * 201 =
        // 40200 bytes.
        var raw = new byte[size * rowLength];
        for (var oy = 0; oy < size; oy++)
        {
            var rowStart = oy * rowLength;
            raw[rowStart] = 0x00; // PNG filter: None
            // Integer division maps each pixel to a module. Results below 0 or at least modules
            // lie in the border and stay white. For example, oy 15 at scale 8 gives 1 - 2 = -1.
            var my = oy / scale - border;
            for (var ox = 0; ox < size; ox++)
            {
                var mx = ox / scale - border;
                var dark = mx >= 0 && mx < modules && my >= 0 && my < modules && qr.GetModule(mx, my);
                raw[rowStart + 1 + ox] = dark ? (byte)0x00 : (byte)0xFF;
            }
        }

        return EncodeGrayscalePng(size, size, raw);
    }

    /// <summary>Builds a minimal valid PNG (8-bit grayscale, no alpha, no interlace) from a raw
    /// scanline buffer: signature + IHDR + IDAT (a deflate-compressed zlib stream) + IEND, each
    /// chunk CRC-32 protected.</summary>
    private static byte[] EncodeGrayscalePng(int width, int height, byte[] raw)
    {
        using var output = new MemoryStream();

        // PNG signature.
        byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        output.Write(signature);

        // IHDR: width(4) + height(4) + bitDepth(1) + colourType(1) + comp/filter/interlace(3).
        Span<byte> ihdr = stackalloc byte[13];
        WriteBe32(ihdr, width);
        WriteBe32(ihdr[4..], height);
        ihdr[8] = 8; // bit depth
        ihdr[9] = 0; // colour type: greyscale
        WriteChunk(output, "IHDR"u8, ihdr);

        // IDAT: deflate the raw scanlines, wrapped into a zlib stream (2-byte header + deflate
        // data + 4-byte Adler-32). DeflateStream writes raw deflate data without the zlib
        // envelope, so we add the 2-byte header and trailer ourselves.
        using var deflateBuffer = new MemoryStream();
        // The deflate stream has to be disposed before deflateBuffer is read, so the final block
        // is flushed. leaveOpen keeps the buffer usable after that.
        using (var deflate = new DeflateStream(deflateBuffer, CompressionLevel.Fastest, leaveOpen: true))
            deflate.Write(raw, 0, raw.Length);

        var deflateData = deflateBuffer.ToArray();
        var idatPayload = new byte[2 + deflateData.Length + 4];
        // 0x78 * 256 + 0x9C = 30876 = 31 * 996, which satisfies the zlib header check.
        idatPayload[0] = 0x78; // CMF: deflate, 32 KiB window
        idatPayload[1] = 0x9C; // FLG: default compression, FCHECK such that (CMF*256 + FLG) % 31 == 0
        deflateData.AsSpan().CopyTo(idatPayload.AsSpan(2));
        // The Adler-32 trailer covers the uncompressed scanlines, not the deflate output, and is
        // stored big-endian.
        WriteBe32(idatPayload.AsSpan(2 + deflateData.Length), Adler32(raw));
        WriteChunk(output, "IDAT"u8, idatPayload);

        // IEND.
        WriteChunk(output, "IEND"u8, ReadOnlySpan<byte>.Empty);

        return output.ToArray();
    }

    private static void WriteChunk(Stream png, ReadOnlySpan<byte> type, ReadOnlySpan<byte> data)
    {
        Span<byte> length = stackalloc byte[4];
        // The chunk length counts only the data bytes, excluding the type and the CRC.
        WriteBe32(length, data.Length);
        png.Write(length);
        png.Write(type);
        png.Write(data);

        uint crc = Crc32.Initial;
        // The CRC covers the type and data bytes but not the length field.
        crc = Crc32.Update(crc, type);
        crc = Crc32.Update(crc, data);
        crc = Crc32.Finalize(crc);

        Span<byte> crcBytes = stackalloc byte[4];
        WriteBe32(crcBytes, crc);
        png.Write(crcBytes);
    }

    private static void WriteBe32(Span<byte> dest, int value) => WriteBe32(dest, (uint)value);

    private static void WriteBe32(Span<byte> dest, uint value)
    {
        dest[0] = (byte)(value >> 24);
        dest[1] = (byte)(value >> 16);
        dest[2] = (byte)(value >> 8);
        dest[3] = (byte)value;
    }

    /// <summary>Adler-32 checksum as defined by RFC 1950 (zlib), used as the IDAT zlib trailer.</summary>
    private static uint Adler32(ReadOnlySpan<byte> data)
    {
        const uint Mod = 65521;
        uint s1 = 1, s2 = 0;
        foreach (var b in data)
        {
            // Reducing modulo 65521 after every byte keeps s2 from overflowing uint, however long
            // the input is.
            s1 = (s1 + b) % Mod;
            s2 = (s2 + s1) % Mod;
        }
        // s1 and s2 are both below 65521, so each fits in 16 bits of the result.
        return (s2 << 16) | s1;
    }

    /// <summary>CRC-32 (the IEEE 802.3 polynomial used by PNG chunks), computed with a
    /// precomputed 256-entry table.</summary>
    private static class Crc32
    {
        public const uint Initial = 0xFFFFFFFFu;

        private static readonly uint[] Table = CreateTable();

        public static uint Update(uint crc, ReadOnlySpan<byte> data)
        {
            foreach (var b in data)
                crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        public static uint Finalize(uint crc) => crc ^ Initial;

        private static uint[] CreateTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                var c = n;
                for (var k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }
    }

    private static CPF.Drawing.Image? ImageFromPng(byte[] png)
    {
        try
        {
            // A PNG that CPF cannot decode gives null rather than an exception.
            using var stream = new MemoryStream(png, writable: false);
            return CPF.Drawing.Image.FromStream(stream);
        }
        catch { return null; }
    }
}
