/*
 * Recovers an SVR master key by trying three readings in order. Exactly 32 bytes are taken as the
 * key itself. Text of the entropy-pool length that validates yields a derived key plus the pool
 * string. Otherwise the data is AES-GCM decrypted with the 32-byte encryption key and the
 * plaintext is read the same way. Only a recovered pool fills AccountEntropyPool, and every failed
 * path ends in InvalidOperationException.
 */
using System.Security.Cryptography;
using System.Text;
using SignalCpf.Core.Compat;
using SignalCpf.Protocol.Crypto;

namespace SignalCpf.LibSignal;

/// <summary>
/// 还原 SVR 主密钥：优先使用服务端返回的原始 32-byte，其次按 AEP 文本解码，
/// 最后用 encryptionKey 走 AES-GCM 解密。
/// </summary>
public static class SvrSecret
{
    public sealed record Unwrapped(byte[] MasterKey, string? AccountEntropyPool);

    public static Unwrapped Unwrap(byte[] data, byte[] encryptionKey)
    {
        if (data.Length == 32)
            return new Unwrapped(data, null);

        if (TryAsciiAep(data, out var key, out var aep1))
            return new Unwrapped(key, aep1);

        // 29 bytes is the minimum: a 12-byte IV, at least one cipher byte and a 16-byte tag. For
        // example, 60 bytes give a 32-byte cipher starting at offset 12.
        if (data.Length >= 12 + 16 + 1 && encryptionKey.Length == 32)
        {
            try
            {
                // 格式 iv[12] || cipher[...] || tag[16]
                var iv = data.AsSpan(0, 12);
                var tag = data.AsSpan(data.Length - 16, 16);
                var cipher = data.AsSpan(12, data.Length - 28);
                var plain = new byte[cipher.Length];
                using var aes = AesGcmCompat.Create(encryptionKey.AsSpan(), 16);
                aes.Decrypt(iv, cipher, tag, plain);

                if (TryAsciiAep(plain, out var key2, out var aep2))
                    return new Unwrapped(key2, aep2);
                if (plain.Length == 32)
                    return new Unwrapped(plain, null);
                // Longer plaintext keeps its first 32 bytes; shorter plaintext that is not a pool
                // falls through to the exception.
                if (plain.Length >= 32)
                    return new Unwrapped(plain[..32], null);
            }
            catch (CryptographicException) { /* fallthrough */ }
        }

        throw new InvalidOperationException("无法解密 SVR 返回的主密钥。");
    }

    private static bool TryAsciiAep(ReadOnlySpan<byte> data, out byte[] masterKey, out string? aep)
    {
        masterKey = Array.Empty<byte>();
        aep = null;
        if (data.Length != AccountEntropyPool.Length) return false;
        var s = Encoding.ASCII.GetString(data);
        if (!AccountEntropyPool.IsValid(s)) return false;
        masterKey = AccountEntropyPool.DeriveMasterKey(s);
        aep = s;
        return true;
    }
}
