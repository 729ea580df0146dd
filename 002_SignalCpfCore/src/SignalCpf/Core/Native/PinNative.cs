/*
 * Wraps libsignal calls that hash a PIN with a username and an mrenclave into an access key and an
 * encryption key, plus a call that derives an SVR registration lock from a 32-byte key. TryHash
 * normalizes the PIN and lends the PIN bytes, the mrenclave bytes and a NUL-terminated username to
 * the native hash constructor. It then reads both keys from the resulting object and destroys it
 * in finally. The Try methods turn unavailability, bad input and native errors into null.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SignalCpf.LibSignal.Native;

/// <summary>PIN 哈希（username + mrenclave）与 SVR 注册锁派生。</summary>
public static class PinNative
{
    [DllImport("signal_ffi", EntryPoint = "signal_pin_hash_from_username_mrenclave", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint PinHashFromUsernameMrenclave(
        out SignalMutPointer outHash,
        SignalBorrowedBuffer pin,
        nint usernameUtf8,
        SignalBorrowedBuffer mrenclave);

    [DllImport("signal_ffi", EntryPoint = "signal_pin_hash_access_key", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint PinHashAccessKey(
        nint out32,
        SignalConstPointer hash);

    [DllImport("signal_ffi", EntryPoint = "signal_pin_hash_encryption_key", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint PinHashEncryptionKey(
        nint out32,
        SignalConstPointer hash);

    [DllImport("signal_ffi", EntryPoint = "signal_pin_hash_destroy", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint PinHashDestroy(SignalMutPointer hash);

    [DllImport("signal_ffi", EntryPoint = "signal_svr_key_derive_registration_lock", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SvrKeyDeriveRegistrationLock(nint out32, nint svrKey32);

    public static bool IsSupported => LibSignalNative.IsAvailable;

    /// <summary>纯数字 PIN 不做 Unicode 规范化，其余 NFKD。</summary>
    public static byte[] Normalize(string pin)
    {
        // Surrounding whitespace is dropped before the digit check, so " 1234 " hashes the same as
        // "1234".
        var t = pin.Trim();
        if (t.Length == 0)
        {
            throw new ArgumentException("PIN 为空。", nameof(pin));
        }

        var digitsOnly = true;
        foreach (var c in t)
        {
            // Only ASCII 0-9 count as digits. Fullwidth "１２３４" fails this test, and NFKD then
            // folds it to "1234", so both inputs hash the same.
            if (c is < '0' or > '9')
            {
                digitsOnly = false;
                break;
            }
        }

        return digitsOnly
            ? Encoding.UTF8.GetBytes(t)
            : Encoding.UTF8.GetBytes(t.Normalize(NormalizationForm.FormKD));
    }

    /// <summary>
    /// 由 PIN、用户名与 mrenclave 计算 access key 与 encryption key（各 32 字节）；失败时返回 null。
    /// </summary>
    public static PinHashKeys? TryHash(string pin, string username, ReadOnlySpan<byte> mrenclave)
    {
        if (!IsSupported || string.IsNullOrWhiteSpace(username) || mrenclave.IsEmpty)
        {
            return null;
        }

        byte[] pinBytes;
        try
        {
            // An empty or whitespace-only PIN throws in Normalize and is reported here as null.
            pinBytes = Normalize(pin);
        }
        catch
        {
            return null;
        }

        // Spans cannot be captured by lambdas, so the mrenclave is copied to an array before the
        // nested borrow callbacks.
        var mrCopy = mrenclave.ToArray();
        SignalMutPointer hash = default;

        try
        {
            // Nesting the callbacks keeps every borrowed input pinned for the single native call.
            // The out argument writes the captured hash local, which finally later destroys.
            LibSignalInterop.WithBorrowedBuffer(pinBytes, pinBuf =>
                LibSignalInterop.WithBorrowedBuffer(mrCopy, mrBuf =>
                    WithUtf8Z(username, userPtr =>
                        LibSignalInterop.Check(PinHashFromUsernameMrenclave(out hash, pinBuf, userPtr, mrBuf)))));

            var accessKey = new byte[32];
            var encryptionKey = new byte[32];
            var constPtr = SignalConstPointer.From(hash);
            unsafe
            {
                fixed (byte* outAccess = accessKey)
                fixed (byte* outEnc = encryptionKey)
                {
                    LibSignalInterop.Check(PinHashAccessKey((nint)outAccess, constPtr));
                    LibSignalInterop.Check(PinHashEncryptionKey((nint)outEnc, constPtr));
                }
            }

            return new PinHashKeys(accessKey, encryptionKey);
        }
        catch
        {
            return null;
        }
        finally
        {
            if (hash.Raw != nint.Zero)
            {
                _ = PinHashDestroy(hash);
            }
        }
    }

    /// <summary>SVR 注册锁（32 字节）；svrKey 须为 32 字节输出密钥。</summary>
    public static byte[]? TryDeriveRegistrationLock(ReadOnlySpan<byte> svrKey)
    {
        // Any key length other than 32 returns null without calling the library.
        if (!IsSupported || svrKey.Length != 32)
        {
            return null;
        }

        var output = new byte[32];
        try
        {
            unsafe
            {
                fixed (byte* keyPtr = svrKey)
                fixed (byte* outPtr = output)
                {
                    LibSignalInterop.Check(SvrKeyDeriveRegistrationLock(
                        (nint)outPtr,
                        (nint)keyPtr));
                }
            }

            return output;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>registration_lock HTTP 参数：小写 hex。</summary>
    public static string ToLockHex(ReadOnlySpan<byte> lockBytes) =>
        Convert.ToHexString(lockBytes).ToLowerInvariant();

    /// <summary>
    /// Appends a NUL so the native side sees a C string, and pins the bytes only while body runs,
    /// so the pointer must not be kept after it returns.
    /// </summary>
    private static unsafe void WithUtf8Z(string value, Action<nint> body)
    {
        var bytes = Encoding.UTF8.GetBytes(value + "\0");
        fixed (byte* ptr = bytes)
        {
            body((nint)ptr);
        }
    }
}

/// <summary>
/// Holds the two 32-byte keys read from a PIN hash object.
/// </summary>
public sealed record PinHashKeys(byte[] AccessKey, byte[] EncryptionKey);
