/*
 * Derives the AES and HMAC keys for a message backup file through libsignal's native library, from
 * either an account entropy pool or a 32-byte ephemeral backup key, each combined with the account
 * ACI. Both entry points build the same 17-byte service id and create a native backup-key object.
 * They read its two 32-byte keys out and destroy the object in a finally block. A failed
 * precondition, an ACI conversion error or a native error yields null instead of an exception.
 */
using System.Runtime.InteropServices;
using System.Text;
using SignalCpf.Protocol.Backup;
using SignalCpf.Protocol.Crypto;

namespace SignalCpf.LibSignal.Native;

/// <summary>从 AEP 或临时备份密钥 + 账号 ACI 导出备份密钥。</summary>
public static class MessageBackupNative
{
    /// <summary>
    /// Each import returns a native error pointer, zero on success, which callers hand to
    /// LibSignalInterop.Check.
    /// </summary>
    [DllImport("signal_ffi", EntryPoint = "signal_message_backup_key_from_account_entropy_pool", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint MessageBackupKeyFromAccountEntropyPool(
        out SignalMutPointer outKey,
        nint accountEntropyUtf8,
        nint aci17,
        nint forwardSecrecyToken32);

    [DllImport("signal_ffi", EntryPoint = "signal_backup_key_derive_backup_id", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint BackupKeyDeriveBackupId(
        nint out16,
        nint backupKey32,
        nint aci17);

    [DllImport("signal_ffi", EntryPoint = "signal_message_backup_key_from_backup_key_and_backup_id", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint MessageBackupKeyFromBackupKeyAndBackupId(
        out SignalMutPointer outKey,
        nint backupKey32,
        nint backupId16,
        nint forwardSecrecyToken32);

    [DllImport("signal_ffi", EntryPoint = "signal_message_backup_key_get_aes_key", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint MessageBackupKeyGetAesKey(
        nint out32,
        SignalConstPointer key);

    [DllImport("signal_ffi", EntryPoint = "signal_message_backup_key_get_hmac_key", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint MessageBackupKeyGetHmacKey(
        nint out32,
        SignalConstPointer key);

    [DllImport("signal_ffi", EntryPoint = "signal_message_backup_key_destroy", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint MessageBackupKeyDestroy(SignalMutPointer key);

    /// <summary>libsignal 原生库可用时为 true。</summary>
    public static bool IsSupported => LibSignalNative.IsAvailable;

    /// <summary>
    /// 由账号熵池（AEP）与 ACI 导出备份 AES / HMAC 密钥；失败时返回 null。
    /// </summary>
    public static MessageBackupFile.Keys? TryKeysFromAep(string accountEntropyPool, string aci)
    {
        // The pool is validated before any native call, so a string that fails IsValid never
        // reaches the library.
        if (!IsSupported || !AccountEntropyPool.IsValid(accountEntropyPool))
        {
            return null;
        }

        byte[] aciBytes;
        try
        {
            // Any exception from the ACI conversion becomes null instead of propagating.
            aciBytes = Core.Util.AciBytes.ToUuidBytes(aci);
        }
        catch
        {
            return null;
        }

        // ServiceId 类型字节：ACI=0，PNI=1；其后为 16 字节 UUID。
        var aci17 = new byte[17];
        aci17[0] = 0;
        aciBytes.CopyTo(aci17, 1);

        // The trailing NUL makes the UTF-8 bytes a C string, because only a pointer and no length
        // is passed.
        var aepUtf8 = Encoding.UTF8.GetBytes(accountEntropyPool + "\0");
        var aesKey = new byte[32];
        var hmacKey = new byte[32];
        SignalMutPointer key = default;

        try
        {
            unsafe
            {
                fixed (byte* aepPtr = aepUtf8)
                fixed (byte* aciPtr = aci17)
                {
                    LibSignalInterop.Check(MessageBackupKeyFromAccountEntropyPool(
                        out key,
                        (nint)aepPtr,
                        (nint)aciPtr,
                        nint.Zero));
                }

                // The mutable handle is reinterpreted as const for the read-only getters. Both
                // forms share the same Raw pointer, and the handle stays owned here until the
                // finally block.
                var constPtr = SignalConstPointer.From(key);
                fixed (byte* outAes = aesKey)
                fixed (byte* outHmac = hmacKey)
                {
                    LibSignalInterop.Check(MessageBackupKeyGetAesKey((nint)outAes, constPtr));
                    LibSignalInterop.Check(MessageBackupKeyGetHmacKey((nint)outHmac, constPtr));
                }
            }

            return new MessageBackupFile.Keys(aesKey, hmacKey);
        }
        catch
        {
            return null;
        }
        finally
        {
            // key stays zero if creation failed, so destroy runs only for an object that was
            // created; its error result is ignored.
            if (key.Raw != nint.Zero)
            {
                _ = MessageBackupKeyDestroy(key);
            }
        }
    }

    /// <summary>
    /// 以 32 字节临时备份密钥作为备份密钥输入（多设备转移），先派生 backup id，再导出 AES / HMAC 密钥；失败时返回 null。
    /// </summary>
    public static MessageBackupFile.Keys? TryKeysFromEphemeral(ReadOnlySpan<byte> ephemeralBackupKey, string aci)
    {
        // Any length other than 32 is rejected up front, before the span is pinned for native use.
        if (!IsSupported || ephemeralBackupKey.Length != 32)
        {
            return null;
        }

        byte[] aciBytes;
        try
        {
            aciBytes = Core.Util.AciBytes.ToUuidBytes(aci);
        }
        catch
        {
            return null;
        }

        var aci17 = new byte[17];
        aci17[0] = 0;
        aciBytes.CopyTo(aci17, 1);

        var backupId16 = new byte[16];
        var aesKey = new byte[32];
        var hmacKey = new byte[32];
        SignalMutPointer key = default;

        try
        {
            unsafe
            {
                fixed (byte* ephPtr = ephemeralBackupKey)
                fixed (byte* aciPtr = aci17)
                fixed (byte* biPtr = backupId16)
                {
                    // The backup id must be derived first, because the key constructor consumes
                    // both the ephemeral key and the 16-byte id written into backupId16.
                    LibSignalInterop.Check(BackupKeyDeriveBackupId((nint)biPtr, (nint)ephPtr, (nint)aciPtr));
                    LibSignalInterop.Check(MessageBackupKeyFromBackupKeyAndBackupId(
                        out key,
                        (nint)ephPtr,
                        (nint)biPtr,
                        nint.Zero));
                }

                var constPtr = SignalConstPointer.From(key);
                fixed (byte* outAes = aesKey)
                fixed (byte* outHmac = hmacKey)
                {
                    LibSignalInterop.Check(MessageBackupKeyGetAesKey((nint)outAes, constPtr));
                    LibSignalInterop.Check(MessageBackupKeyGetHmacKey((nint)outHmac, constPtr));
                }
            }

            return new MessageBackupFile.Keys(aesKey, hmacKey);
        }
        catch
        {
            return null;
        }
        finally
        {
            if (key.Raw != nint.Zero)
            {
                _ = MessageBackupKeyDestroy(key);
            }
        }
    }
}
