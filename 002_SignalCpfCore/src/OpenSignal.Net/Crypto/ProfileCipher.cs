/*
 * Seals profile fields with AES-GCM as nonce, ciphertext, 16-byte tag, using a random 12-byte
 * nonce on each call. TryDecrypt reads the same layout and returns null rather than throwing when
 * the key length, blob size or tag is wrong.
 */
using System.Security.Cryptography;

namespace SignalCpf.Net.Crypto;

/// <summary>
/// 资料字段与头像的加密：AES-256-GCM，密钥为 32 字节 profile key；nonce(12) ‖ 密文 ‖ tag(16)。
/// 文本字段先用 0 补到固定长度（名字 "given\0family"），解密后去掉尾部的 0。
/// </summary>
public static class ProfileCipher
{
    public static byte[] Encrypt(byte[] profileKey, byte[] plaintext, int paddedLength = 0)
    {
        // Zero-pads up to paddedLength. Longer plaintext is kept whole, so the default of 0 means
        // no padding.
        var padded = new byte[Math.Max(paddedLength, plaintext.Length)];
        plaintext.CopyTo(padded, 0);
        var blob = new byte[12 + padded.Length + 16];
        RandomNumberGenerator.Fill(blob.AsSpan(0, 12));
        using var aes = new AesGcm(profileKey, 16);
        aes.Encrypt(blob.AsSpan(0, 12), padded, blob.AsSpan(12, padded.Length), blob.AsSpan(12 + padded.Length));
        return blob;
    }

    /// <summary>解密；密钥不对或数据坏了返回 null。</summary>
    public static byte[]? TryDecrypt(byte[] profileKey, byte[] blob)
    {
        // 28 bytes is the 12-byte nonce plus the 16-byte tag, so a 28-byte blob decrypts to an
        // empty array.
        if (profileKey.Length != 32 || blob.Length < 28) return null;
        var plain = new byte[blob.Length - 28];
        try
        {
            using var aes = new AesGcm(profileKey, 16);
            aes.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(12, plain.Length), blob.AsSpan(blob.Length - 16), plain);
            return plain;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}
