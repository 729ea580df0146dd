using System;
using System.Runtime.InteropServices;
using SignalCpf.Core.Util;

namespace SignalCpf.LibSignal.Native;

/// <summary>
/// Bindings for Signal's Call Link auth-credential flow (libsignal zkgroup
/// `call_links`):
///
/// <list type="number">
/// <item><c>signal_call_link_secret_params_derive_from_root_key</c></item>
/// <item><c>signal_call_link_auth_credential_response_receive</c></item>
/// <item><c>signal_call_link_auth_credential_present_deterministic</c></item>
/// </list>
///
/// The credential functions take a 17-byte encoded service id, the generic
/// server public params, a redemption time in seconds since the Unix epoch,
/// and (for the presentation) 32 bytes of randomness.
/// </summary>
public static class CallLinkAuthNative
{
    /// <summary>
    /// Base64-encoded production generic server public params.
    /// </summary>
    private const string ProductionGenericServerPublicParamsBase64 =
        "AeCO67P9mIv1yUHkdeZ9JF789GDbox61GvTqq3S4kYc1ADUWxWHQygU390tv1oRWt9WjkdZlU7mKkifF59ftjE+2ZlMmxns6I+ySiLpR8FEmfu+TGpVp3zYTjNV93obJJTyBCCsSHVETCyQRbKdCyb5TMa6LGrvcZaX0Q/VAavhuNA/m4kSiRMgSnYrUjGhVekdDnF+7xioo4wvFnxjIDh7uJQrYOWD6MloNGX7St5gbysTuQQ7i/HI38b9V8x8mKazuDSXxB//BKGZx/XHkK8cHX+QK1MPxYUVM1/CBI5oW";

    /// <summary>Staging equivalent of <see cref="ProductionGenericServerPublicParamsBase64"/>.</summary>
    private const string StagingGenericServerPublicParamsBase64 =
        "AYhaw+NbxtNLo/RlGFEsHd904hW38LpPJ59jYJlNmT4wwtyOq4xzCs/MyXsfRbIsAYhQjDnpE0rhFtWkMcn/kV740SISwFfpPHunrtZ9h0YWz5QNNbI5I3DRGUjhKXgMU7J7s7qOr0fdms+g0e+L9FMSjJLobDkOngp/m0B5TsxTyqLscJ5VyU69Cj8txImTfHMCKrYphYfRHO78RwPoz2g2tGUAzEbKHm12OgDna2qutkE5TvYqwZczvgZyLVHdHXpvdyOlEdv4afVyWkI7u/S0XYDonIJoHlxqJoTSepZR";

    [DllImport("signal_ffi", EntryPoint = "signal_call_link_secret_params_derive_from_root_key", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr DeriveSecretParams(
        out SignalOwnedBuffer outBuf,
        SignalBorrowedBuffer rootKey);

    [DllImport("signal_ffi", EntryPoint = "signal_call_link_auth_credential_response_receive", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr ReceiveAuthCredential(
        out SignalOwnedBuffer outBuf,
        SignalBorrowedBuffer response,
        IntPtr userId17,
        ulong redemptionTime,
        SignalBorrowedBuffer genericServerParams);

    [DllImport("signal_ffi", EntryPoint = "signal_call_link_auth_credential_present_deterministic", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr PresentAuthCredential(
        out SignalOwnedBuffer outBuf,
        SignalBorrowedBuffer credential,
        IntPtr userId17,
        ulong redemptionTime,
        SignalBorrowedBuffer genericServerParams,
        SignalBorrowedBuffer callLinkSecretParams,
        IntPtr randomness32);

    /// <summary>True when the FFI library is loadable on this machine.</summary>
    public static bool IsSupported => LibSignalNative.IsAvailable;

    /// <summary>
    /// Returns the production or staging generic server public params
    /// for the auth-credential flow.
    /// </summary>
    public static byte[] OfficialGenericServerPublicParams(bool staging) =>
        Convert.FromBase64String(staging ? StagingGenericServerPublicParamsBase64 : ProductionGenericServerPublicParamsBase64);

    /// <summary>
    /// Derives the <c>CallLinkSecretParams</c> from the 16-byte <c>rootKey</c>.
    /// </summary>
    public static byte[]? TryDeriveSecretParams(ReadOnlySpan<byte> rootKey)
    {
        // The root key must be exactly CallLinkUrl.RootKeyLength bytes; any other length yields
        // null without a native call.
        if (!IsSupported || rootKey.Length != CallLinkUrl.RootKeyLength) return null;
        try
        {
            // A span cannot be captured by the lambda, so the key is copied to an array to borrow
            // it.
            return LibSignalInterop.WithBorrowedBuffer(rootKey.ToArray(), buf =>
            {
                LibSignalInterop.Check(DeriveSecretParams(out var outBuf, buf));
                return LibSignalInterop.TakeBuffer(ref outBuf);
            });
        }
        catch { return null; }
    }

    /// <summary>
    /// Receives a server-issued <c>CallLinkAuthCredential</c> response. The
    /// returned bytes are the <c>CallLinkAuthCredential</c> itself, not the
    /// presentation — feed it into <see cref="TryCreatePresentation"/> next.
    /// </summary>
    public static unsafe byte[]? TryReceiveAuthCredential(
        bool staging,
        string aci,
        ulong redemptionTimeSeconds,
        ReadOnlySpan<byte> credentialResponse)
    {
        if (!IsSupported || credentialResponse.IsEmpty) return null;
        // The ACI is encoded into the 17-byte service id expected by the native call; an
        // unparseable ACI yields null before any buffers are created.
        if (!GroupV2Native.TryEncodeServiceId(aci, out var userId17)) return null;
        // staging selects which parameter set the response is checked against.
        var server = OfficialGenericServerPublicParams(staging);
        var responseBytes = credentialResponse.ToArray();
        try
        {
            return LibSignalInterop.WithBorrowedBuffer(responseBytes, buf =>
                LibSignalInterop.WithBorrowedBuffer(server, serverBuf =>
                {
                    // userId17 is pinned inside the innermost lambda, so its pointer is valid only
                    // for the native call.
                    fixed (byte* u = userId17)
                    {
                        LibSignalInterop.Check(ReceiveAuthCredential(out var outBuf,
                            buf, (nint)u, redemptionTimeSeconds, serverBuf));
                        return LibSignalInterop.TakeBuffer(ref outBuf);
                    }
                }));
        }
        catch { return null; }
    }

    /// <summary>
    /// Builds the raw presentation bytes (caller base64-wraps). The 32 bytes
    /// of randomness are generated up front.
    /// </summary>
    public static unsafe byte[]? TryCreatePresentation(
        bool staging,
        string aci,
        ulong redemptionTimeSeconds,
        ReadOnlySpan<byte> credential,
        ReadOnlySpan<byte> secretParams)
    {
        // Empty credential or secret params are rejected; secretParams is expected to come from
        // TryDeriveSecretParams.
        if (!IsSupported || credential.IsEmpty || secretParams.IsEmpty) return null;
        if (!GroupV2Native.TryEncodeServiceId(aci, out var userId17)) return null;
        var server = OfficialGenericServerPublicParams(staging);
        var cred = credential.ToArray();
        var secret = secretParams.ToArray();
        // The native function is deterministic given these 32 bytes, so each call draws new ones
        // and repeated presentations differ.
        var randomness = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        try
        {
            // All three buffers stay borrowed until PresentAuthCredential returns, and the result
            // is copied out inside the innermost scope.
            return LibSignalInterop.WithBorrowedBuffer(cred, credBuf =>
                LibSignalInterop.WithBorrowedBuffer(server, serverBuf =>
                    LibSignalInterop.WithBorrowedBuffer(secret, secretBuf =>
                    {
                        fixed (byte* u = userId17)
                        fixed (byte* r = randomness)
                        {
                            LibSignalInterop.Check(PresentAuthCredential(out var outBuf,
                                credBuf, (nint)u, redemptionTimeSeconds, serverBuf, secretBuf, (nint)r));
                            return LibSignalInterop.TakeBuffer(ref outBuf);
                        }
                    })));
        }
        catch { return null; }
    }
}
