/*
 * Converts call-link root keys between raw bytes, the signal.link URL and a calllink: conversation
 * id, derives the 32-byte room id with HKDF-SHA256, and generates new root keys and admin
 * passkeys. TryParse reverses TryFrom: both use the web-safe base64 helpers of UsernameLinkUrl and
 * accept only 16-byte keys. TryConversationId hex-encodes the derived room id in the lowercase
 * form that CallLinkStorage stores and later recovers.
 */
using System.Security.Cryptography;

namespace SignalCpf.Core.Util;

/// <summary>
/// Signal group-call / ad-hoc call links — core helpers (URL parse, roomId HKDF).
/// Aligned with Signal-Android <c>CallLinkCredentials</c> (RootKey + AdminPasskey).
/// </summary>
public static class CallLinkUrl
{
    public const string Prefix = "https://signal.link/call/#key=";

    public const string ConversationPrefix = "calllink:";

    /// <summary>Official <c>CallLinkRootKey</c>: 16 random bytes, web-safe base64 in the URL.</summary>
    public const int RootKeyLength = 16;

    public static string? TryFrom(byte[]? rootKey)
    {
        if (rootKey is not { Length: RootKeyLength })
        {
            return null;
        }

        return Prefix + UsernameLinkUrl.ToWebSafeBase64(rootKey);
    }

    public static bool TryParse(string? text, out byte[] rootKey)
    {
        rootKey = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var raw = text.Trim().Trim('"', '\'', '<', '>', '[', ']', '(', ')');
        if (raw.StartsWith("sgnl://", StringComparison.OrdinalIgnoreCase))
        {
            raw = "https://" + raw["sgnl://".Length..];
        }

        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        if (!uri.Host.Equals("signal.link", StringComparison.OrdinalIgnoreCase)
            && !uri.Host.Equals("www.signal.link", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A trailing slash is tolerated, so both /call and /call/ pass.
        var path = uri.AbsolutePath.TrimEnd('/');
        if (!path.Equals("/call", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var fragment = uri.Fragment.TrimStart('#');
        if (string.IsNullOrWhiteSpace(fragment))
        {
            return false;
        }

        string? keyValue = null;
        // The fragment is read as &-separated pairs, and the first pair named key (in any case)
        // wins. For example, key=abc&x=1 yields abc, while a bare key with no = yields an empty
        // value that fails below.
        foreach (var part in fragment.Split('&'))
        {
            var equals = part.IndexOf('=');
            var name = equals < 0 ? part : part[..equals];
            if (!name.Equals("key", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            keyValue = equals < 0 ? "" : part[(equals + 1)..];
            break;
        }

        if (string.IsNullOrWhiteSpace(keyValue))
        {
            return false;
        }

        // Anything after a stray ?, # or whitespace character is cut off before decoding.
        var end = keyValue.IndexOfAny(['?', '#', ' ', '\t', '\r', '\n']);
        if (end >= 0)
        {
            keyValue = keyValue[..end];
        }

        byte[] key;
        try
        {
            key = UsernameLinkUrl.FromWebSafeBase64(keyValue);
        }
        catch (FormatException)
        {
            return false;
        }

        if (key.Length != RootKeyLength)
        {
            return false;
        }

        rootKey = key;
        return true;
    }

    /// <summary>
    /// roomId = HKDF-SHA256(rootKey, zero salt, info "20230501-Signal-CallLinkRootKey-RoomId"), 32 bytes.
    /// </summary>
    public static byte[]? TryDeriveRoomId(byte[]? rootKey)
    {
        if (rootKey is not { Length: RootKeyLength })
        {
            return null;
        }

        // The salt is 32 zero bytes; the 32-byte output becomes 64 hex characters in conversation
        // ids.
        var zeroSalt = new byte[32];
        var info = "20230501-Signal-CallLinkRootKey-RoomId"u8.ToArray();
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, rootKey, outputLength: 32, salt: zeroSalt, info: info);
    }

    public static string? TryConversationId(byte[]? rootKey)
    {
        var roomId = TryDeriveRoomId(rootKey);
        if (roomId is null)
        {
            return null;
        }

        return ConversationPrefix + Convert.ToHexString(roomId).ToLowerInvariant();
    }

    public static byte[] GenerateRootKey()
    {
        var key = new byte[RootKeyLength];
        // Up to 32 draws are tried, and keys that HasRepeatedChunk flags are discarded. After 32
        // flagged draws the last one is returned anyway, so the method never fails.
        for (var attempt = 0; attempt < 32; attempt++)
        {
            RandomNumberGenerator.Fill(key);
            if (!HasRepeatedChunk(key))
            {
                return key;
            }
        }

        return key;
    }

    /// <summary>Official <c>CallLinkAuthCredentialPresentation.generateAdminPasskey</c>.</summary>
    public static byte[] GenerateAdminPasskey()
    {
        var key = new byte[RootKeyLength];
        RandomNumberGenerator.Fill(key);
        return key;
    }

    public static bool HasRepeatedChunk(ReadOnlySpan<byte> bytes)
    {
        // Bytes are read as little-endian 16-bit pairs (first byte low), and an odd trailing byte
        // is ignored. A pair of 0x00, 0x00 gives 0, which is divisible by 4369, so any zero pair
        // flags the key.
        for (var index = 0; index + 1 < bytes.Length; index += 2)
        {
            var value = (ushort)(bytes[index] | (bytes[index + 1] << 8));
            if (value % 4369 == 0)
            {
                return true;
            }
        }

        return false;
    }
}
