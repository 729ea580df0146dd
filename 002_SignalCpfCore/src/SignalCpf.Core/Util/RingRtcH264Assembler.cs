/*
 * Turns H.264 RTP payloads into Annex-B access units, and Annex-B frames back into RTP payloads.
 * Add sends each payload through AppendPacket, which writes NAL units into _au, each after a
 * four-byte start code. FU-A fragments are first rebuilt in _fu and moved into _au when their end
 * fragment arrives. FinishAu hands over and clears the buffered unit when the timestamp changes or
 * the marker bit is seen, so one instance serves one stream in packet order. Packetize uses
 * SplitNals and emits single-NAL or FU-A payloads.
 */
using System.IO;

namespace SignalCpf.Core.Util;

/// <summary>Reassembles RingRTC RTP packets into Annex-B access units; packetizes Annex-B for RingRTC.</summary>
public sealed class RingRtcH264Assembler
{
    const byte StapA = 24;
    const byte FuA = 28;

    /// <summary>
    /// Holds the Annex-B bytes of the unit being built, while _fu holds one FU-A NAL, including its
    /// rebuilt header byte, until its end fragment arrives.
    /// </summary>
    readonly MemoryStream _au = new();
    readonly MemoryStream _fu = new();
    uint _ts;
    bool _hasTs;

    /// <summary>Append one RTP payload. Returns true when a complete access unit was produced (marker bit seen).</summary>
    public bool Add(ReadOnlySpan<byte> payload, uint timestamp, bool marker, out byte[]? accessUnit)
    {
        accessUnit = null;
        if (payload.IsEmpty) return false;

        // A new timestamp closes the previous unit even if its marker packet was lost.
        if (_hasTs && timestamp != _ts)
        {
            accessUnit = FinishAu();
            _hasTs = false;
        }
        _ts = timestamp;
        _hasTs = true;

        // On a malformed STAP-A, any NAL units it already wrote stay in _au, and only the fragment
        // buffer is dropped.
        if (!AppendPacket(payload))
        {
            _fu.SetLength(0);
            return accessUnit is { Length: > 0 };
        }

        byte[]? partial = null;
        if (marker) partial = FinishAu();
        if (partial is { Length: > 0 })
        {
            if (accessUnit is null) accessUnit = partial;
            else
            {
                // When a timestamp change and a marker arrive in the same call, both units come
                // back as one concatenated array.
                var merged = new byte[accessUnit.Length + partial.Length];
                Buffer.BlockCopy(accessUnit, 0, merged, 0, accessUnit.Length);
                Buffer.BlockCopy(partial, 0, merged, accessUnit.Length, partial.Length);
                accessUnit = merged;
            }
        }
        return accessUnit is { Length: > 0 };
    }

    /// <summary>Packetize one Annex-B encoded frame into RTP H264 payloads (single NAL or FU-A).</summary>
    public static List<(byte[] Payload, bool Marker)> Packetize(ReadOnlySpan<byte> annexB, int mtu = 1200)
    {
        var list = new List<(byte[], bool)>();
        if (annexB.IsEmpty) return list;

        foreach (var nalMem in SplitNals(annexB))
        {
            var nal = nalMem.Span;
            if (nal.Length == 0) continue;

            if (nal.Length <= mtu)
            {
                list.Add((nal.ToArray(), false));
                continue;
            }

            // The indicator keeps the F and NRI bits and sets type 28. The header keeps the
            // original type, and the original header byte is dropped by starting at offset 1. With
            // mtu 1200 and a 3000-byte NAL, the 2999 remaining bytes go out as fragments of 1198,
            // 1198 and 603 bytes.
            byte indicator = (byte)((nal[0] & 0xE0) | FuA);
            byte header = (byte)(nal[0] & 0x1F);
            int off = 1;
            bool first = true;
            while (off < nal.Length)
            {
                int chunk = Math.Min(mtu - 2, nal.Length - off);
                bool last = off + chunk >= nal.Length;
                var frag = new byte[2 + chunk];
                frag[0] = indicator;
                frag[1] = (byte)(header | (first ? 0x80 : 0x00) | (last ? 0x40 : 0x00));
                nal.Slice(off, chunk).CopyTo(frag.AsSpan(2));
                list.Add((frag, false));
                off += chunk;
                first = false;
            }
        }

        if (list.Count > 0)
        {
            // Only the frame's final payload carries the marker.
            var (p, _) = list[^1];
            list[^1] = (p, true);
        }

        return list;
    }

    bool AppendPacket(ReadOnlySpan<byte> payload)
    {
        byte nalType = (byte)(payload[0] & 0x1F);
        // Types 1 to 23 are single NAL packets. Any other type not handled below is ignored but
        // counts as success.
        if (nalType is >= 1 and <= 23)
        {
            WriteStartCode();
            _au.Write(payload);
            return true;
        }
        if (nalType == StapA) return AppendStapA(payload);
        if (nalType == FuA) return AppendFuA(payload);
        return true;
    }

    bool AppendStapA(ReadOnlySpan<byte> payload)
    {
        int pos = 1;
        while (pos + 2 <= payload.Length)
        {
            // Each aggregated NAL has a 16-bit big-endian length prefix. A zero length, or a
            // length that overruns the payload, aborts.
            int len = (payload[pos] << 8) | payload[pos + 1];
            pos += 2;
            if (len <= 0 || pos + len > payload.Length) return false;
            WriteStartCode();
            _au.Write(payload.Slice(pos, len));
            pos += len;
        }
        return true;
    }

    bool AppendFuA(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 2) return false;
        byte indicator = payload[0];
        byte header = payload[1];
        bool start = (header & 0x80) != 0;
        bool end = (header & 0x40) != 0;

        if (start)
        {
            _fu.SetLength(0);
            // Rebuilds the original NAL header from the indicator's F/NRI bits and the header's
            // type bits.
            _fu.WriteByte((byte)((indicator & 0xE0) | (header & 0x1F)));
        }
        else if (_fu.Length == 0) return true; // lost start; skip

        if (payload.Length > 2) _fu.Write(payload.Slice(2));
        if (!end) return true;

        WriteStartCode();
        _fu.Position = 0;
        _fu.CopyTo(_au);
        _fu.SetLength(0);
        return true;
    }

    byte[]? FinishAu()
    {
        _fu.SetLength(0);
        if (_au.Length == 0) return null;
        var result = _au.ToArray();
        _au.SetLength(0);
        // Clearing this lets the next packet start a new unit without a timestamp comparison
        // triggering another finish.
        _hasTs = false;
        return result;
    }

    void WriteStartCode()
    {
        _au.WriteByte(0x00); _au.WriteByte(0x00); _au.WriteByte(0x00); _au.WriteByte(0x01);
    }

    internal static List<ReadOnlyMemory<byte>> SplitNals(ReadOnlySpan<byte> annexB)
    {
        var list = new List<ReadOnlyMemory<byte>>();
        // Copied to an array so that the returned slices can be ReadOnlyMemory. Bytes before the
        // first start code are discarded.
        var arr = annexB.ToArray();
        int i = 0, first = -1;
        while (i < arr.Length)
        {
            int codeLen = StartCodeLen(arr, i);
            if (codeLen == 0) { i++; continue; }
            if (first >= 0 && i > first) list.Add(arr.AsMemory(first, i - first));
            i += codeLen;
            first = i;
        }
        if (first >= 0 && first < arr.Length) list.Add(arr.AsMemory(first, arr.Length - first));
        return list;
    }

    static int StartCodeLen(byte[] data, int i)
    {
        // At 00 00 00 01, the three-byte test fails because the third byte is 0, so the four-byte
        // form matches. A start code with no byte after it is not recognized.
        if (i + 3 < data.Length && data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1) return 3;
        if (i + 4 < data.Length && data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 0 && data[i + 3] == 1) return 4;
        return 0;
    }
}
