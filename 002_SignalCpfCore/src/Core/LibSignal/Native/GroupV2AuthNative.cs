/*
 * Wraps the native group-auth and profile-key credential calls, all made against a server public
 * params handle cached per environment. EnsureServerParams decodes and deserializes the embedded
 * params the first time an environment is used and reuses the handle afterwards. Buffers are
 * handed to native code as raw pointers, so fixed sizes are checked up front. One flow receives an
 * auth credential and turns it into a presentation. The other builds a profile-key credential
 * request context and request, receives the expiring credential from the response, and presents
 * it. Exceptions inside each try become null or false.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
namespace SignalCpf.LibSignal.Native;

// Group auth uses the server-public-params based AuthCredentialWithPni flow.
public static class GroupV2AuthNative
{
    // Serialized production and staging server public params.
    private const string ProductionServerPublicParamsBase64 = "AMhf5ywVwITZMsff/eCyudZx9JDmkkkbV6PInzG4p8x3VqVJSFiMvnvlEKWuRob/1eaIetR31IYeAbm0NdOuHH8Qi+Rexi1wLlpzIo1gstHWBfZzy1+qHRV5A4TqPp15YzBPm0WSggW6PbSn+F4lf57VCnHF7p8SvzAA2ZZJPYJURt8X7bbg+H3i+PEjH9DXItNEqs2sNcug37xZQDLm7X36nOoGPs54XsEGzPdEV+itQNGUFEjY6X9Uv+Acuks7NpyGvCoKxGwgKgE5XyJ+nNKlyHHOLb6N1NuHyBrZrgtY/JYJHRooo5CEqYKBqdFnmbTVGEkCvJKxLnjwKWf+fEPoWeQFj5ObDjcKMZf2Jm2Ae69x+ikU5gBXsRmoF94GXTLfN0/vLt98KDPnxwAQL9j5V1jGOY8jQl6MLxEs56cwXN0dqCnImzVH3TZT1cJ8SW1BRX6qIVxEzjsSGx3yxF3suAilPMqGRp4ffyopjMD1JXiKR2RwLKzizUe5e8XyGOy9fplzhw3jVzTRyUZTRSZKkMLWcQ/gv0E4aONNqs4P+NameAZYOD12qRkxosQQP5uux6B2nRyZ7sAV54DgFyLiRcq1FvwKw2EPQdk4HDoePrO/RNUbyNddnM/mMgj4FW65xCoT1LmjrIjsv/Ggdlx46ueczhMgtBunx1/w8k8V+l8LVZ8gAT6wkU5J+DPQalQguMg12Jzug3q4TbdHiGCmD9EunCwOmsLuLJkz6EcSYXtrlDEnAM+hicw7iergYLLlMXpfTdGxJCWJmP4zqUFeTTmsmhsjGBt7NiEB/9pFFEB3pSbf4iiUukw63Eo8Aqnf4iwob6X1QviCWuc8t0LUlT9vALgh/f2DPVOOmR0RW6bgRvc7DSF20V/omg+YBw==";
    /// <summary>
    /// Decoded by OfficialServerPublicParams and then deserialized once per environment by
    /// EnsureServerParams.
    /// </summary>
    private const string StagingServerPublicParamsBase64 = "ABSY21VckQcbSXVNCGRYJcfWHiAMZmpTtTELcDmxgdFbtp/bWsSxZdMKzfCp8rvIs8ocCU3B37fT3r4Mi5qAemeGeR2X+/YmOGR5ofui7tD5mDQfstAI9i+4WpMtIe8KC3wU5w3Inq3uNWVmoGtpKndsNfwJrCg0Hd9zmObhypUnSkfYn2ooMOOnBpfdanRtrvetZUayDMSC5iSRcXKpdlukrpzzsCIvEwjwQlJYVPOQPj4V0F4UXXBdHSLK05uoPBCQG8G9rYIGedYsClJXnbrgGYG3eMTG5hnx4X4ntARBgELuMWWUEEfSK0mjXg+/2lPmWcTZWR9nkqgQQP0tbzuiPm74H2wMO4u1Wafe+UwyIlIT9L7KLS19Aw8r4sPrXZSSsOZ6s7M1+rTJN0bI5CKY2PX29y5Ok3jSWufIKcgKOnWoP67d5b2du2ZVJjpjfibNIHbT/cegy/sBLoFwtHogVYUewANUAXIaMPyCLRArsKhfJ5wBtTminG/PAvuBdJ70Z/bXVPf8TVsR292zQ65xwvWTejROW6AZX6aqucUjlENAErBme1YHmOSpU6tr6doJ66dPzVAWIanmO/5mgjNEDeK7DDqQdB1xd03HT2Qs2TxY3kCK8aAb/0iM0HQiXjxZ9HIgYhbtvGEnDKW5ILSUydqH/KBhW4Pb0jZWnqN/YgbWDKeJxnDbYcUob5ZY5Lt5ZCMKuaGUvCJRrCtuugSMaqjowCGRempsDdJEt+cMaalhZ6gczklJB/IbdwENW9KeVFPoFNFzhxWUIS5ML9riVYhAtE6JE5jX0xiHNVIIPthb458cfA8daR0nYfYAUKogQArm0iBezOO+mPk5vCNWI+wwkyFCqNDXz/qxl1gAntuCJtSfq9OC3NkdhQlgYQ==";

    /// <summary>
    /// Serializes lazy creation of both handles, so concurrent first callers deserialize at most
    /// once per environment.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// A zero Raw means not yet created. Once set, a handle stays for the rest of the process, and
    /// nothing in this class destroys it.
    /// </summary>
    private static SignalMutPointer _production;
    private static SignalMutPointer _staging;

    [DllImport("signal_ffi", EntryPoint = "signal_server_public_params_deserialize", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr ServerPublicParamsDeserialize(out SignalMutPointer outParams, SignalBorrowedBuffer buffer);

    /// <summary>
    /// Both ids are 17-byte service-id encodings passed as raw pointers. The redemption time is in
    /// seconds, as produced by DayStartUnixSeconds.
    /// </summary>
    [DllImport("signal_ffi", EntryPoint = "signal_server_public_params_receive_auth_credential_with_pni_as_service_id", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr ReceiveAuthCredential(out SignalOwnedBuffer outBuf, SignalConstPointer serverPublicParams,
        IntPtr aci17, IntPtr pni17, ulong redemptionTime, SignalBorrowedBuffer response);

    /// <summary>
    /// Takes 32 caller-supplied random bytes and the secret params as raw pointers with no length,
    /// so their sizes must already be right.
    /// </summary>
    [DllImport("signal_ffi", EntryPoint = "signal_server_public_params_create_auth_credential_with_pni_presentation_deterministic", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr CreatePresentation(out SignalOwnedBuffer outBuf, SignalConstPointer serverPublicParams,
        IntPtr randomness32, IntPtr secretParams289, SignalBorrowedBuffer authCredential);

    /// <summary>
    /// Writes into memory the caller provides rather than into an owned buffer, so the output must
    /// already be 473 bytes.
    /// </summary>
    [DllImport("signal_ffi", EntryPoint = "signal_server_public_params_create_profile_key_credential_request_context_deterministic", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr CreateProfileKeyRequestContext(IntPtr out473, SignalConstPointer serverPublicParams,
        IntPtr randomness32, IntPtr userId17, IntPtr profileKey32);

    /// <summary>
    /// Reads a 329-byte request out of an existing 473-byte context, again into memory the caller
    /// provides.
    /// </summary>
    [DllImport("signal_ffi", EntryPoint = "signal_profile_key_credential_request_context_get_request", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr ProfileKeyRequestContextGetRequest(IntPtr out329, IntPtr context473);

    /// <summary>
    /// Fills a caller-provided 153-byte credential from the context, the 497-byte response and a
    /// time in seconds.
    /// </summary>
    [DllImport("signal_ffi", EntryPoint = "signal_server_public_params_receive_expiring_profile_key_credential", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr ReceiveExpiringProfileKeyCredential(IntPtr out153, SignalConstPointer serverPublicParams,
        IntPtr context473, IntPtr response497, ulong currentTimeSeconds);

    /// <summary>
    /// Unlike the fixed-size calls above, the presentation comes back as an owned buffer that
    /// TakeBuffer copies and releases.
    /// </summary>
    [DllImport("signal_ffi", EntryPoint = "signal_server_public_params_create_expiring_profile_key_credential_presentation_deterministic", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr CreateProfileKeyPresentation(out SignalOwnedBuffer outBuf, SignalConstPointer serverPublicParams,
        IntPtr randomness32, IntPtr secretParams289, IntPtr credential153);

    /// <summary>
    /// Decodes the base64 on every call, so each caller gets its own array.
    /// </summary>
    public static byte[] OfficialServerPublicParams(bool staging)
        => Convert.FromBase64String(staging ? StagingServerPublicParamsBase64 : ProductionServerPublicParamsBase64);

    /// <summary>
    /// Truncates to the start of the UTC day. For example, 90000 seconds becomes 86400, because
    /// integer division drops the remainder.
    /// </summary>
    public static ulong DayStartUnixSeconds(DateTimeOffset now)
        => (ulong)(now.ToUnixTimeSeconds() / 86400 * 86400);

    // Lowercase hex of both parts, joined by ':' and base64-encoded.
    public static string FormatStorageBasicAuth(ReadOnlySpan<byte> publicParams, ReadOnlySpan<byte> presentation)
    {
        // For example, params 0xAB and presentation 0x01 0x02 give "ab:0102" before the base64
        // step, since ToHexString produces uppercase.
        var pp = Convert.ToHexString(publicParams).ToLowerInvariant();
        var pres = Convert.ToHexString(presentation).ToLowerInvariant();
        return Convert.ToBase64String(Encoding.UTF8.GetBytes($"{pp}:{pres}"));
    }

    /// <summary>
    /// Encodes both ids to 17 bytes and has native code receive the credential response for the
    /// given redemption time. Null comes back when the library is unavailable, the response is
    /// empty, an id cannot be encoded, or an exception occurs inside the try.
    /// </summary>
    public static unsafe byte[]? TryReceiveAuthCredential(bool staging, string aci, string pni,
        ulong redemptionTimeSeconds, ReadOnlySpan<byte> credentialResponse)
    {
        if (!LibSignalNative.IsAvailable || credentialResponse.IsEmpty) return null;
        if (!GroupV2Native.TryEncodeServiceId(aci, out var aci17)) return null;
        // The pni gets a PNI: prefix if it lacks one before it is encoded.
        if (!GroupV2Native.TryEncodeServiceId(NormalizePni(pni), out var pni17)) return null;
        // This call is outside the try, so an exception from building the params handle reaches
        // the caller.
        var serverPublicParams = EnsureServerParams(staging);
        try
        {
            return LibSignalInterop.WithBorrowedBuffer(credentialResponse, buf =>
            {
                fixed (byte* a = aci17)
                fixed (byte* p = pni17)
                {
                    SignalOwnedBuffer outBuf = default;
                    LibSignalInterop.Check(ReceiveAuthCredential(out outBuf, SignalConstPointer.From(serverPublicParams),
                        (IntPtr)a, (IntPtr)p, redemptionTimeSeconds, buf));
                    return LibSignalInterop.TakeBuffer(ref outBuf);
                }
            });
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Copies the secret and credential into arrays so they can be pinned inside the lambda, and
    /// draws 32 fresh random bytes for each call.
    /// </summary>
    public static unsafe byte[]? TryCreatePresentation(bool staging, ReadOnlySpan<byte> secretParams289,
        ReadOnlySpan<byte> authCredential)
    {
        if (!LibSignalNative.IsAvailable || secretParams289.Length != 289 || authCredential.IsEmpty) return null;
        var serverPublicParams = EnsureServerParams(staging);
        var randomness = RandomNumberGenerator.GetBytes(32);
        var secret = secretParams289.ToArray();
        var credential = authCredential.ToArray();
        try
        {
            return LibSignalInterop.WithBorrowedBuffer(credential, buf =>
            {
                fixed (byte* r = randomness)
                fixed (byte* s = secret)
                {
                    SignalOwnedBuffer outBuf = default;
                    LibSignalInterop.Check(CreatePresentation(out outBuf, SignalConstPointer.From(serverPublicParams),
                        (IntPtr)r, (IntPtr)s, buf));
                    return LibSignalInterop.TakeBuffer(ref outBuf);
                }
            });
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Runs two native steps in order. First the 473-byte context is built from the randomness, the
    /// 17-byte user id and the profile key. Then the 329-byte request is derived from that context.
    /// </summary>
    public static unsafe bool TryCreateProfileKeyCredentialRequest(bool staging, string serviceId,
        ReadOnlySpan<byte> profileKey32, out byte[] context473, out byte[] request329)
    {
        // Outputs start empty and are replaced only after both steps complete, so a false return
        // never exposes a half-filled context.
        context473 = [];
        request329 = [];
        if (!LibSignalNative.IsAvailable || profileKey32.Length != 32) return false;
        if (!GroupV2Native.TryEncodeServiceId(serviceId, out var userId17)) return false;
        var serverPublicParams = EnsureServerParams(staging);
        var randomness = RandomNumberGenerator.GetBytes(32);
        var context = new byte[473];
        var req = new byte[329];
        var key = profileKey32.ToArray();
        try
        {
            fixed (byte* r = randomness)
            fixed (byte* u = userId17)
            fixed (byte* k = key)
            fixed (byte* ctx = context)
                LibSignalInterop.Check(CreateProfileKeyRequestContext((IntPtr)ctx, SignalConstPointer.From(serverPublicParams),
                    (IntPtr)r, (IntPtr)u, (IntPtr)k));
            // The context is pinned again because the first fixed block has ended. It must already
            // hold the native output from the step above.
            fixed (byte* ctx = context)
            fixed (byte* rq = req)
                LibSignalInterop.Check(ProfileKeyRequestContextGetRequest((IntPtr)rq, (IntPtr)ctx));
            context473 = context;
            request329 = req;
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static unsafe byte[]? TryReceiveExpiringProfileKeyCredential(bool staging, ReadOnlySpan<byte> context473,
        ReadOnlySpan<byte> response497)
    {
        // Exact lengths are required because all three buffers go to native code as raw pointers
        // with no length.
        if (!LibSignalNative.IsAvailable || context473.Length != 473 || response497.Length != 497) return null;
        var serverPublicParams = EnsureServerParams(staging);
        var context = context473.ToArray();
        var response = response497.ToArray();
        var credential = new byte[153];
        // The current time is taken here rather than from the caller, unlike the redemption time
        // in TryReceiveAuthCredential.
        var now = (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        try
        {
            fixed (byte* ctx = context)
            fixed (byte* resp = response)
            fixed (byte* cred = credential)
                LibSignalInterop.Check(ReceiveExpiringProfileKeyCredential((IntPtr)cred,
                    SignalConstPointer.From(serverPublicParams), (IntPtr)ctx, (IntPtr)resp, now));
            return credential;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Pins the randomness, secret params and credential together for one native call, then copies
    /// out the owned result buffer.
    /// </summary>
    public static unsafe byte[]? TryCreateProfileKeyPresentation(bool staging, ReadOnlySpan<byte> secretParams289,
        ReadOnlySpan<byte> credential153)
    {
        if (!LibSignalNative.IsAvailable || secretParams289.Length != 289 || credential153.Length != 153) return null;
        var serverPublicParams = EnsureServerParams(staging);
        var randomness = RandomNumberGenerator.GetBytes(32);
        var secret = secretParams289.ToArray();
        var credential = credential153.ToArray();
        try
        {
            fixed (byte* r = randomness)
            fixed (byte* s = secret)
            fixed (byte* c = credential)
            {
                SignalOwnedBuffer outBuf = default;
                LibSignalInterop.Check(CreateProfileKeyPresentation(out outBuf,
                    SignalConstPointer.From(serverPublicParams), (IntPtr)r, (IntPtr)s, (IntPtr)c));
                return LibSignalInterop.TakeBuffer(ref outBuf);
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Trims whitespace and adds the prefix only when it is absent, matching case-insensitively.
    /// For example, " pni:abc " becomes "pni:abc", and "abc" becomes "PNI:abc".
    /// </summary>
    private static string NormalizePni(string pni)
    {
        var trimmed = pni.Trim();
        return trimmed.StartsWith("PNI:", StringComparison.OrdinalIgnoreCase) ? trimmed : $"PNI:{trimmed}";
    }

    /// <summary>
    /// Hands the cached handle to the group-send code. The handle is reused by later calls, so
    /// callers do not destroy it.
    /// </summary>
    internal static SignalMutPointer ServerParamsHandle(bool staging) => EnsureServerParams(staging);

    /// <summary>
    /// Both the check and the creation happen under Gate. If deserialization throws, nothing is
    /// cached and the next call tries again.
    /// </summary>
    private static SignalMutPointer EnsureServerParams(bool staging)
    {
        lock (Gate)
        {
            if ((staging ? _staging : _production).Raw != IntPtr.Zero)
                return staging ? _staging : _production;
            var serialized = OfficialServerPublicParams(staging);
            SignalMutPointer created = default;
            LibSignalInterop.WithBorrowedBuffer(serialized, buf =>
                LibSignalInterop.Check(ServerPublicParamsDeserialize(out created, buf)));
            // Only the requested environment's field is written, so production and staging are
            // initialized independently.
            if (staging) _staging = created; else _production = created;
            return created;
        }
    }
}
