/*
 * One direction of SRTP over RTP packets. The constructor derives three session values from the
 * master key and salt once. ProtectRtp and TryUnprotectRtp then build a 48-bit packet index from a
 * per-ssrc rollover counter (ROC) and the sequence number. They run AES counter mode over the
 * payload and an HMAC-SHA1 tag over header, payload and ROC. Send and receive state sit in
 * separate dictionaries, both guarded by _gate.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace SignalCpf.Core.Util;

/// <summary>
/// 一个方向的 SRTP（RFC 3711）：AES-CM 加密（主密钥 16 字节为 AES-128，32 字节为 AES-256）与 HMAC-SHA1 的
/// 80 位认证标签。会话密钥由主密钥、主盐经 AES-CM 的 KDF 派生（密钥派生率 0）；协商出的 12 字节主盐补零到 112 位。
/// 每个 ssrc 各自跟踪翻转计数（ROC）。
/// </summary>
public sealed class RingRtcSrtpContext
{
    public const int TagSize = 10;
    private const int SessionSaltSize = 14;

    private readonly object _gate = new();
    private readonly Aes _aes;
    private readonly byte[] _authKey;
    private readonly byte[] _sessionSalt;
    /// <summary>
    /// Per ssrc, the last or highest sequence seen and its ROC; an ssrc with no entry starts at ROC
    /// 0.
    /// </summary>
    private readonly Dictionary<uint, (ushort LastSeq, uint Roc)> _send = new(), _recv = new();

    public RingRtcSrtpContext(byte[] masterKey, byte[] masterSalt)
    {
        if (masterKey is not { Length: 16 or 32 }) throw new ArgumentException("SRTP 主密钥须为 16 或 32 字节", nameof(masterKey));
        if (masterSalt is not { Length: > 0 and <= SessionSaltSize }) throw new ArgumentException("SRTP 主盐过长或为空", nameof(masterSalt));
        // Shorter salts are zero-padded to 14 bytes, so a 12-byte salt gains two trailing zeros.
        var salt = new byte[SessionSaltSize];
        masterSalt.CopyTo(salt, 0);
        using var master = Aes.Create();
        master.Key = masterKey;
        _aes = Aes.Create();
        // Labels 0, 1 and 2 derive the cipher key (same length as the master key), the 20-byte
        // auth key and the 14-byte session salt.
        _aes.Key = Derive(master, salt, 0, masterKey.Length);
        _authKey = Derive(master, salt, 1, 20);
        _sessionSalt = Derive(master, salt, 2, SessionSaltSize);
    }

    /// <summary>加密 RTP 载荷并附上认证标签；头部保持明文。</summary>
    public byte[] ProtectRtp(byte[] rtp)
    {
        var headerLength = HeaderLength(rtp);
        if (headerLength < 0) throw new ArgumentException("不是 RTP 包", nameof(rtp));
        var seq = BinaryPrimitives.ReadUInt16BigEndian(rtp.AsSpan(2));
        var ssrc = BinaryPrimitives.ReadUInt32BigEndian(rtp.AsSpan(8));
        var packet = new byte[rtp.Length + TagSize];
        rtp.CopyTo(packet, 0);
        lock (_gate)
        {
            uint roc = 0;
            if (_send.TryGetValue(ssrc, out var last))
            {
                roc = last.Roc;
                // ROC advances when the sequence drops by more than half its range, for example
                // from 65535 to 2.
                if (seq < last.LastSeq && last.LastSeq - seq > 0x8000) roc++;
            }
            // The entry is overwritten on every send, so the next wrap is measured from this
            // packet.
            _send[ssrc] = (seq, roc);
            Transform(packet.AsSpan(headerLength, rtp.Length - headerLength), ssrc, ((ulong)roc << 16) | seq);
            // The tag is computed after Transform because it covers the encrypted payload.
            Tag(packet.AsSpan(0, rtp.Length), roc).CopyTo(packet.AsSpan(rtp.Length));
        }
        return packet;
    }

    /// <summary>验证标签并解密；标签不符、过短或不是 RTP 时返回 false。</summary>
    public bool TryUnprotectRtp(byte[]? packet, out byte[]? rtp)
    {
        rtp = null;
        if (packet == null || packet.Length < RingRtcRtp.HeaderSize + TagSize) return false;
        var length = packet.Length - TagSize;
        var headerLength = HeaderLength(packet.AsSpan(0, length));
        if (headerLength < 0) return false;
        var seq = BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(2));
        var ssrc = BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(8));
        lock (_gate)
        {
            // RFC 3711 3.3.1：按上次收到的序号估计本包的 ROC
            uint roc = 0;
            var known = _recv.TryGetValue(ssrc, out var last);
            if (known)
            {
                roc = last.Roc;
                // If the last sequence was in the lower half, a far higher one is a late packet
                // from before the wrap, so ROC goes down by one. If it was in the upper half, a
                // far lower one follows a wrap, so ROC goes up by one. For example, last 65000 and
                // seq 10 give ROC + 1.
                if (last.LastSeq < 0x8000) { if (seq - last.LastSeq > 0x8000 && roc > 0) roc--; }
                else if (last.LastSeq - 0x8000 > seq) roc++;
            }
            // The tag is compared in constant time before any decryption, and a mismatch leaves
            // the receive state unchanged.
            if (!CryptographicOperations.FixedTimeEquals(Tag(packet.AsSpan(0, length), roc), packet.AsSpan(length, TagSize))) return false;
            var result = packet.AsSpan(0, length).ToArray();
            Transform(result.AsSpan(headerLength), ssrc, ((ulong)roc << 16) | seq);
            // State only moves forward to a higher index, so a late packet does not pull the ROC
            // estimate back.
            if (!known || ((ulong)roc << 16 | seq) > ((ulong)last.Roc << 16 | last.LastSeq)) _recv[ssrc] = (seq, roc);
            rtp = result;
            return true;
        }
    }

    /// <summary>
    /// Returns the full header length including CSRCs and extension, or -1 if the packet is too
    /// short, not version 2, or overrun.
    /// </summary>
    private static int HeaderLength(ReadOnlySpan<byte> rtp)
    {
        if (rtp.Length < RingRtcRtp.HeaderSize || rtp[0] >> 6 != 2) return -1;
        var length = RingRtcRtp.HeaderSize + (rtp[0] & 0x0F) * 4;
        if ((rtp[0] & 0x10) != 0)
        {
            if (rtp.Length < length + 4) return -1;
            length += 4 + BinaryPrimitives.ReadUInt16BigEndian(rtp[(length + 2)..]) * 4;
        }
        return length <= rtp.Length ? length : -1;
    }

    /// <summary>AES-CM：IV = 会话盐·2^16 ⊕ ssrc·2^64 ⊕ 包序号·2^16，每块低 16 位加一。</summary>
    private void Transform(Span<byte> data, uint ssrc, ulong index)
    {
        if (data.IsEmpty) return;
        var iv = new byte[16];
        _sessionSalt.CopyTo(iv, 0);
        Span<byte> tmp = stackalloc byte[8];
        BinaryPrimitives.WriteUInt32BigEndian(tmp, ssrc);
        for (var i = 0; i < 4; i++) iv[4 + i] ^= tmp[i];
        // The index is shifted left 16 bits so it XORs into IV bytes 8 to 13, leaving the last two
        // bytes as the block counter.
        BinaryPrimitives.WriteUInt64BigEndian(tmp, index << 16);
        for (var i = 0; i < 8; i++) iv[8 + i] ^= tmp[i];
        Xor(_aes, iv, data);
    }

    private byte[] Tag(ReadOnlySpan<byte> authenticated, uint roc)
    {
        var data = new byte[authenticated.Length + 4];
        authenticated.CopyTo(data);
        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(authenticated.Length), roc);
        return HMACSHA1.HashData(_authKey, data).AsSpan(0, TagSize).ToArray();
    }

    private static byte[] Derive(Aes master, byte[] salt, byte label, int length)
    {
        var iv = new byte[16];
        salt.CopyTo(iv, 0);
        // The label lands in byte 7, which with a derivation rate of 0 is where the label goes in
        // the key-derivation IV.
        iv[7] ^= label;
        var key = new byte[length];
        Xor(master, iv, key);
        return key;
    }

    /// <summary>计数器块（IV，低 16 位逐块加一）经 AES-ECB 得密钥流，与数据异或。</summary>
    private static void Xor(Aes aes, byte[] iv, Span<byte> data)
    {
        // All counter blocks are encrypted in one ECB call; when data is not a multiple of 16,
        // only a prefix of the last keystream block is used.
        var blocks = (data.Length + 15) / 16;
        var counters = new byte[blocks * 16];
        var start = BinaryPrimitives.ReadUInt16BigEndian(iv.AsSpan(14));
        for (var b = 0; b < blocks; b++)
        {
            iv.AsSpan(0, 14).CopyTo(counters.AsSpan(b * 16));
            // The ushort cast lets the 16-bit block counter wrap instead of carrying into the salt
            // bytes.
            BinaryPrimitives.WriteUInt16BigEndian(counters.AsSpan(b * 16 + 14), (ushort)(start + b));
        }
        var stream = aes.EncryptEcb(counters, PaddingMode.None);
        for (var i = 0; i < data.Length; i++) data[i] ^= stream[i];
    }
}
