/*
 * Declares libsignal FFI entry points for the registration service and the session object it
 * holds: creating or resuming a session, submitting a captcha, requesting and submitting a
 * verification code, and reading session fields. The asynchronous calls take a promise pointer and
 * the async runtime, getters write through out parameters, and every nint result is the FFI error
 * pointer, zero on success.
 */
using System.Runtime.InteropServices;

namespace SignalCpf.LibSignal.Native;

/// <summary>
/// Internal, unlike the chat and provisioning bindings, so only this assembly calls these directly.
/// </summary>
internal static class FfiRegistrationNative
{
    [DllImport("signal_ffi", EntryPoint = "signal_registration_service_create_session", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint CreateSession(
        nint promise,
        SignalConstPointer asyncRuntime,
        SignalFfiRegistrationCreateSessionRequest request,
        SignalConstPointer connectChat);

    /// <summary>
    /// ResumeSession needs an earlier session id and number as UTF-8 pointers, where CreateSession
    /// takes a request struct.
    /// </summary>
    [DllImport("signal_ffi", EntryPoint = "signal_registration_service_resume_session", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint ResumeSession(
        nint promise,
        SignalConstPointer asyncRuntime,
        nint sessionIdUtf8,
        nint numberUtf8,
        SignalConstPointer connectChat);

    [DllImport("signal_ffi", EntryPoint = "signal_registration_service_destroy", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DestroyService(SignalMutPointer service);

    /// <summary>
    /// The session id comes back as a native string pointer in value, meaningful only when the
    /// result is zero.
    /// </summary>
    [DllImport("signal_ffi", EntryPoint = "signal_registration_service_session_id", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint GetSessionId(out nint value, SignalConstPointer service);

    /// <summary>
    /// Hands out a separate session handle, released with DestroySession rather than
    /// DestroyService.
    /// </summary>
    [DllImport("signal_ffi", EntryPoint = "signal_registration_service_registration_session", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint GetSession(out SignalMutPointer session, SignalConstPointer service);

    [DllImport("signal_ffi", EntryPoint = "signal_registration_service_submit_captcha", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint SubmitCaptcha(
        nint promise,
        SignalConstPointer asyncRuntime,
        SignalConstPointer service,
        nint captchaUtf8);

    /// <summary>
    /// transportUtf8 and clientUtf8 are UTF-8 string pointers; the outcome arrives through the
    /// promise.
    /// </summary>
    [DllImport("signal_ffi", EntryPoint = "signal_registration_service_request_verification_code", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint RequestVerificationCode(
        nint promise,
        SignalConstPointer asyncRuntime,
        SignalConstPointer service,
        nint transportUtf8,
        nint clientUtf8,
        SignalBorrowedBytestringArray languages);

    [DllImport("signal_ffi", EntryPoint = "signal_registration_service_submit_verification_code", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint SubmitVerificationCode(
        nint promise,
        SignalConstPointer asyncRuntime,
        SignalConstPointer service,
        nint codeUtf8);

    [DllImport("signal_ffi", EntryPoint = "signal_registration_session_destroy", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint DestroySession(SignalMutPointer session);

    /// <summary>
    /// Both bool getters marshal as one byte through I1, matching a native bool rather than the
    /// four-byte default.
    /// </summary>
    [DllImport("signal_ffi", EntryPoint = "signal_registration_session_get_allowed_to_request_code", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint GetAllowedToRequestCode(
        [MarshalAs(UnmanagedType.I1)] out bool value,
        SignalConstPointer session);

    [DllImport("signal_ffi", EntryPoint = "signal_registration_session_get_verified", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint GetVerified(
        [MarshalAs(UnmanagedType.I1)] out bool value,
        SignalConstPointer session);

    /// <summary>
    /// Wait times are unsigned seconds, read from the session handle, not the service.
    /// </summary>
    [DllImport("signal_ffi", EntryPoint = "signal_registration_session_get_next_sms_seconds", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint GetNextSmsSeconds(out uint value, SignalConstPointer session);

    [DllImport("signal_ffi", EntryPoint = "signal_registration_session_get_next_call_seconds", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint GetNextCallSeconds(out uint value, SignalConstPointer session);

    [DllImport("signal_ffi", EntryPoint = "signal_registration_session_get_next_verification_attempt_seconds", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint GetNextVerificationAttemptSeconds(
        out uint value,
        SignalConstPointer session);

    /// <summary>
    /// The requested information comes back as an owned buffer that the caller must free.
    /// </summary>
    [DllImport("signal_ffi", EntryPoint = "signal_registration_session_get_requested_information", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint GetRequestedInformation(
        out SignalOwnedBuffer value,
        SignalConstPointer session);
}
