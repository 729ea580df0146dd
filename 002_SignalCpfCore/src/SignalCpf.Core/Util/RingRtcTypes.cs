using System.Buffers.Binary;
using System.Security.Cryptography;

namespace SignalCpf.Core.Util;

/// <summary>
/// One outgoing RingRTC signalling message. <see cref="Opaque"/>/<see cref="IceOpaques"/> are byte blobs
/// carried verbatim to the peer, and <see cref="OfferType"/>/<see cref="HangupType"/>/<see cref="Broadcast"/>
/// are the small fields passed alongside them. Equality is the record default, so the array members compare
/// by reference.
/// </summary>
public sealed record RingRtcSignal(
    RingRtcSignalKind Kind,
    string RemoteUserId,
    int RemoteDeviceId,
    ulong CallId,
    bool Broadcast,
    byte[]? Opaque = null,
    IReadOnlyList<byte[]>? IceOpaques = null,
    int OfferType = 0,
    int HangupType = 0);

/// <summary>
/// A call id's two 32-bit halves packed into one 64-bit value (high half high, low half low).
/// </summary>
public static class RingRtcCallId
{
    /// <summary><c>(u64 high &lt;&lt; 32) | u64 low</c>. Both halves are widened through uint first so a
    /// negative low half can't sign-extend into the high bits.</summary>
    public static ulong Join(int high, int low) => ((ulong)(uint)high << 32) | (uint)low;

    /// <summary>High &lt;- top 32 bits reinterpreted signed, low &lt;- bottom 32 bits reinterpreted signed.</summary>
    public static (int High, int Low) Split(ulong id) => ((int)(id >> 32), (int)id);
}

/// <summary>
/// RingRTC's per-call frame-crypto primitives: HKDF-SHA-256 key derivation, AES-256 in a counter mode built
/// from single ECB block encryptions, and a truncated HMAC-SHA256 tag appended in a footer.
/// </summary>
public static class RingRtcFrameCrypto
{
    /// <summary>The per-call frame-crypto root secret is 32 bytes.</summary>
    public const int SecretLength = 32;
    /// <summary>Truncated prefix of HMAC-SHA256.</summary>
    public const int MacLength = 16;
    /// <summary>Footer is exactly 1 (ratchet) + 4 (counter, big-endian) + <see cref="MacLength"/> bytes =
    /// 21 bytes, always appended after the encrypted plaintext.</summary>
    public const int FooterLength = 1 + 4 + MacLength;

    /// <summary>The first frame counter value.</summary>
    public const uint FirstFrameCounter = 1u;

    /// <summary>Encrypt one plaintext payload under <paramref name="secret"/> with
    /// <paramref name="ratchet"/> and counter <paramref name="frameCounter"/>, returning ciphertext+footer.</summary>
    public static byte[] Encrypt(ReadOnlySpan<byte> secret, byte ratchet, uint frameCounter, ReadOnlySpan<byte> plaintext)
    {
        // The IV, and so the keystream, depends only on frameCounter. Each frame under one secret
        // therefore needs a distinct counter.
        var (aesKey, hmacKey) = DeriveKeys(secret);
        byte[] iv = FrameIv(frameCounter);
        byte[] cipher = Aes256Ctr64Be(aesKey, iv, plaintext);
        byte[] mac = ComputeMac(hmacKey, iv, cipher);

        // Counter mode adds no padding, so a 100-byte plaintext gives a 121-byte frame.
        var frame = new byte[cipher.Length + FooterLength];
        cipher.CopyTo(frame, 0);
        var footer = frame.AsSpan(cipher.Length);
        footer[0] = ratchet;                                          // ratchet is not encrypted
        BinaryPrimitives.WriteUInt32BigEndian(footer.Slice(1, 4), frameCounter);
        mac.CopyTo(footer.Slice(5));
        return frame;
    }

    /// <summary>Decrypt one ciphertext+footer frame under <paramref name="secret"/>. Returns the plaintext and
    /// the footer's ratchet/counter fields. A too-short frame or a MAC-tag mismatch surfaces as <c>false</c>
    /// rather than a thrown exception.</summary>
    public static bool TryDecrypt(ReadOnlySpan<byte> secret, ReadOnlySpan<byte> frame, out byte[] plaintext, out byte ratchet, out uint frameCounter)
    {
        plaintext = [];
        ratchet = 0;
        frameCounter = 0;
        // A frame of exactly 21 bytes has an empty ciphertext. Its tag is still checked and the
        // plaintext is empty.
        if (frame.Length < FooterLength) return false;

        int cipherLen = frame.Length - FooterLength;
        var body = frame[..cipherLen];
        var footer = frame[cipherLen..];
        ratchet = footer[0];
        frameCounter = BinaryPrimitives.ReadUInt32BigEndian(footer.Slice(1, 4));
        var mac = footer.Slice(5);

        var (aesKey, hmacKey) = DeriveKeys(secret);
        byte[] iv = FrameIv(frameCounter);
        byte[] expectedMac = ComputeMac(hmacKey, iv, body);
        // The tag is checked before any decryption, so a tampered frame never yields plaintext.
        // The fixed-time comparison keeps timing from showing how many leading bytes matched.
        if (!CryptographicOperations.FixedTimeEquals(expectedMac, mac)) return false;

        // On a false return, ratchet and frameCounter already hold the footer values, while
        // plaintext stays empty.
        plaintext = Aes256Ctr64Be(aesKey, iv, body);
        return true;
    }

    /// <summary>Secret ratchet: HKDF-SHA-256 of the previous secret under the <c>"RingRTC Ratchet"</c> label.</summary>
    public static byte[] Ratchet(ReadOnlySpan<byte> secret) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, secret.ToArray(), SecretLength, salt: null, info: RatchetInfo);

    /// <summary>Derive the AES and HMAC keys from <paramref name="secret"/>.</summary>
    public static (byte[] AesKey, byte[] HmacKey) DeriveKeys(ReadOnlySpan<byte> secret)
    {
        // The same input key material feeds both derivations. Only the info label separates the
        // AES key from the HMAC key.
        byte[] ikm = secret.ToArray();
        byte[] aesKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, SecretLength, salt: null, info: AesInfo);
        byte[] hmacKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, SecretLength, salt: null, info: HmacInfo);
        return (aesKey, hmacKey);
    }

    /// <summary>Frame-counter-derived CTR IV: the first 8 bytes hold the counter big-endian, the last 8 bytes
    /// start at zero and are incremented by <see cref="Aes256Ctr64Be"/> per block.</summary>
    public static byte[] FrameIv(uint frameCounter)
    {
        var iv = new byte[16];
        // The uint is widened to 64 bits, so iv[0..4] are always zero. Counter 1 sets only iv[7]
        // to 1.
        BinaryPrimitives.WriteUInt64BigEndian(iv, frameCounter);   // iv[0..8] = counter BE, iv[8..16] = 0
        return iv;
    }

    /// <summary>HMAC-SHA256(hmacKey, iv ‖ u32be(len(cipher)) ‖ cipher ‖ 4 zero bytes)[0..16].</summary>
    private static byte[] ComputeMac(ReadOnlySpan<byte> hmacKey, ReadOnlySpan<byte> iv, ReadOnlySpan<byte> cipher)
    {
        // The layout is 16 IV bytes, a 4-byte length, the ciphertext, then 4 trailing bytes left
        // zero by the new array. A 10-byte ciphertext gives 34 bytes.
        var data = new byte[16 + 4 + cipher.Length + 4];
        iv.CopyTo(data);
        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(16, 4), (uint)cipher.Length);
        cipher.CopyTo(data.AsSpan(20));
        return HMACSHA256.HashData(hmacKey, data).AsSpan(0, MacLength).ToArray();
    }

    /// <summary>AES-256 counter mode: per 16-byte block, encrypt the current counter block with AES-256-ECB,
    /// XOR the keystream with up to 16 data bytes, then increment the low 8 bytes of the counter block
    /// (<c>bytes[8..16]</c>, big-endian) by 1 with carry, never touching bytes 0-7. Encryption and decryption
    /// are the same operation.</summary>
    private static byte[] Aes256Ctr64Be(byte[] key, ReadOnlySpan<byte> iv, ReadOnlySpan<byte> data)
    {
        // Empty input returns at once, before any AES object is created.
        if (data.Length == 0) return [];
        using var aes = Aes.Create();
        aes.Key = key;
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        using var enc = aes.CreateEncryptor();

        // The counter block is copied because it is incremented per block. The caller's IV array
        // stays unchanged, which Encrypt relies on when it passes the same IV to ComputeMac
        // afterwards.
        var ivBytes = iv.ToArray();
        var keystream = new byte[16];
        var result = new byte[data.Length];
        int offset = 0;
        while (offset < data.Length)
        {
            enc.TransformBlock(ivBytes, 0, 16, keystream, 0);
            // A final partial block uses only the first blockLen keystream bytes, so data need not
            // be a multiple of 16.
            int blockLen = Math.Min(16, data.Length - offset);
            for (int i = 0; i < blockLen; i++)
                result[offset + i] = (byte)(data[offset + i] ^ keystream[i]);
            offset += blockLen;

            // Only iv[8..16] counts blocks. For example, 00..00FF becomes 00..0100. The
            // frame-counter half in iv[0..8] is never carried into, even on wrap.
            for (int i = 15; i >= 8; i--)
                if (++ivBytes[i] != 0) break;                          // carry the +1 up iv[8..16], wrapping propagates no further
        }
        return result;
    }

    /// <summary>HKDF info labels for the ratchet, AES key and HMAC key derivations.</summary>
    private static readonly byte[] RatchetInfo = "RingRTC Ratchet"u8.ToArray();
    private static readonly byte[] AesInfo = "RingRTC AES Key"u8.ToArray();
    private static readonly byte[] HmacInfo = "RingRTC HMAC Key"u8.ToArray();
}
