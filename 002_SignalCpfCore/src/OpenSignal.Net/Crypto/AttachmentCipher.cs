/*
 * Produces and checks the blob layout IV, AES-CBC body, HMAC-SHA256 over both. Encrypt draws fresh
 * 64-byte key material, zero-pads the plaintext to a size bucket and calls Seal. It returns the
 * key, digest and true length that Decrypt later needs to verify the blob and cut off the padding.
 * Seal can also be called directly without padding.
 */
using System.Security.Cryptography;

namespace SignalCpf.Net.Crypto;

/// <summary>
/// Signal 附件加密：64 字节密钥材料 = AES-256 密钥 ‖ HMAC-SHA256 密钥；
/// 密文 = IV(16) ‖ AES-CBC/PKCS7(补齐后的明文) ‖ HMAC(IV ‖ 密文)(32)；摘要 = SHA-256(整个密文)。
/// 明文先用 0 补到分档长度（1.05 的幂，至少 541），真实长度由指针的 size 给出。
/// </summary>
public static class AttachmentCipher
{
    public sealed record EncryptedAttachment(byte[] Ciphertext, byte[] KeyMaterial, byte[] Digest, uint PlaintextLength);

    public static EncryptedAttachment Encrypt(byte[] plaintext)
    {
        var keyMaterial = RandomNumberGenerator.GetBytes(64);
        var padded = new byte[PaddedSize(plaintext.Length)];
        plaintext.CopyTo(padded, 0);
        var ciphertext = Seal(padded, keyMaterial);
        return new EncryptedAttachment(ciphertext, keyMaterial, SHA256.HashData(ciphertext), (uint)plaintext.Length);
    }

    /// <summary>
    /// 校验 MAC（给了摘要时也校验摘要）后解密；<paramref name="plaintextLength"/> 给出时截去补齐。
    /// 校验不过抛 <see cref="InvalidOperationException"/>。
    /// </summary>
    public static byte[] Decrypt(byte[] blob, byte[] keyMaterial, uint? plaintextLength, byte[]? digest = null)
    {
        if (keyMaterial.Length != 64)
            throw new InvalidOperationException("附件密钥应为 64 字节。");
        // The shortest valid blob is 64 bytes: a 16-byte IV, one PKCS7 block (even empty input
        // pads to a full block) and the 32-byte MAC.
        if (blob.Length < 16 + 16 + 32)
            throw new InvalidOperationException("附件密文太短。");
        if (digest is { Length: > 0 } && !CryptographicOperations.FixedTimeEquals(SHA256.HashData(blob), digest))
            throw new InvalidOperationException("附件摘要不符。");
        var body = blob.AsSpan(0, blob.Length - 32);
        // As in Seal, bytes 32..63 of the key material key the MAC and bytes 0..31 key AES. The
        // MAC covers everything but the last 32 bytes, while the digest covers the whole blob.
        var mac = HMACSHA256.HashData(keyMaterial.AsSpan(32, 32), body);
        if (!CryptographicOperations.FixedTimeEquals(mac, blob.AsSpan(blob.Length - 32)))
            throw new InvalidOperationException("附件 MAC 不符。");

        using var aes = Aes.Create();
        aes.Key = keyMaterial[..32];
        var plain = aes.DecryptCbc(body[16..], body[..16], PaddingMode.PKCS7);
        // A given length larger than the decrypted data is ignored, and the padded plaintext is
        // returned whole.
        return plaintextLength is uint n && n <= plain.Length ? plain[..(int)n] : plain;
    }

    /// <summary>用给定密钥材料加密（不补齐）：IV ‖ AES-CBC ‖ HMAC。</summary>
    public static byte[] Seal(byte[] plaintext, byte[] keyMaterial)
    {
        using var aes = Aes.Create();
        aes.Key = keyMaterial[..32];
        var iv = RandomNumberGenerator.GetBytes(16);
        var ct = aes.EncryptCbc(plaintext, iv, PaddingMode.PKCS7);
        var body = new byte[16 + ct.Length];
        iv.CopyTo(body, 0);
        ct.CopyTo(body, 16);
        var mac = HMACSHA256.HashData(keyMaterial.AsSpan(32, 32), body);
        return [.. body, .. mac];
    }

    /// <summary>
    /// Rounds up to a whole power of 1.05, floored, but never below 541. For example, 1000 bytes
    /// gives ceil(141.58) = 142 and 1.05^142 ≈ 1020.66, so 1020 bytes. A size of 0 is treated as 1
    /// and becomes 541.
    /// </summary>
    private static int PaddedSize(int size) =>
        Math.Max(541, (int)Math.Floor(Math.Pow(1.05, Math.Ceiling(Math.Log(Math.Max(size, 1)) / Math.Log(1.05)))));
}
