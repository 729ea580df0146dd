/*
 * Derives storage-service keys by an HMAC-SHA256 chain: the master key gives the storage key,
 * which then gives a per-version manifest key and per-record item keys. Records are sealed or
 * opened with AES-GCM as a 12-byte IV, ciphertext and 16-byte tag. The storage key must be derived
 * first, since both other derivations take it as input.
 */
using System.Security.Cryptography;
using System.Text;

namespace SignalCpf.Net.Crypto;

/// <summary>
/// 存储服务加密：storage key = HMAC(masterKey, "Storage Service Encryption")；
/// manifest key = HMAC(storage key, "Manifest_{version}")；
/// item key = HMAC(storage key, "Item_{base64(rawKey)}")，清单带 recordIkm 时为 HKDF(recordIkm, "20240801_SIGNAL_STORAGE_SERVICE_ITEM_" ‖ rawKey)；
/// 记录与清单 = AES-256-GCM：IV(12) ‖ 密文 ‖ tag(16)。
/// </summary>
public static class StorageCipher
{
    private static readonly byte[] ItemInfoPrefix = Encoding.ASCII.GetBytes("20240801_SIGNAL_STORAGE_SERVICE_ITEM_");

    public static byte[] DeriveStorageServiceKey(byte[] masterKey) =>
        HMACSHA256.HashData(masterKey, Encoding.ASCII.GetBytes("Storage Service Encryption"));

    /// <summary>
    /// The version is written as decimal text, so version 7 is keyed with "Manifest_7".
    /// </summary>
    public static byte[] DeriveManifestKey(byte[] storageKey, ulong version) =>
        HMACSHA256.HashData(storageKey, Encoding.ASCII.GetBytes("Manifest_" + version));

    public static byte[] DeriveItemKey(byte[] storageKey, byte[] recordIkm, ReadOnlySpan<byte> rawKey, string base64Key)
    {
        // An empty recordIkm selects the HMAC form keyed by the base64 text. Otherwise HKDF over
        // recordIkm, with the prefix plus raw key bytes as info, yields 32 bytes and storageKey
        // plays no part.
        if (recordIkm.Length == 0)
            return HMACSHA256.HashData(storageKey, Encoding.ASCII.GetBytes("Item_" + base64Key));
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, recordIkm, 32, Array.Empty<byte>(), [.. ItemInfoPrefix, .. rawKey]);
    }

    public static byte[] Encrypt(byte[] key, byte[] plaintext)
    {
        var blob = new byte[12 + plaintext.Length + 16];
        RandomNumberGenerator.Fill(blob.AsSpan(0, 12));
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(blob.AsSpan(0, 12), plaintext, blob.AsSpan(12, plaintext.Length), blob.AsSpan(12 + plaintext.Length));
        return blob;
    }

    /// <summary>解密；密钥不对或数据被改时抛 <see cref="CryptographicException"/>。</summary>
    public static byte[] Decrypt(byte[] key, ReadOnlySpan<byte> blob)
    {
        // Under 28 bytes there is no room for the IV and tag. Beyond that, AesGcm throws
        // CryptographicException when the tag does not verify.
        if (blob.Length < 28)
            throw new CryptographicException("存储记录太短。");
        var plain = new byte[blob.Length - 28];
        using var aes = new AesGcm(key, 16);
        aes.Decrypt(blob[..12], blob[12..^16], blob[^16..], plain);
        return plain;
    }
}
