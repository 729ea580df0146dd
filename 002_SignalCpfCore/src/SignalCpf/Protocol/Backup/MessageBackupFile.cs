/*
 * Builds and opens message backup files in layers. Writing runs WritePlaintext, then Gzip, then
 * Encrypt with a caller-supplied IV. Reading runs Decrypt, which checks the MAC, decrypts and
 * decompresses, then Read, which splits the plaintext back into the header and frames.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Google.Protobuf;
using SignalCpf.Protobuf.Backup;

namespace SignalCpf.Protocol.Backup;

/// <summary>
/// 消息备份文件：明文 = 带长度前缀（varint）的 BackupInfo，再接带长度前缀的 Frame；
/// 压缩为 gzip，加密为 IV(16) ‖ AES-256-CBC/PKCS7 ‖ HMAC-SHA256(IV ‖ 密文)(32)。
/// </summary>
public static class MessageBackupFile
{
    /// <summary>
    /// Aes accepts 16-, 24- or 32-byte keys, and the format described above expects 32.
    /// </summary>
    public sealed record Keys(byte[] AesKey, byte[] HmacKey);

    public static byte[] WritePlaintext(BackupInfo info, IEnumerable<Frame> frames)
    {
        using var ms = new MemoryStream();
        info.WriteDelimitedTo(ms);
        foreach (var frame in frames)
            frame.WriteDelimitedTo(ms);
        return ms.ToArray();
    }

    public static (BackupInfo Info, IReadOnlyList<Frame> Frames) Read(byte[] plaintext)
    {
        using var ms = new MemoryStream(plaintext);
        var info = BackupInfo.Parser.ParseDelimitedFrom(ms);
        var frames = new List<Frame>();
        // Every byte after the header is read as a sequence of delimited Frames until the stream
        // ends.
        while (ms.Position < ms.Length)
            frames.Add(Frame.Parser.ParseDelimitedFrom(ms));
        return (info, frames);
    }

    public static byte[] Gzip(byte[] data)
    {
        using var ms = new MemoryStream();
        // The inner using closes the gzip stream before ToArray so the final block and trailer are
        // flushed. leaveOpen keeps ms usable after that.
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            gz.Write(data);
        return ms.ToArray();
    }

    public static byte[] Encrypt(byte[] compressed, Keys keys, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = keys.AesKey;
        // The IV is prefixed to the ciphertext so the MAC below covers both.
        byte[] body = [.. iv, .. aes.EncryptCbc(compressed, iv, PaddingMode.PKCS7)];
        return [.. body, .. HMACSHA256.HashData(keys.HmacKey, body)];
    }

    /// <summary>校验 MAC、解密并解压，返回明文；MAC 不符时抛 <see cref="CryptographicException"/>。</summary>
    public static byte[] Decrypt(byte[] blob, Keys keys)
    {
        // The minimum is 64 bytes: a 16-byte IV, at least one 16-byte block (PKCS7 always adds
        // padding), and a 32-byte MAC.
        if (blob.Length < 16 + 16 + 32)
            throw new CryptographicException("备份文件太短。");
        var body = blob.AsSpan(0, blob.Length - 32);
        // The MAC is checked in constant time before any decryption, so a bad key or tampered data
        // fails here.
        if (!CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(keys.HmacKey, body), blob.AsSpan(blob.Length - 32)))
            throw new CryptographicException("备份文件 MAC 不符。");
        using var aes = Aes.Create();
        aes.Key = keys.AesKey;
        // The first 16 bytes are the IV and the rest, up to the MAC, is ciphertext.
        var compressed = aes.DecryptCbc(body[16..], body[..16], PaddingMode.PKCS7);
        using var gz = new GZipStream(new MemoryStream(compressed), CompressionMode.Decompress);
        using var outMs = new MemoryStream();
        gz.CopyTo(outMs);
        return outMs.ToArray();
    }
}
