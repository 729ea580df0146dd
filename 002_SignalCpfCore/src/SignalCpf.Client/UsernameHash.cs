/*
 * Validates usernames, derives the hash and proof sent for them, and builds and reads username
 * links. Hash is SHA-256 over a fixed prefix plus the lowercased name. Proof is HMAC-SHA256 keyed
 * with that hash over the same lowercased name, so both ignore case. Link blobs use AES-256-GCM
 * with a key derived by HKDF from the link entropy. FormatLink and TryParseLink pack that entropy
 * with a 16-byte big-endian handle GUID into web-safe base64 after LinkPrefix.
 */
using System.Security.Cryptography;
using System.Text;
using SignalCpf.Core.Util;

namespace SignalCpf.Client;

/// <summary>
/// 用户名（<c>昵称.两位以上数字</c>）的哈希、确认用的证明与用户名链接的加密。
/// 服务器只见哈希与链接密文；链接 <c>https://signal.me/#eu/</c> 后是 base64url(熵 32 字节 ‖ 服务器句柄 16 字节)。
/// 平实的做法：哈希是 SHA-256，证明是以哈希为键的 HMAC，没有零知识证明。
/// </summary>
internal static class UsernameHash
{
    public const string LinkPrefix = "https://signal.me/#eu/";

    /// <summary>昵称 3–32 个字符，字母、数字或 _，不以数字开头；判别码 2–9 位数字，不是 00。</summary>
    public static string? Validate(string username)
    {
        // The last dot splits name from digits; for example "ab_c.05" gives "ab_c" and "05".
        var dot = username.LastIndexOf('.');
        if (dot < 0) return "用户名缺少数字部分。";
        var nickname = username[..dot];
        var discriminator = username[(dot + 1)..];
        // The length check runs before nickname[0] is read, so an empty nickname such as ".12" is
        // rejected here instead of throwing.
        if (nickname.Length is < 3 or > 32) return "昵称要 3 到 32 个字符。";
        if (!nickname.All(c => char.IsAsciiLetterOrDigit(c) || c == '_') || char.IsAsciiDigit(nickname[0]))
            return "昵称只能用字母、数字和 _，且不能以数字开头。";
        // Only the exact string "00" is refused, so "000" passes.
        if (discriminator.Length is < 2 or > 9 || !discriminator.All(char.IsAsciiDigit) || discriminator == "00")
            return "用户名的数字部分要 2 到 9 位，且不能是 00。";
        return null;
    }

    public static byte[] Hash(string username) =>
        SHA256.HashData(Encoding.UTF8.GetBytes("username-hash:" + username.ToLowerInvariant()));

    public static byte[] Proof(string username) =>
        HMACSHA256.HashData(Hash(username), Encoding.UTF8.GetBytes(username.ToLowerInvariant()));

    /// <summary>AES-256-GCM，密钥由链接熵导出：nonce(12) ‖ 密文 ‖ tag(16)。</summary>
    public static byte[] EncryptForLink(byte[] entropy, string username)
    {
        var plain = Encoding.UTF8.GetBytes(username);
        // For an 8-byte username the blob is 12 + 8 + 16 = 36 bytes; each call fills a fresh
        // random nonce.
        var blob = new byte[12 + plain.Length + 16];
        RandomNumberGenerator.Fill(blob.AsSpan(0, 12));
        using var aes = new AesGcm(LinkKey(entropy), 16);
        aes.Encrypt(blob.AsSpan(0, 12), plain, blob.AsSpan(12, plain.Length), blob.AsSpan(12 + plain.Length));
        return blob;
    }

    public static string? TryDecryptFromLink(byte[] entropy, byte[] blob)
    {
        // The blob needs 28 bytes of nonce and tag plus at least one plaintext byte; short blobs
        // and failed tag checks both return null.
        if (blob.Length < 29) return null;
        var plain = new byte[blob.Length - 28];
        try
        {
            using var aes = new AesGcm(LinkKey(entropy), 16);
            aes.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(12, plain.Length), blob.AsSpan(blob.Length - 16), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// The handle must parse as a GUID and is written big-endian, matching the reading side in
    /// TryParseLink.
    /// </summary>
    public static string FormatLink(byte[] entropy, string handle) =>
        LinkPrefix + UsernameLinkUrl.ToWebSafeBase64([.. entropy, .. Guid.Parse(handle).ToByteArray(true)]);

    public static bool TryParseLink(string link, out byte[] entropy, out string handle)
    {
        entropy = [];
        handle = "";
        if (!link.Trim().StartsWith(LinkPrefix, StringComparison.OrdinalIgnoreCase)) return false;
        byte[] data;
        try { data = UsernameLinkUrl.FromWebSafeBase64(link.Trim()[LinkPrefix.Length..]); }
        catch (FormatException) { return false; }
        // Accepts only exactly 32 entropy bytes followed by 16 handle bytes.
        if (data.Length != 48) return false;
        entropy = data[..32];
        handle = new Guid(data.AsSpan(32), true).ToString();
        return true;
    }

    /// <summary>
    /// A 32-byte key for AES-256, with no salt and a fixed info label.
    /// </summary>
    private static byte[] LinkKey(byte[] entropy) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, entropy, 32, info: Encoding.UTF8.GetBytes("UsernameLink-Encryption"));
}
