/*
 * Derives per-attachment values from a 32-byte media root backup key: a 15-byte MediaId computed
 * from a media name, then a 64-byte encryption key computed from that MediaId. The media name is
 * the lowercase hex SHA-256 of the plaintext, and the MediaId is rendered as URL-safe unpadded
 * base64 for use in paths. The native methods return null when the library is unavailable, a
 * length check fails, or an exception occurs.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace SignalCpf.LibSignal.Native;

/// <summary>
/// Bindings to libsignal's per-attachment <c>MediaId</c> and 64-byte
/// encryption key derivation from the 32-byte media root backup key.
/// </summary>
public static class BackupMediaNative
{
    /// <summary>
    /// Size of the output buffer the native media id derivation writes into.
    /// </summary>
    public const int MediaIdLength = 15;
    public const int MediaKeyLength = 64;

    [DllImport("signal_ffi", EntryPoint = "signal_backup_key_derive_media_id", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr DeriveMediaId(
        IntPtr out15,
        IntPtr backupKey32,
        IntPtr mediaNameUtf8);

    [DllImport("signal_ffi", EntryPoint = "signal_backup_key_derive_media_encryption_key", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr DeriveMediaEncryptionKey(
        IntPtr out64,
        IntPtr backupKey32,
        IntPtr mediaId15);

    public static bool IsSupported => LibSignalNative.IsAvailable;

    public static unsafe byte[]? TryMediaId(ReadOnlySpan<byte> mediaRootBackupKey, string mediaName)
    {
        // The key must be exactly 32 bytes and the name non-blank before anything is allocated.
        if (!IsSupported || mediaRootBackupKey.Length != 32 || string.IsNullOrWhiteSpace(mediaName)) return null;
        var output = new byte[MediaIdLength];
        var keyArr = mediaRootBackupKey.ToArray();
        try
        {
            fixed (byte* keyPtr = keyArr)
            fixed (byte* destPtr = output)
            {
                // Pointers are copied to nint locals because fixed pointer locals cannot be
                // captured by the lambda below.
                var keyInt = (nint)keyPtr;
                var destInt = (nint)destPtr;
                WithUtf8Z(mediaName, namePtr =>
                    LibSignalInterop.Check(DeriveMediaId(destInt, keyInt, namePtr)));
            }
            return output;
        }
        catch { return null; }
    }

    public static unsafe byte[]? TryMediaEncryptionKey(ReadOnlySpan<byte> mediaRootBackupKey, ReadOnlySpan<byte> mediaId)
    {
        // The media id must be exactly 15 bytes, as produced by TryMediaId.
        if (!IsSupported || mediaRootBackupKey.Length != 32 || mediaId.Length != MediaIdLength) return null;
        var output = new byte[MediaKeyLength];
        var keyArr = mediaRootBackupKey.ToArray();
        var idArr = mediaId.ToArray();
        try
        {
            fixed (byte* keyPtr = keyArr)
            fixed (byte* idPtr = idArr)
            fixed (byte* destPtr = output)
            {
                LibSignalInterop.Check(DeriveMediaEncryptionKey((nint)destPtr, (nint)keyPtr, (nint)idPtr));
            }
            return output;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns the lowercase hex SHA-256 of an attachment's plaintext bytes.
    /// </summary>
    public static string MediaNameFromPlaintext(ReadOnlySpan<byte> plaintext)
    {
        // SHA-256 yields 32 bytes, so the name is always 64 hex characters; ToHexString gives
        // uppercase, hence the lowercasing.
        var digest = SHA256.HashData(plaintext);
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    /// <summary>
    /// Base64-url-safe (no padding) encoding of a MediaId.
    /// </summary>
    public static string MediaIdPath(ReadOnlySpan<byte> mediaId)
    {
        // Base64 characters '+' and '/' become '-' and '_'; a 15-byte id encodes to 20 characters
        // with no padding, so trimming '=' only matters for other lengths.
        return Convert.ToBase64String(mediaId, Base64FormattingOptions.None)
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    private static unsafe void WithUtf8Z(string value, Action<IntPtr> body)
    {
        // Same NUL-terminated UTF-8 pinning as in the auth bindings; the pointer is valid only
        // while body runs.
        var bytes = Encoding.UTF8.GetBytes(value + "\0");
        fixed (byte* ptr = bytes) body((nint)ptr);
    }
}
