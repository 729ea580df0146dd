/*
 * Builds a small PNG in memory without an imaging library: it fills an RGBA pixel buffer,
 * zlib-compresses it, and wraps it in IHDR, IDAT and IEND chunks, each framed by Chunk with a
 * big-endian length and a CRC-32.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace TransApp.Utils
{
    static class BadgeIconHelper
    {
        /// <summary>
        /// 未读角标图标：size×size 的 PNG，有未读时为红色圆点，为 0 时全透明（数字由系统角标文字显示）
        /// </summary>
        public static CPF.Drawing.Image CreateBadgeIcon(int count, int size)
        {
            // Each row is one filter byte (left at 0, meaning no filter) followed by size*4 RGBA
            // bytes; for size 16 that is 65 bytes per row and 1040 in total, and untouched bytes
            // stay fully transparent.
            var raw = new byte[size * (size * 4 + 1)];
            float r = size / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Tests the pixel centre, not its corner, against a circle of radius size/2
                    // centred in the image.
                    float dx = x + 0.5f - r, dy = y + 0.5f - r;
                    if (count <= 0 || dx * dx + dy * dy > r * r)
                        continue;
                    // Skips the row's filter byte; for size 16, pixel (3,2) starts at 2*65+1+12 =
                    // 143.
                    int i = y * (size * 4 + 1) + 1 + x * 4;
                    raw[i] = 0xF5; raw[i + 1] = 0x6C; raw[i + 2] = 0x6C; raw[i + 3] = 0xFF;
                }
            }
            var ms = new MemoryStream();
            ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            WriteInt(header, 0, size);
            WriteInt(header, 4, size);
            // Bit depth 8 and colour type 6 (RGBA) match the 4-byte pixels; the compression,
            // filter and interlace bytes stay 0.
            header[8] = 8; header[9] = 6;
            Chunk(ms, "IHDR", header);
            var data = new MemoryStream();
            // The stream is left open and disposed before ToArray, so all compressed bytes are
            // flushed into data first.
            using (var z = new ZLibStream(data, CompressionLevel.Optimal, true))
                z.Write(raw);
            Chunk(ms, "IDAT", data.ToArray());
            Chunk(ms, "IEND", Array.Empty<byte>());
            return new CPF.Drawing.Image(ms.ToArray());
        }

        static void WriteInt(byte[] b, int offset, int v)
        {
            b[offset] = (byte)(v >> 24); b[offset + 1] = (byte)(v >> 16); b[offset + 2] = (byte)(v >> 8); b[offset + 3] = (byte)v;
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            WriteInt(head, 0, data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head);
            s.Write(data);
            // Standard reflected CRC-32 over the chunk type and data but not the length, completed
            // by complementing the result.
            uint crc = 0xFFFFFFFF;
            foreach (var b in head[4..].Concat(data))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            var tail = new byte[4];
            WriteInt(tail, 0, (int)~crc);
            s.Write(tail);
        }
    }
}
