using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace SignalCpf.LibSignal.Native;

/// <summary>
/// Native bindings for the call-link creation credential flow: request context
/// creation, receiving the server's response, presenting the credential and
/// deriving call-link public params. Every entry point returns null on failure.
/// </summary>
public static class CallLinkCreateNative
{
    [System.Runtime.InteropServices.DllImport("signal_ffi", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "signal_create_call_link_credential_request_context_new_deterministic")]
    private static extern nint NewRequestContext(out SignalOwnedBuffer outBuf, SignalBorrowedBuffer roomId, nint randomness32);

    [System.Runtime.InteropServices.DllImport("signal_ffi", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "signal_create_call_link_credential_request_context_get_request")]
    private static extern nint GetRequest(out SignalOwnedBuffer outBuf, SignalBorrowedBuffer context);

    [System.Runtime.InteropServices.DllImport("signal_ffi", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "signal_create_call_link_credential_request_context_receive_response")]
    private static extern nint ReceiveResponse(out SignalOwnedBuffer outBuf, SignalBorrowedBuffer context, SignalBorrowedBuffer response, nint userId17, SignalBorrowedBuffer genericServerParams);

    [System.Runtime.InteropServices.DllImport("signal_ffi", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "signal_create_call_link_credential_present_deterministic")]
    private static extern nint Present(out SignalOwnedBuffer outBuf, SignalBorrowedBuffer credential, SignalBorrowedBuffer roomId, nint userId17, SignalBorrowedBuffer genericServerParams, SignalBorrowedBuffer callLinkSecretParams, nint randomness32);

    [System.Runtime.InteropServices.DllImport("signal_ffi", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "signal_call_link_secret_params_get_public_params")]
    private static extern nint GetPublicParams(out SignalOwnedBuffer outBuf, SignalBorrowedBuffer secretParams);

    public static bool IsSupported => LibSignalNative.IsAvailable;

    /// <summary>
    /// Context is the blob later passed to TryReceive together with the server's response. Request
    /// is the serialized form derived from it.
    /// </summary>
    public readonly record struct RequestContext(byte[] Context, byte[] Request);

    /// <summary>
    /// Builds a credential request context and its serialized request for the
    /// given 32-byte roomId, using fresh random bytes. Null on any failure.
    /// </summary>
    public static unsafe RequestContext? TryNewRequest(ReadOnlySpan<byte> roomId)
    {
        if (!IsSupported || roomId.Length != 32)
        {
            return null;
        }

        // A span cannot be captured by the lambda below, so the room id is copied to an array
        // first. The same applies to the other ToArray calls.
        var room = roomId.ToArray();
        // The deterministic entry point takes randomness from the caller, so fresh bytes are drawn
        // on every call rather than reused.
        var randomness = RandomNumberGenerator.GetBytes(32);
        try
        {
            var ctx = LibSignalInterop.WithBorrowedBuffer(room, buf =>
            {
                // The native call reads the 32 random bytes through a raw pointer, which is valid
                // only while the array is pinned here, so the call must stay inside this block.
                fixed (byte* r = randomness)
                {
                    // Check receives the native status; any exception it or TakeBuffer throws
                    // lands in the catch below, so the caller only ever sees null.
                    _ = LibSignalInterop.Check(NewRequestContext(out var owned, buf, (nint)r));
                    return LibSignalInterop.TakeBuffer(ref owned);
                }
            });
            // A null or empty context counts as failure, so no request is derived from it.
            if (ctx is not { Length: > 0 })
            {
                return null;
            }

            var req = LibSignalInterop.WithBorrowedBuffer(ctx, buf =>
            {
                _ = LibSignalInterop.Check(GetRequest(out var owned, buf));
                return LibSignalInterop.TakeBuffer(ref owned);
            });
            return req is not { Length: > 0 } ? null : new RequestContext(ctx, req);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Passes the server's <paramref name="response"/> for the request
    /// <paramref name="context"/> to the native library, bound to the encoded
    /// <paramref name="aci"/> and the official generic server public params.
    /// Returns the resulting credential, or null on any failure.
    /// </summary>
    public static unsafe byte[]? TryReceive(bool staging, string aci, ReadOnlySpan<byte> context, ReadOnlySpan<byte> response)
    {
        if (!IsSupported || context.IsEmpty || response.IsEmpty)
        {
            return null;
        }
        // An aci that cannot be encoded yields null rather than an exception.
        if (!GroupV2Native.TryEncodeServiceId(aci, out var userId17))
        {
            return null;
        }

        // The staging flag picks which set of official generic server public params the response
        // is checked against.
        var server = CallLinkAuthNative.OfficialGenericServerPublicParams(staging);
        var ctx = context.ToArray();
        var resp = response.ToArray();
        try
        {
            // The nested borrows keep all three buffers valid until the innermost native call
            // returns.
            return LibSignalInterop.WithBorrowedBuffer(ctx, ctxBuf =>
                LibSignalInterop.WithBorrowedBuffer(resp, respBuf =>
                    LibSignalInterop.WithBorrowedBuffer(server, serverBuf =>
                    {
                        // The encoded service id goes to native code as a raw pointer, so it is
                        // pinned for the length of the call.
                        fixed (byte* a = userId17)
                        {
                            _ = LibSignalInterop.Check(ReceiveResponse(out var owned, ctxBuf, respBuf, (nint)a, serverBuf));
                            return LibSignalInterop.TakeBuffer(ref owned);
                        }
                    })));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a presentation of the call-link creation credential for the 32-byte
    /// <paramref name="roomId"/> with the given call-link secret params, using fresh
    /// random bytes. Null on any failure or bad input.
    /// </summary>
    public static unsafe byte[]? TryPresent(bool staging, string aci, ReadOnlySpan<byte> credential, ReadOnlySpan<byte> roomId, ReadOnlySpan<byte> secretParams)
    {
        // A room id of any length other than 32 bytes is rejected before any native work is done.
        if (!IsSupported || credential.IsEmpty || roomId.Length != 32 || secretParams.IsEmpty)
        {
            return null;
        }
        if (!GroupV2Native.TryEncodeServiceId(aci, out var userId17))
        {
            return null;
        }

        var server = CallLinkAuthNative.OfficialGenericServerPublicParams(staging);
        var cred = credential.ToArray();
        var room = roomId.ToArray();
        var secret = secretParams.ToArray();
        var randomness = RandomNumberGenerator.GetBytes(32);
        try
        {
            return LibSignalInterop.WithBorrowedBuffer(cred, credBuf =>
                LibSignalInterop.WithBorrowedBuffer(room, roomBuf =>
                    LibSignalInterop.WithBorrowedBuffer(server, serverBuf =>
                        LibSignalInterop.WithBorrowedBuffer(secret, secretBuf =>
                        {
                            // The service id and the randomness are both pinned, because Present
                            // reads each through a pointer.
                            fixed (byte* a = userId17)
                            fixed (byte* r = randomness)
                            {
                                _ = LibSignalInterop.Check(Present(out var owned, credBuf, roomBuf, (nint)a, serverBuf, secretBuf, (nint)r));
                                return LibSignalInterop.TakeBuffer(ref owned);
                            }
                        }))));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Derives the call-link public params from a call-link secret params blob.
    /// Null on any failure.
    /// </summary>
    public static unsafe byte[]? TryGetPublicParams(ReadOnlySpan<byte> secretParams)
    {
        if (!IsSupported || secretParams.IsEmpty)
        {
            return null;
        }

        var b = secretParams.ToArray();
        try
        {
            return LibSignalInterop.WithBorrowedBuffer(b, buf =>
            {
                _ = LibSignalInterop.Check(GetPublicParams(out var owned, buf));
                return LibSignalInterop.TakeBuffer(ref owned);
            });
        }
        catch
        {
            return null;
        }
    }
}
