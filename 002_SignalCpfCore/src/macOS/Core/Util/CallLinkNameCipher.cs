/*
 * Encrypts and decrypts the optional call-link name with AES-256-GCM-SIV, using a key derived from
 * the 16-byte root key by HKDF-SHA256. Encrypt picks a random nonce and hands off to
 * EncryptWithNonce, which pads the name, seals it and puts the nonce in front.
 * TryDecryptFromBase64 and TryDecrypt undo this and return null instead of throwing on bad input.
 * Padding adds a 0x80 marker and then zero bytes, and decryption cuts the plaintext back to the
 * last marker. Two helpers turn the admin-approval flag into its wire string and back.
 */
using System.Security.Cryptography;
using System.Text;
using SignalCpf.Net.Crypto;

namespace SignalCpf.Core.Util;

/// <summary>
/// Encryption of the optional call-link <em>name</em>, byte-for-byte RingRTC's
/// <c>rust/device/sfu/src/lib.rs</c><c>::call_link_name</c>. AES-256-GCM-SIV keyed by
/// HKDF-SHA256(IKM = call-link root key, info = <see cref="HkdfInfo"/>).
/// Wire blob: <c>nonce(12) ‖ ciphertext ‖ tag(16)</c>.
/// </summary>
public static class CallLinkNameCipher
{
    public const string HkdfInfo = "20230501-Signal-CallLinkRootKey-AES";
    public const int BlockSize = 32;
    public const byte PadMarker = 0x80;
    public const int MaxNameBytes = 256;

    /// <summary>
    /// BlockSize also serves as the output length here, so the key is 32 bytes, as AES-256 needs;
    /// the salt is empty.
    /// </summary>
    public static byte[] DeriveKey(ReadOnlySpan<byte> rootKey)
    {
        if (rootKey.Length != CallLinkUrl.RootKeyLength)
            throw new ArgumentException("Call-link root key must be 16 bytes", nameof(rootKey));
        return HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            rootKey.ToArray(),
            BlockSize,
            Array.Empty<byte>(),
            Encoding.UTF8.GetBytes(HkdfInfo));
    }

    /// <summary>Encrypt with a random 12-byte nonce (matches RingRTC <c>call_link_name::encrypt</c>).</summary>
    public static byte[] Encrypt(ReadOnlySpan<byte> rootKey, ReadOnlySpan<byte> utf8Name)
    {
        // An empty name becomes an empty blob, and TryDecrypt maps that back to an empty string.
        if (utf8Name.IsEmpty) return Array.Empty<byte>(); // None => empty wire string
        if (utf8Name.Length > MaxNameBytes)
            throw new ArgumentException("Call-link name too long", nameof(utf8Name));
        var nonce = new byte[12];
        RandomNumberGenerator.Fill(nonce);
        return EncryptWithNonce(rootKey, nonce, utf8Name);
    }

    public static byte[] EncryptWithNonce(ReadOnlySpan<byte> rootKey, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> utf8Name)
    {
        if (nonce.Length != 12) throw new ArgumentException("Call-link name nonce must be 12 bytes", nameof(nonce));
        var padded = Pad(utf8Name, nonce.Length);
        var cipher = Aes256GcmSiv.Seal(DeriveKey(rootKey), nonce, padded);
        var blob = new byte[nonce.Length + cipher.Length];
        nonce.CopyTo(blob);
        cipher.CopyTo(blob.AsSpan(nonce.Length));
        return blob;
    }

    /// <summary>
    /// Decrypt a peek response's base64 <c>name</c> field. Returns the plaintext name, <c>""</c>
    /// for an empty value, or <c>null</c> when decryption/authentication fails.
    /// </summary>
    public static string? TryDecryptFromBase64(ReadOnlySpan<byte> rootKey, string? nameBase64)
    {
        if (string.IsNullOrEmpty(nameBase64)) return "";
        try
        {
            return TryDecrypt(rootKey, Convert.FromBase64String(nameBase64));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public static string? TryDecrypt(ReadOnlySpan<byte> rootKey, ReadOnlySpan<byte> encrypted)
    {
        if (encrypted.IsEmpty) return "";
        if (rootKey.Length != CallLinkUrl.RootKeyLength) return null;
        // Anything shorter than the nonce plus the 16-byte tag can't hold a sealed message.
        if (encrypted.Length < 12 + 16) return null;

        var nonce = encrypted[..12];
        var body = encrypted[12..];
        var key = DeriveKey(rootKey);
        // Open returns null when the tag does not verify, for example under a wrong root key.
        var padded = Aes256GcmSiv.Open(key, nonce, body);
        if (padded is null) return null;

        // Trailing pad marker, then UTF-8 (RingRTC `strip_trailing_pad_characters`).
        var pad = padded.AsSpan().LastIndexOf(PadMarker);
        // Only zero fill follows the marker, so the last 0x80 is the marker. If there is none, the
        // plaintext wasn't padded this way.
        if (pad < 0) return null;
        try
        {
            return Encoding.UTF8.GetString(padded.AsSpan(0, pad));
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Wire value for `CallLinkRestrictions` (RingRTC <c>lib.rs::call_link_restrictions_to_str</c>).</summary>
    public static string RestrictionsWire(bool requireAdminApproval) =>
        requireAdminApproval ? "adminApproval" : "none";

    /// <summary>
    /// Null, empty or any value other than "none" (compared case-insensitively) counts as requiring
    /// approval.
    /// </summary>
    public static bool RequiresAdminApproval(string? restrictions) =>
        !string.Equals(restrictions, "none", StringComparison.OrdinalIgnoreCase);

    private static byte[] Pad(ReadOnlySpan<byte> utf8Name, int nonceLength)
    {
        var contentSize = nonceLength + utf8Name.Length + 1; // +pad marker
        // The nonce is counted, so the nonce plus the padded plaintext fill whole 32-byte blocks.
        // With a 5-byte name, contentSize is 18 and paddedSize is 32, so the plaintext is 20
        // bytes.
        var paddedSize = contentSize + (BlockSize - contentSize % BlockSize);
        // When contentSize is already a multiple of 32, the line above adds a full extra block,
        // and this undoes it.
        if (paddedSize == contentSize + BlockSize) paddedSize = contentSize;
        var padded = new byte[utf8Name.Length + 1 + (paddedSize - contentSize)];
        utf8Name.CopyTo(padded);
        padded[utf8Name.Length] = PadMarker;
        return padded;
    }
}
