/*
 * Computes an identity fingerprint for a local and a remote party through the native library. Both
 * identity keys are brought to the 33-byte form and deserialized into native public-key handles.
 * Those handles and the two 16-byte identifiers are combined into a native fingerprint, which is
 * read back as a display string and, when available, a scannable encoding. Every native handle
 * that was created is released in the finally block, whichever path is taken, and any exception is
 * turned into a null result.
 */
using System.Runtime.InteropServices;
using SignalCpf.Protocol.Crypto;
namespace SignalCpf.LibSignal.Native;

// Caching the result per (local, remote) pair is the caller's job.
public static class FingerprintNative
{
    /// <summary>
    /// Returns null whenever TryCreate does, so a caller cannot tell bad input from a native
    /// failure.
    /// </summary>
    public static string? TryCreateDisplayString(ReadOnlySpan<byte> localAci16, ReadOnlySpan<byte> localIdentityKey,
        ReadOnlySpan<byte> remoteAci16, ReadOnlySpan<byte> remoteIdentityKey)
        => TryCreate(localAci16, localIdentityKey, remoteAci16, remoteIdentityKey)?.DisplayString;

    public static unsafe NativeFingerprint? TryCreate(ReadOnlySpan<byte> localAci16, ReadOnlySpan<byte> localIdentityKey,
        ReadOnlySpan<byte> remoteAci16, ReadOnlySpan<byte> remoteIdentityKey)
    {
        // These guards run before any native allocation, so the early return needs no cleanup.
        // Identifiers must be exactly 16 bytes because the borrowed buffers below are built with a
        // fixed length of 16.
        if (!LibSignalNative.IsAvailable || localAci16.Length != 16 || remoteAci16.Length != 16
            || localIdentityKey.IsEmpty || remoteIdentityKey.IsEmpty)
            return null;

        // Handles start as default so the finally block can check Raw against zero to see which
        // ones were created. If the second deserialize throws, only localPub is freed.
        SignalMutPointer localPub = default;
        SignalMutPointer remotePub = default;
        SignalMutPointer fingerprint = default;
        try
        {
            localPub = LibSignalInterop.DeserializePublicKey(EnsureDjb(localIdentityKey));
            remotePub = LibSignalInterop.DeserializePublicKey(EnsureDjb(remoteIdentityKey));

            // Pinning keeps the identifier bytes at a fixed address during the native call. The
            // borrowed buffers only point into them and are not used after this block.
            fixed (byte* la = localAci16)
            fixed (byte* ra = remoteAci16)
            {
                var localBuf = new SignalBorrowedBuffer { Base = (nint)la, Length = 16 };
                var remoteBuf = new SignalBorrowedBuffer { Base = (nint)ra, Length = 16 };
                LibSignalInterop.Check(LibSignalNative.FingerprintNew(out fingerprint, 5200, 2,
                    localBuf, SignalConstPointer.From(localPub),
                    remoteBuf, SignalConstPointer.From(remotePub)));
            }

            LibSignalInterop.Check(LibSignalNative.FingerprintDisplayString(out var displayPtr, SignalConstPointer.From(fingerprint)));
            string? display;
            // The native string is copied into a managed string before it is freed, and it is
            // freed even if the copy throws.
            try { display = Marshal.PtrToStringUTF8(displayPtr); }
            finally { if (displayPtr != IntPtr.Zero) LibSignalNative.FreeString(displayPtr); }

            // An empty or whitespace display string counts as failure rather than being returned.
            if (string.IsNullOrWhiteSpace(display)) return null;

            // The scannable encoding is best-effort. If extracting it throws, the fingerprint is
            // still returned with an empty array.
            byte[] scannable = [];
            try
            {
                SignalOwnedBuffer scannableBuffer = default;
                LibSignalInterop.Check(LibSignalNative.FingerprintScannableEncoding(out scannableBuffer, SignalConstPointer.From(fingerprint)));
                scannable = LibSignalInterop.TakeBuffer(ref scannableBuffer);
            }
            catch { /* optional */ }

            return new NativeFingerprint(display, scannable);
        }
        catch
        {
            return null;
        }
        finally
        {
            // The fingerprint is released first, then the two public keys it was built from.
            if (fingerprint.Raw != IntPtr.Zero) LibSignalNative.FingerprintDestroy(fingerprint);
            if (localPub.Raw != IntPtr.Zero) LibSignalNative.PublicKeyDestroy(localPub);
            if (remotePub.Raw != IntPtr.Zero) LibSignalNative.PublicKeyDestroy(remotePub);
        }
    }

    // 32-byte keys lack the 0x05 type prefix; the native deserializer
    // needs the 33-byte DJB form.
    private static byte[] EnsureDjb(ReadOnlySpan<byte> key)
    {
        // A 33-byte key is assumed to already carry its type byte and is copied unchanged.
        if (key.Length == 33) return key.ToArray();
        if (key.Length == 32)
        {
            var result = new byte[33];
            // For example, a 32-byte key k becomes DjbType followed by k[0] to k[31], 33 bytes in
            // total.
            result[0] = Curve25519KeyPair.DjbType;
            key.CopyTo(result.AsSpan(1));
            return result;
        }
        // Any other length is passed through unchanged, and the native deserializer decides
        // whether to accept it.
        return key.ToArray();
    }
}

/// <summary>
/// Holds the copied display string and the scannable bytes, which are empty when the encoding could
/// not be read.
/// </summary>
public sealed record NativeFingerprint(string DisplayString, byte[] ScannableEncoding);
