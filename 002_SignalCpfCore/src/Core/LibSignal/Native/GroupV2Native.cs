/*
 * Wraps the zkgroup functions of signal_ffi in helpers that return null, and builds the string IDs
 * for group conversations. Key material flows one way: a 32-byte master key gives 289-byte secret
 * params, those give 97-byte public params, and those give the 32-byte group identifier. The
 * secret params are then the input to the blob, service id and profile key calls. Every native
 * call goes through LibSignalInterop.Check. A native error, a wrong buffer length or
 * LibSignalNative.IsAvailable being false gives null instead of an exception.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace SignalCpf.LibSignal.Native;

/// <summary>
/// Group v2（zkgroup）：master key → GroupSecretParams(289) / GroupPublicParams(97) / GroupIdentifier(32)，
/// 群属性 blob 与成员 service id 的加解密，成员 profile key 解密；以及群会话 ID 的编码：
/// 会话 ID = "group:" + GroupIdentifier 小写 hex，会话 ServiceId = "gvmk:" + master key 小写 hex
/// （旧数据的会话 ID 也可能是 "group:mk:" + master key hex）。
/// </summary>
public static class GroupV2Native
{
    /// <summary>
    /// Prefix of group conversation IDs. It also begins the legacy prefix, so IsGroupConversationId
    /// accepts legacy IDs too.
    /// </summary>
    private const string GroupPrefix = "group:";
    private const string MasterKeyPrefix = "gvmk:";
    private const string LegacyMasterKeyPrefix = "group:mk:";

    /// <summary>
    /// Each import returns a native error pointer, zero on success, which callers pass to Check.
    /// The digits in the parameter names are the fixed byte sizes of the buffers that callers
    /// allocate and pin.
    /// </summary>
    [DllImport(LibSignalInterop.LibraryName, EntryPoint = "signal_group_secret_params_derive_from_master_key", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint DeriveSecretParams(nint out289, nint masterKey32);

    [DllImport(LibSignalInterop.LibraryName, EntryPoint = "signal_group_secret_params_get_public_params", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint GetPublicParams(nint out97, nint secretParams289);

    [DllImport(LibSignalInterop.LibraryName, EntryPoint = "signal_group_public_params_get_group_identifier", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint GetGroupIdentifier(nint out32, nint publicParams97);

    [DllImport(LibSignalInterop.LibraryName, EntryPoint = "signal_group_secret_params_encrypt_blob_with_padding_deterministic", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint EncryptBlob(out SignalOwnedBuffer outBuf, nint secretParams289, nint randomness32,
        SignalBorrowedBuffer plaintext, uint paddingLength);

    [DllImport(LibSignalInterop.LibraryName, EntryPoint = "signal_group_secret_params_decrypt_blob_with_padding", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint DecryptBlob(out SignalOwnedBuffer outBuf, nint secretParams289, SignalBorrowedBuffer ciphertext);

    [DllImport(LibSignalInterop.LibraryName, EntryPoint = "signal_group_secret_params_encrypt_service_id", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint EncryptServiceId(nint out65, nint secretParams289, nint serviceId17);

    [DllImport(LibSignalInterop.LibraryName, EntryPoint = "signal_group_secret_params_decrypt_service_id", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint DecryptServiceId(nint out17, nint secretParams289, nint ciphertext65);

    [DllImport(LibSignalInterop.LibraryName, EntryPoint = "signal_group_secret_params_decrypt_profile_key", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint DecryptProfileKey(nint out32, nint secretParams289, nint ciphertext65, nint userId17);

    /// <summary>
    /// Checks only the prefix, not the hex after it; null gives false.
    /// </summary>
    public static bool IsGroupConversationId(string? id)
        => id is not null && (id.StartsWith(GroupPrefix, StringComparison.OrdinalIgnoreCase)
                              || id.StartsWith(MasterKeyPrefix, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// For example, identifier bytes 0xAB 0x01 give "group:ab01". ToHexString emits uppercase,
    /// hence the lowering.
    /// </summary>
    public static string FromGroupIdentifier(ReadOnlySpan<byte> groupIdentifier)
        => GroupPrefix + Convert.ToHexString(groupIdentifier).ToLowerInvariant();

    /// <summary>master key 对应的会话 ID；派生失败（无 signal_ffi）时退回 "group:mk:" 形式。</summary>
    public static string FromMasterKey(ReadOnlySpan<byte> masterKey)
    {
        // Null whenever the derivation chain fails, for example when the key is not 32 bytes or
        // the library is unavailable. In that case the fallback embeds the raw key hex instead of
        // the identifier.
        var groupId = TryGetGroupIdentifier(masterKey);
        return groupId is null
            ? LegacyMasterKeyPrefix + Convert.ToHexString(masterKey).ToLowerInvariant()
            : FromGroupIdentifier(groupId);
    }

    public static string MasterKeyServiceId(ReadOnlySpan<byte> masterKey)
        => MasterKeyPrefix + Convert.ToHexString(masterKey).ToLowerInvariant();

    /// <summary>从会话 ServiceId（"gvmk:…"）或旧会话 ID（"group:mk:…"）取回 32 字节 master key。</summary>
    public static bool TryParseMasterKey(string? text, out byte[] masterKey)
    {
        // masterKey is an empty array on every false return.
        masterKey = [];
        var value = text?.Trim() ?? "";
        // "gvmk:" is tested first. A "group:" ID built from a group identifier matches neither
        // prefix and is rejected.
        if (value.StartsWith(MasterKeyPrefix, StringComparison.OrdinalIgnoreCase))
            value = value[MasterKeyPrefix.Length..];
        else if (value.StartsWith(LegacyMasterKeyPrefix, StringComparison.OrdinalIgnoreCase))
            value = value[LegacyMasterKeyPrefix.Length..];
        else
            return false;

        // Exactly 64 hex characters make 32 bytes. FromHexString accepts either case and throws
        // FormatException on a non-hex character.
        if (value.Length != 64)
            return false;
        try
        {
            masterKey = Convert.FromHexString(value);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>ServiceId 二进制：1 字节类型（ACI=0，PNI=1）+ 16 字节大端 UUID。</summary>
    public static bool TryEncodeServiceId(string? serviceId, out byte[] encoded)
    {
        // Byte 0 stays 0 (ACI) unless the "PNI:" prefix is present. The 17-byte array is allocated
        // even when the method returns false.
        encoded = new byte[17];
        var text = serviceId?.Trim() ?? "";
        if (text.StartsWith("PNI:", StringComparison.OrdinalIgnoreCase))
        {
            encoded[0] = 1;
            text = text[4..];
        }

        // Bytes 1 to 16 receive the UUID in big-endian order. For example, "PNI:" plus a UUID
        // yields 1 followed by the 16 UUID bytes, while any other prefix makes Guid.TryParse fail.
        return Guid.TryParse(text, out var guid) && guid.TryWriteBytes(encoded.AsSpan(1), bigEndian: true, out _);
    }

    public static unsafe byte[]? TryGetSecretParams(ReadOnlySpan<byte> masterKey)
    {
        // TryGetPublicParams and TryGetGroupIdentifier both start here, so each of them derives
        // the secret params again from the master key.
        if (!LibSignalNative.IsAvailable || masterKey.Length != 32) return null;
        var output = new byte[289];
        try
        {
            // Both buffers are pinned while the native code writes 289 bytes into output. Check
            // throws on a native error, and the catch turns that into null.
            fixed (byte* o = output)
            fixed (byte* k = masterKey)
                LibSignalInterop.Check(DeriveSecretParams((nint)o, (nint)k));
            return output;
        }
        catch
        {
            return null;
        }
    }

    public static unsafe byte[]? TryGetPublicParams(ReadOnlySpan<byte> masterKey)
    {
        var secret = TryGetSecretParams(masterKey);
        if (secret is null) return null;
        var output = new byte[97];
        try
        {
            fixed (byte* o = output)
            fixed (byte* s = secret)
                LibSignalInterop.Check(GetPublicParams((nint)o, (nint)s));
            return output;
        }
        catch
        {
            return null;
        }
    }

    public static unsafe byte[]? TryGetGroupIdentifier(ReadOnlySpan<byte> masterKey)
    {
        var publicParams = TryGetPublicParams(masterKey);
        if (publicParams is null) return null;
        var output = new byte[32];
        try
        {
            fixed (byte* o = output)
            fixed (byte* p = publicParams)
                LibSignalInterop.Check(GetGroupIdentifier((nint)o, (nint)p));
            return output;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 加密群属性 blob。paddedLengthOverride 为补零字节数；不给时补到 64 字节的整数倍，不暴露原长。
    /// </summary>
    public static unsafe byte[]? TryEncryptBlob(byte[] secretParams, ReadOnlySpan<byte> plaintext, int? paddedLengthOverride = null)
    {
        if (!LibSignalNative.IsAvailable || secretParams.Length != 289) return null;
        // By default the plaintext is padded to the next multiple of 64. For example, 100 bytes
        // gives (64 - 36) % 64 = 28, for 128 in total, and 128 bytes gives (64 - 0) % 64 = 0. An
        // override is the padding count itself, not a target length, and a negative override
        // returns null.
        var padding = paddedLengthOverride ?? (64 - plaintext.Length % 64) % 64;
        if (padding < 0) return null;
        // Fresh randomness is drawn for each call and is the only varying input passed to the
        // native encryption.
        var randomness = RandomNumberGenerator.GetBytes(32);
        try
        {
            // A ReadOnlySpan cannot be captured by a lambda, so the plaintext is pinned by
            // WithBorrowedBuffer and reaches the body as a borrowed buffer. TakeBuffer then copies
            // the result and frees the native buffer.
            return LibSignalInterop.WithBorrowedBuffer(plaintext, buf =>
            {
                fixed (byte* s = secretParams)
                fixed (byte* r = randomness)
                {
                    LibSignalInterop.Check(EncryptBlob(out var owned, (nint)s, (nint)r, buf, (uint)padding));
                    return LibSignalInterop.TakeBuffer(ref owned);
                }
            });
        }
        catch
        {
            return null;
        }
    }

    public static unsafe byte[]? TryDecryptBlob(byte[] secretParams, ReadOnlySpan<byte> ciphertext)
    {
        if (!LibSignalNative.IsAvailable || secretParams.Length != 289 || ciphertext.IsEmpty) return null;
        try
        {
            return LibSignalInterop.WithBorrowedBuffer(ciphertext, buf =>
            {
                fixed (byte* s = secretParams)
                {
                    // Any native error here ends in null through the catch below.
                    LibSignalInterop.Check(DecryptBlob(out var owned, (nint)s, buf));
                    return LibSignalInterop.TakeBuffer(ref owned);
                }
            });
        }
        catch
        {
            return null;
        }
    }

    /// <summary>成员 service id → 65 字节 UuidCiphertext（同群同成员结果相同）。</summary>
    public static unsafe byte[]? TryEncryptServiceId(byte[] secretParams, string serviceId)
    {
        if (!LibSignalNative.IsAvailable || secretParams.Length != 289) return null;
        // The service id is first packed into the 17-byte form; text that TryEncodeServiceId
        // cannot parse gives null.
        if (!TryEncodeServiceId(serviceId, out var encoded)) return null;
        var output = new byte[65];
        try
        {
            fixed (byte* o = output)
            fixed (byte* s = secretParams)
            fixed (byte* e = encoded)
                LibSignalInterop.Check(EncryptServiceId((nint)o, (nint)s, (nint)e));
            return output;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>65 字节 UuidCiphertext → ACI 文本或 "PNI:" + UUID；别的群的密文返回 null。</summary>
    public static unsafe string? TryDecryptServiceId(byte[] secretParams, ReadOnlySpan<byte> ciphertext)
    {
        // Only a 65-byte ciphertext, the size TryEncryptServiceId produces, is accepted.
        if (!LibSignalNative.IsAvailable || secretParams.Length != 289 || ciphertext.Length != 65) return null;
        var output = new byte[17];
        try
        {
            fixed (byte* o = output)
            fixed (byte* s = secretParams)
            fixed (byte* c = ciphertext)
                LibSignalInterop.Check(DecryptServiceId((nint)o, (nint)s, (nint)c));
        }
        catch
        {
            return null;
        }

        // Decoding mirrors TryEncodeServiceId. Bytes 1 to 16 are read as a big-endian UUID in
        // lowercase hyphenated form, and byte 0 selects plain ACI text or the "PNI:" prefix. Any
        // other type byte gives null.
        var uuid = new Guid(output.AsSpan(1), bigEndian: true).ToString("D");
        return output[0] switch
        {
            0 => uuid,
            1 => "PNI:" + uuid,
            _ => null,
        };
    }

    /// <summary>65 字节 ProfileKeyCiphertext + 成员的 17 字节 service id → 32 字节 profile key。</summary>
    public static unsafe byte[]? TryDecryptProfileKey(byte[] secretParams, ReadOnlySpan<byte> ciphertext, byte[] userId17)
    {
        // userId17 must be 17 bytes, the layout TryEncodeServiceId produces for the member.
        if (!LibSignalNative.IsAvailable || secretParams.Length != 289 || ciphertext.Length != 65 || userId17.Length != 17)
            return null;
        var output = new byte[32];
        try
        {
            fixed (byte* o = output)
            fixed (byte* s = secretParams)
            fixed (byte* c = ciphertext)
            fixed (byte* u = userId17)
                LibSignalInterop.Check(DecryptProfileKey((nint)o, (nint)s, (nint)c, (nint)u));
            return output;
        }
        catch
        {
            return null;
        }
    }
}
