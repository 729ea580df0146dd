/*
 * Turns an account entropy pool string into a 32-byte backup key, then runs the backup auth
 * credential exchange through libsignal's FFI: create a request context, pull the request out of
 * it, finish the credential with the server's response, and then present it or read its level. It
 * can also sign a presentation with an EC key derived from the backup key and the ACI. Inputs are
 * copied into managed arrays so they can be pinned or borrowed during each native call. Results
 * come back as managed arrays taken from native-owned buffers. Each public method returns null if
 * the library is missing, an input is empty or the wrong size, or an exception is thrown inside
 * its try block.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace SignalCpf.LibSignal.Native;

/// <summary>
/// Bindings to libsignal's backup functions: account entropy pool → backup
/// key, backup auth credential request / receive / present, and signing with
/// the EC key derived from the backup key.
/// </summary>
public static class BackupAuthNative
{
    /// <summary>True when the FFI library is loadable on this machine.</summary>
    public static bool IsSupported => LibSignalNative.IsAvailable;

    /// <summary>
    /// Derives the backup key by passing the pool as a NUL-terminated UTF-8 string and a 32-byte
    /// output buffer. A null, empty or whitespace-only pool returns null without calling native
    /// code.
    /// </summary>
    public static unsafe byte[]? TryBackupKeyFromAep(string accountEntropyPool)
    {
        if (!IsSupported || string.IsNullOrWhiteSpace(accountEntropyPool)) return null;
        var output = new byte[32];
        try
        {
            // The output is pinned inside the callback, so both pointers stay fixed for the whole
            // native call and no longer.
            WithUtf8Z(accountEntropyPool, ptr =>
            {
                fixed (byte* outPtr = output)
                    LibSignalInterop.Check(DeriveBackupKey((nint)outPtr, ptr));
            });
            // This is reached only after Check accepts the native result, so a partly filled array
            // is never returned.
            return output;
        }
        catch { return null; }
    }

    /// <summary>
    /// Creates a request context for a backup auth credential round-trip.
    /// The returned blob carries the public request bytes (see
    /// <see cref="TryGetRequest"/>) and is passed back to
    /// <see cref="TryReceiveCredential"/> once the server responds.
    /// </summary>
    public static unsafe byte[]? TryCreateRequestContext(ReadOnlySpan<byte> backupKey, string aci)
    {
        // The native side receives only a raw key pointer with no length, so the 32-byte size is
        // enforced here.
        if (!IsSupported || backupKey.Length != 32) return null;
        byte[] uuidBytes;
        // A malformed ACI makes the conversion throw, which is turned into a null result.
        try { uuidBytes = SignalCpf.Core.Util.AciBytes.ToUuidBytes(aci); }
        catch { return null; }
        var keyArr = backupKey.ToArray();
        try
        {
            fixed (byte* keyPtr = keyArr)
            {
                var uuid = SignalUuid.FromBytes(uuidBytes);
                LibSignalInterop.Check(RequestContextNew(out var ctx, (nint)keyPtr, uuid));
                // TakeBuffer takes ctx by ref and copies the native-owned buffer out as the opaque
                // context blob.
                return LibSignalInterop.TakeBuffer(ref ctx);
            }
        }
        catch { return null; }
    }

    /// <summary>
    /// Finalises the credential from the request context and the server's
    /// response, checked against the official generic server public params.
    /// </summary>
    public static byte[]? TryReceiveCredential(ReadOnlySpan<byte> requestContext, ReadOnlySpan<byte> responseBytes, ulong redemptionTime, bool staging)
    {
        // redemptionTime is passed to native code as the expected redemption time. staging selects
        // which official server params the response is checked against.
        if (!IsSupported || requestContext.IsEmpty || responseBytes.IsEmpty) return null;
        var ctx = requestContext.ToArray();
        var response = responseBytes.ToArray();
        var server = CallLinkAuthNative.OfficialGenericServerPublicParams(staging);
        try
        {
            // The three borrows are nested, so the context, response and server params all stay
            // borrowed until ReceiveResponse returns. The credential bytes pass back out through
            // each layer.
            return LibSignalInterop.WithBorrowedBuffer(ctx, ctxBuf =>
                LibSignalInterop.WithBorrowedBuffer(response, respBuf =>
                    LibSignalInterop.WithBorrowedBuffer(server, serverBuf =>
                    {
                        LibSignalInterop.Check(ReceiveResponse(out var outBuf, ctxBuf, respBuf, redemptionTime, serverBuf));
                        return LibSignalInterop.TakeBuffer(ref outBuf);
                    })));
        }
        catch { return null; }
    }

    /// <summary>Produces a presentation of the credential using 32 bytes of fresh randomness.</summary>
    public static byte[]? TryPresent(ReadOnlySpan<byte> credential, bool staging)
    {
        if (!IsSupported || credential.IsEmpty) return null;
        var credBytes = credential.ToArray();
        var server = CallLinkAuthNative.OfficialGenericServerPublicParams(staging);
        // New randomness is drawn on each call. The deterministic native function therefore gives
        // a different presentation each time, even for the same credential.
        var randomness = RandomNumberGenerator.GetBytes(32);
        try
        {
            return LibSignalInterop.WithBorrowedBuffer(credBytes, cred =>
                LibSignalInterop.WithBorrowedBuffer(server, parms =>
                {
                    unsafe
                    {
                        fixed (byte* r = randomness)
                        {
                            // The randomness is pinned inside both borrow scopes, so all three
                            // inputs are valid together during the call.
                            LibSignalInterop.Check(PresentDeterministic(out var outBuf, cred, parms, (nint)r));
                            return LibSignalInterop.TakeBuffer(ref outBuf);
                        }
                    }
                }));
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns the serialized credential request held by the request context.
    /// </summary>
    public static byte[]? TryGetRequest(ReadOnlySpan<byte> requestContext)
    {
        if (!IsSupported || requestContext.IsEmpty) return null;
        var ctx = requestContext.ToArray();
        try
        {
            // Needs only the context blob, so it can be called any time after
            // TryCreateRequestContext and before or after the server replies.
            return LibSignalInterop.WithBorrowedBuffer(ctx, ctxBuf =>
            {
                LibSignalInterop.Check(GetRequest(out var outBuf, ctxBuf));
                return LibSignalInterop.TakeBuffer(ref outBuf);
            });
        }
        catch { return null; }
    }

    /// <summary>Extracts the 1-byte backup level carried by a finalised credential.</summary>
    public static byte? TryGetBackupLevel(ReadOnlySpan<byte> credential)
    {
        if (!IsSupported || credential.IsEmpty) return null;
        var credBytes = credential.ToArray();
        try
        {
            return LibSignalInterop.WithBorrowedBuffer(credBytes, buf =>
            {
                // The native call writes the level through this pointer. If it fails, Check
                // throws, so the initial 0 never reaches the caller.
                byte level = 0;
                unsafe { LibSignalInterop.Check(GetBackupLevel(&level, buf)); }
                return level;
            });
        }
        catch { return null; }
    }

    /// <summary>
    /// Derives an EC key pair from the backup key and a 17-byte ACI buffer, gets and serialises its
    /// public key, and signs the presentation bytes with the private key. The native key handles
    /// are freed in finally on every path that reaches the try.
    /// </summary>
    public static ZkProof? TrySignPresentation(ReadOnlySpan<byte> backupKey, string aci, ReadOnlySpan<byte> presentation)
    {
        if (!IsSupported || backupKey.Length != 32 || presentation.IsEmpty) return null;

        byte[] uuidBytes;
        try { uuidBytes = SignalCpf.Core.Util.AciBytes.ToUuidBytes(aci); }
        catch { return null; }
        // Layout: byte 0 is the prefix 0, and bytes 1 to 16 hold the UUID bytes of the ACI.
        var aci17 = new byte[17];
        aci17[0] = 0; // PREFIX_BACKUP_KEY
        uuidBytes.CopyTo(aci17, 1);

        var keyArr = backupKey.ToArray();
        var messageArr = presentation.ToArray();
        // Both handles start as default so the finally block can tell which of them were actually
        // created.
        SignalMutPointer keyPair = default;
        SignalMutPointer pub = default;
        try
        {
            byte[] pubBytes, sigBytes;
            unsafe
            {
                fixed (byte* keyPtr = keyArr)
                fixed (byte* entropyPtr = aci17)
                    LibSignalInterop.Check(DeriveEcKey(out keyPair, (nint)keyPtr, (nint)entropyPtr));
            }
            // The same key-pair handle, viewed as const, is used both to get the public key and to
            // sign.
            var keyPairConst = SignalConstPointer.From(keyPair);

            LibSignalInterop.Check(LibSignalNative.PrivateKeyGetPublicKey(out pub, keyPairConst));

            pubBytes = LibSignalInterop.SerializePublicKey(SignalConstPointer.From(pub));
            sigBytes = LibSignalInterop.Sign(keyPairConst, messageArr);

            return new ZkProof(pubBytes, sigBytes);
        }
        catch { return null; }
        finally
        {
            // Each handle is destroyed only if its pointer is non-zero, so a failure before or
            // during DeriveEcKey or PrivateKeyGetPublicKey frees only what exists.
            if (pub.Raw != IntPtr.Zero) LibSignalNative.PublicKeyDestroy(pub);
            if (keyPair.Raw != IntPtr.Zero) LibSignalNative.PrivateKeyDestroy(keyPair);
        }
    }

    /// <param name="PublicKey">Serialised public key of the key derived from the backup key.</param>
    /// <param name="Signature">Signature over <c>presentation</c>.</param>
    public sealed record ZkProof(byte[] PublicKey, byte[] Signature);

    // --- P/Invoke -------------------------------------------------------------

    [DllImport("signal_ffi", EntryPoint = "signal_account_entropy_pool_derive_backup_key", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr DeriveBackupKey(
        IntPtr out32,
        IntPtr accountEntropyUtf8);

    /// <summary>
    /// Like the other imports, this returns a native error pointer that callers pass to
    /// LibSignalInterop.Check.
    /// </summary>
    [DllImport("signal_ffi", EntryPoint = "signal_backup_auth_credential_request_context_get_request", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr GetRequest(
        out SignalOwnedBuffer outBuf,
        SignalBorrowedBuffer context);

    /// <summary>
    /// aci17 points to the 17-byte prefix-plus-UUID buffer built in TrySignPresentation. The
    /// resulting key must be freed with PrivateKeyDestroy.
    /// </summary>
    [DllImport("signal_ffi", EntryPoint = "signal_backup_key_derive_ec_key", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr DeriveEcKey(
        out SignalMutPointer outKey,
        IntPtr backupKey32,
        IntPtr aci17);

    /// <summary>
    /// The context is returned as an owned buffer, which TakeBuffer copies into a managed array.
    /// </summary>
    [DllImport("signal_ffi", EntryPoint = "signal_backup_auth_credential_request_context_new", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr RequestContextNew(
        out SignalOwnedBuffer outBuf,
        IntPtr backupKey32,
        SignalUuid uuid);

    [DllImport("signal_ffi", EntryPoint = "signal_backup_auth_credential_request_context_receive_response", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr ReceiveResponse(
        out SignalOwnedBuffer outBuf,
        SignalBorrowedBuffer context,
        SignalBorrowedBuffer response,
        ulong expectedRedemptionTime,
        SignalBorrowedBuffer serverParams);

    /// <summary>
    /// randomness32 must point to 32 readable bytes. The same randomness and inputs give the same
    /// presentation.
    /// </summary>
    [DllImport("signal_ffi", EntryPoint = "signal_backup_auth_credential_present_deterministic", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr PresentDeterministic(
        out SignalOwnedBuffer outBuf,
        SignalBorrowedBuffer credential,
        SignalBorrowedBuffer serverParams,
        IntPtr randomness32);

    /// <summary>
    /// Writes a single byte through outLevel, which TryGetBackupLevel points at a local.
    /// </summary>
    [DllImport("signal_ffi", EntryPoint = "signal_backup_auth_credential_get_backup_level", CallingConvention = CallingConvention.Cdecl)]
    private static unsafe extern IntPtr GetBackupLevel(
        byte* outLevel,
        SignalBorrowedBuffer credential);

    /// <summary>
    /// Appends a NUL terminator before encoding so native code can read the value as a C string.
    /// The pointer is valid only while body runs.
    /// </summary>
    private static unsafe void WithUtf8Z(string value, Action<IntPtr> body)
    {
        var bytes = Encoding.UTF8.GetBytes(value + "\0");
        fixed (byte* ptr = bytes) body((nint)ptr);
    }
}
