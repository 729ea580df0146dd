/*
 * Derives 64 bytes of AES-plus-HMAC key material from the pack key with HKDF-SHA256 and a fixed
 * salt and label. It then decrypts with the attachment format, with no digest check and no length
 * cut.
 */
using System.Security.Cryptography;
using System.Text;

namespace SignalCpf.Net.Crypto;

/// <summary>贴纸包 CDN 文件：64 字节密钥材料 = HKDF(packKey, salt 32×0, "Sticker Pack")，密文格式同附件（不补齐）。</summary>
public static class StickerPackCipher
{
    public static byte[] Decrypt(byte[] ciphertext, byte[] packKey)
    {
        var keys = HKDF.DeriveKey(HashAlgorithmName.SHA256, packKey, 64, new byte[32], Encoding.ASCII.GetBytes("Sticker Pack"));
        return AttachmentCipher.Decrypt(ciphertext, keys, null);
    }
}
