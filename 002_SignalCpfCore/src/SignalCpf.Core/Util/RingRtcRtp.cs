/*
 * Writes and reads RTP packets. Build always emits version 2 with no padding, extension or CSRCs,
 * so its header is exactly 12 bytes. TryGetPayload accepts any version 2 packet: it skips CSRCs
 * and an extension header, trims padding, and copies the payload out.
 */
using System.Buffers.Binary;

namespace SignalCpf.Core.Util;

/// <summary>RTP（RFC 3550）包：12 字节固定头，无 CSRC 时写出；读取时跳过 CSRC、扩展头与填充。</summary>
public static class RingRtcRtp
{
    public const int HeaderSize = 12;

    public static byte[] Build(ushort sequence, uint timestamp, uint ssrc, byte payloadType, ReadOnlySpan<byte> payload, bool marker)
    {
        var packet = new byte[HeaderSize + payload.Length];
        // 0x80 means version 2 with the padding bit, extension bit and CSRC count all zero.
        packet[0] = 0x80;
        packet[1] = (byte)((marker ? 0x80 : 0) | (payloadType & 0x7F));
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), sequence);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), timestamp);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), ssrc);
        payload.CopyTo(packet.AsSpan(HeaderSize));
        return packet;
    }

    public static bool TryGetPayload(byte[]? packet, out byte payloadType, out uint ssrc, out bool marker, out byte[] payload)
    {
        payloadType = 0; ssrc = 0; marker = false; payload = [];
        if (packet == null || packet.Length < HeaderSize || packet[0] >> 6 != 2) return false;
        // Each CSRC adds 4 bytes, so a first byte of 0x82 puts the payload at 12 + 2·4 = 20.
        var offset = HeaderSize + (packet[0] & 0x0F) * 4;
        if ((packet[0] & 0x10) != 0)
        {
            if (packet.Length < offset + 4) return false;
            // The extension is a 4-byte header plus a length counted in 32-bit words, read from
            // the header's second half.
            offset += 4 + BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(offset + 2)) * 4;
        }
        var end = packet.Length;
        // With the padding bit set, the last byte gives the number of bytes to trim from the end.
        if ((packet[0] & 0x20) != 0 && end > 0) end -= packet[end - 1];
        // A header or padding that overruns the packet rejects it.
        if (offset > end) return false;
        payloadType = (byte)(packet[1] & 0x7F);
        marker = (packet[1] & 0x80) != 0;
        ssrc = BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(8));
        payload = packet.AsSpan(offset, end - offset).ToArray();
        return true;
    }
}
