/*
 * Drives a phone-number verification session held in native libsignal code: it creates or resumes
 * the native registration service, submits captchas and codes, requests codes, and reads back the
 * session state. Each asynchronous operation hands pinned or unmanaged UTF-8 buffers to a native
 * call started through PromiseInvoker, and awaits only after the pinning scope ends, because the
 * native call is started synchronously inside the invoker. Creating and resuming also pass native
 * code a connect-chat bridge whose context cell holds a GCHandle to a ChatConnectionManager; once
 * a start succeeds, releasing that cell is left to the bridge's destroy callback. The native
 * service pointer in _service is the shared state: ResumeAsync replaces it, DisposeAsync clears
 * it, and after that the methods calling EnsureAlive throw.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using SignalCpf.Core.Options;
using SignalCpf.LibSignal.Native;
using SignalCpf.Net.Http;

namespace SignalCpf.Net.Ffi;

internal sealed class FfiRegistrationService : IAsyncDisposable
{
    /// <summary>
    /// Kept in static fields so the delegates stay reachable for as long as native code may call
    /// through the function pointers made from them.
    /// </summary>
    private static readonly GetConnectionManagerFn GetConnectionManagerCallback = GetConnectionManager;
    private static readonly DestroyBridgeFn DestroyBridgeCallback = DestroyBridge;

    /// <summary>
    /// Native registration service pointer; zero after DisposeAsync, which EnsureAlive treats as
    /// disposed, and swapped for a new one by ResumeAsync.
    /// </summary>
    private SignalMutPointer _service;
    private readonly SignalServerOptions _options;
    private readonly string _number;

    private FfiRegistrationService(SignalMutPointer service, SignalServerOptions options, string number)
    {
        _service = service;
        _options = options;
        _number = number;
    }

    public static async Task<FfiRegistrationService> CreateAsync(SignalServerOptions options, string number, CancellationToken cancellationToken)
    {
        // The manager is rooted by a normal GCHandle, and that handle's IntPtr is written into a
        // pointer-sized unmanaged cell that becomes the bridge context read by
        // GetConnectionManager.
        GCHandle managerHandle = GCHandle.Alloc(new ChatConnectionManager(options), GCHandleType.Normal);
        IntPtr bridgePointer = Marshal.AllocHGlobal(nint.Size);
        // Set only when native CreateSession accepts the bridge; until then the finally block
        // releases both the handle and the cell, so a failed start leaks neither.
        bool bridgeOwnedByNative = false;
        try
        {
            Marshal.WriteIntPtr(bridgePointer, GCHandle.ToIntPtr(managerHandle));
            IntPtr numberPointer = Marshal.StringToCoTaskMemUTF8(number);
            SignalFfiRegistrationCreateSessionRequest request = new()
            {
                Number = numberPointer,
            };
            IntPtr connectChat = NewConnectChatBridge(bridgePointer);

            IntPtr service = await PromiseInvoker.InvokePtrAsync(
                promise =>
                {
                    IntPtr error = FfiRegistrationNative.CreateSession(promise, ChatConnectionNative.Runtime, request, SignalConstPointer.From(connectChat));
                    // The number string and the bridge struct are freed as soon as CreateSession
                    // returns, whether or not it reported an error; the bridge struct is copied by
                    // native code, as noted at NewConnectChatBridge.
                    Marshal.FreeCoTaskMem(numberPointer);
                    Marshal.FreeHGlobal(connectChat);
                    if (error == IntPtr.Zero)
                    {
                        // From here the context cell is released through DestroyBridge, so the
                        // finally block leaves it alone even if the promise later fails.
                        bridgeOwnedByNative = true;
                    }
                    return error;
                },
                cancellationToken);

            // The pointer here is the value PromiseInvoker read out of the native result slot.
            return new FfiRegistrationService(SignalMutPointer.From(service), options, number);
        }
        finally
        {
            if (!bridgeOwnedByNative)
            {
                if (managerHandle.IsAllocated)
                {
                    managerHandle.Free();
                }
                Marshal.FreeHGlobal(bridgePointer);
            }
        }
    }

    /// <summary>
    /// Starts a new native session for the current session id and number, then replaces _service;
    /// the old service is destroyed only after the new one exists, so a failure leaves the current
    /// one in place.
    /// </summary>
    public async Task ResumeAsync(CancellationToken cancellationToken)
    {
        GCHandle managerHandle = GCHandle.Alloc(new ChatConnectionManager(_options), GCHandleType.Normal);
        IntPtr bridgePointer = Marshal.AllocHGlobal(nint.Size);
        bool bridgeOwnedByNative = false;
        try
        {
            Marshal.WriteIntPtr(bridgePointer, GCHandle.ToIntPtr(managerHandle));
            // Unlike the other calls, these strings are copied into unmanaged memory and freed
            // only after the await, in the inner finally, whether the promise settles or throws.
            byte[] sessionId = ChatConnectionNative.Utf8Z(GetSessionId(SignalConstPointer.From(_service)));
            byte[] number = ChatConnectionNative.Utf8Z(_number);
            IntPtr sessionIdPointer = Marshal.AllocHGlobal(sessionId.Length);
            IntPtr numberPointer = Marshal.AllocHGlobal(number.Length);
            try
            {
                Marshal.Copy(sessionId, 0, sessionIdPointer, sessionId.Length);
                Marshal.Copy(number, 0, numberPointer, number.Length);
                IntPtr service = await PromiseInvoker.InvokePtrAsync(
                    promise =>
                    {
                        // Here the bridge struct is built inside the start callback and freed
                        // right after ResumeSession returns.
                        IntPtr connectChat = NewConnectChatBridge(bridgePointer);
                        IntPtr error = FfiRegistrationNative.ResumeSession(promise, ChatConnectionNative.Runtime, sessionIdPointer, numberPointer, SignalConstPointer.From(connectChat));
                        Marshal.FreeHGlobal(connectChat);
                        if (error == IntPtr.Zero)
                        {
                            bridgeOwnedByNative = true;
                        }
                        return error;
                    },
                    cancellationToken);
                // Destroys the previous service only once the replacement pointer has been
                // obtained.
                if (_service.Raw != IntPtr.Zero)
                {
                    LibSignalInterop.Check(FfiRegistrationNative.DestroyService(_service));
                }
                _service = SignalMutPointer.From(service);
            }
            finally
            {
                Marshal.FreeHGlobal(sessionIdPointer);
                Marshal.FreeHGlobal(numberPointer);
            }
        }
        finally
        {
            if (!bridgeOwnedByNative)
            {
                if (managerHandle.IsAllocated)
                {
                    managerHandle.Free();
                }
                Marshal.FreeHGlobal(bridgePointer);
            }
        }
    }

    /// <summary>
    /// Submits a captcha token, then returns the refreshed session state from ReadState.
    /// </summary>
    public async Task<VerificationSessionResponse> SubmitCaptchaAsync(string captcha, CancellationToken cancellationToken)
    {
        EnsureAlive();
        // Utf8Z appends a terminating zero so native code receives a C string.
        byte[] value = Utf8Z(captcha);
        IntPtr valuePointer = IntPtr.Zero;
        Task<bool> submit;
        unsafe
        {
            // The array is pinned only inside this block, which covers the native start because
            // InvokeBoolAsync calls it synchronously before returning the task; the await sits
            // outside, since a pinned pointer cannot be held across an await.
            fixed (byte* valueData = value)
            {
                valuePointer = (IntPtr)valueData;
                submit = PromiseInvoker.InvokeBoolAsync(
                    promise => FfiRegistrationNative.SubmitCaptcha(promise, ChatConnectionNative.Runtime, SignalConstPointer.From(_service), valuePointer),
                    cancellationToken);
            }
        }
        // The bool result is discarded; failures surface as exceptions from the awaited task.
        await submit;
        return ReadState();
    }

    /// <summary>
    /// Asks the server to send a code over the given transport; languages are passed as one
    /// concatenated byte buffer plus an array of per-entry lengths.
    /// </summary>
    public async Task<VerificationSessionResponse> RequestCodeAsync(string transport, string client, IReadOnlyList<string> languages, CancellationToken cancellationToken)
    {
        byte[] transportBytes = Utf8Z(transport);
        byte[] clientBytes = Utf8Z(client);
        IntPtr transportPointer = IntPtr.Zero;
        IntPtr clientPointer = IntPtr.Zero;
        SignalBorrowedBytestringArray languageArray;
        Task<bool> request;
        unsafe
        {
            fixed (byte* transportData = transportBytes)
            fixed (byte* clientData = clientBytes)
            {
                transportPointer = (IntPtr)transportData;
                clientPointer = (IntPtr)clientData;
                byte[][] languageBytes = languages.Select(Utf8Z).ToArray();
                IntPtr[] languageData = new IntPtr[languageBytes.Length];
                // Lengths count UTF-8 bytes without the terminator that Utf8Z adds, so only the
                // language text reaches the joined buffer.
                UIntPtr[] lengths = languages.Select(value => (UIntPtr)Encoding.UTF8.GetByteCount(value)).ToArray();
                GCHandle[] pins = new GCHandle[languageBytes.Length];
                try
                {
                    for (int i = 0; i < languageBytes.Length; i++)
                    {
                        pins[i] = GCHandle.Alloc(languageBytes[i], GCHandleType.Pinned);
                        languageData[i] = pins[i].AddrOfPinnedObject();
                    }
                    // SignalBorrowedBytestringArray 要一段连续的字节：从上面钉住的各语言串（不含结尾的 0）依次拷出
                    byte[] joined = new byte[lengths.Sum(length => (int)length)];
                    // Example: languages "en" and "pt-BR" give lengths 2 and 5, a 7-byte joined
                    // buffer, and copies at offsets 0 and 2.
                    for (int i = 0, at = 0; i < languageData.Length; at += (int)lengths[i], i++)
                    {
                        Marshal.Copy(languageData[i], joined, at, (int)lengths[i]);
                    }
                    // The Lengths slice length is the number of languages, not a byte count; with
                    // no languages both arrays are empty and fixed yields null pointers with zero
                    // lengths.
                    fixed (byte* dataPointer = joined)
                    fixed (UIntPtr* lengthsPointer = lengths)
                    {
                        languageArray = new SignalBorrowedBytestringArray
                        {
                            Bytes = new SignalBorrowedBuffer { Base = (IntPtr)dataPointer, Length = (UIntPtr)joined.Length },
                            Lengths = new SignalBorrowedSliceOfUsize { Base = (IntPtr)lengthsPointer, Length = (UIntPtr)languageBytes.Length },
                        };
                        request = PromiseInvoker.InvokeBoolAsync(
                            promise => FfiRegistrationNative.RequestVerificationCode(promise, ChatConnectionNative.Runtime, SignalConstPointer.From(_service), transportPointer, clientPointer, languageArray),
                            cancellationToken);
                    }
                }
                finally
                {
                    // The per-language pins are freed once the native call has started; native
                    // code reads only the joined copy.
                    foreach (GCHandle pin in pins)
                    {
                        if (pin.IsAllocated)
                        {
                            pin.Free();
                        }
                    }
                }
            }
        }
        await request;
        return ReadState();
    }

    /// <summary>
    /// Same pattern as SubmitCaptchaAsync, for the verification code.
    /// </summary>
    public async Task<VerificationSessionResponse> SubmitCodeAsync(string code, CancellationToken cancellationToken)
    {
        EnsureAlive();
        byte[] value = Utf8Z(code);
        IntPtr valuePointer = IntPtr.Zero;
        Task<bool> submit;
        unsafe
        {
            fixed (byte* valueData = value)
            {
                valuePointer = (IntPtr)valueData;
                submit = PromiseInvoker.InvokeBoolAsync(
                    promise => FfiRegistrationNative.SubmitVerificationCode(promise, ChatConnectionNative.Runtime, SignalConstPointer.From(_service), valuePointer),
                    cancellationToken);
            }
        }
        await submit;
        return ReadState();
    }

    /// <summary>
    /// Builds a snapshot of the native session synchronously: fetches a session object from the
    /// service, reads each field through its own getter, and destroys the session in finally even
    /// if a getter fails.
    /// </summary>
    public VerificationSessionResponse ReadState()
    {
        EnsureAlive();
        SignalConstPointer service = SignalConstPointer.From(_service);
        LibSignalInterop.Check(FfiRegistrationNative.GetSession(out SignalMutPointer session, service));
        try
        {
            SignalConstPointer sessionHandle = SignalConstPointer.From(session);
            LibSignalInterop.Check(FfiRegistrationNative.GetAllowedToRequestCode(out bool allowed, sessionHandle));
            LibSignalInterop.Check(FfiRegistrationNative.GetVerified(out bool verified, sessionHandle));
            LibSignalInterop.Check(FfiRegistrationNative.GetNextSmsSeconds(out uint nextSms, sessionHandle));
            LibSignalInterop.Check(FfiRegistrationNative.GetNextCallSeconds(out uint nextCall, sessionHandle));
            LibSignalInterop.Check(FfiRegistrationNative.GetNextVerificationAttemptSeconds(out uint nextAttempt, sessionHandle));
            LibSignalInterop.Check(FfiRegistrationNative.GetRequestedInformation(out SignalOwnedBuffer buffer, sessionHandle));
            // TakeBuffer turns the owned native buffer into a managed array; each byte is one
            // requested-information kind.
            byte[] raw = LibSignalInterop.TakeBuffer(ref buffer);

            // Counters equal to uint.MaxValue become null. Byte 0 maps to "pushChallenge", 1 to
            // "captcha", anything else to "unknown:<n>"; for example bytes [1, 7] give ["captcha",
            // "unknown:7"]. Id is read from the service, not the session.
            return new VerificationSessionResponse
            {
                Id = GetSessionId(service),
                AllowedToRequestCode = allowed,
                Verified = verified,
                NextSms = OptionalSeconds(nextSms),
                NextCall = OptionalSeconds(nextCall),
                NextVerificationAttempt = OptionalSeconds(nextAttempt),
                RequestedInformation = raw
                    .Select(v => v == 0 ? "pushChallenge" : v == 1 ? "captcha" : $"unknown:{v}")
                    .ToList(),
            };
        }
        finally
        {
            LibSignalInterop.Check(FfiRegistrationNative.DestroySession(session));
        }
    }

    /// <summary>
    /// Clears _service before destroying it, so a second call does nothing and later EnsureAlive
    /// calls throw ObjectDisposedException; completes synchronously.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        SignalMutPointer service = _service;
        _service = default;
        if (service.Raw != IntPtr.Zero)
        {
            LibSignalInterop.Check(FfiRegistrationNative.DestroyService(service));
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Native callback: the context is the unmanaged cell holding the manager's GCHandle, so it
    /// reads the handle out, resolves the manager and returns its raw native handle; a zero context
    /// yields zero.
    /// </summary>
    private static IntPtr GetConnectionManager(IntPtr context) => context == IntPtr.Zero ? IntPtr.Zero : ((ChatConnectionManager)GCHandle.FromIntPtr(Marshal.ReadIntPtr(context)).Target!).Handle.Raw;

    // 连接桥（SignalFfiConnectChatBridgeStruct）由 native 复制保存；context 是存着管理器 GCHandle 的 bridgePointer。
    private static IntPtr NewConnectChatBridge(IntPtr context)
    {
        // The caller frees this struct once its native call returns; false skips destroying old
        // contents because the memory is fresh.
        IntPtr bridge = Marshal.AllocHGlobal(Marshal.SizeOf<SignalFfiConnectChatBridgeStruct>());
        Marshal.StructureToPtr(new SignalFfiConnectChatBridgeStruct
        {
            Context = context,
            GetConnectionManager = Marshal.GetFunctionPointerForDelegate(GetConnectionManagerCallback),
            Destroy = Marshal.GetFunctionPointerForDelegate(DestroyBridgeCallback),
        }, bridge, false);
        return bridge;
    }

    /// <summary>
    /// Native destroy callback for the bridge: frees the unmanaged context cell; a zero context is
    /// ignored.
    /// </summary>
    private static void DestroyBridge(IntPtr context)
    {
        if (context != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(context);
        }
    }

    /// <summary>
    /// Copies the native UTF-8 session id into a managed string and then frees the native string; a
    /// null pointer yields an empty id.
    /// </summary>
    private static string GetSessionId(SignalConstPointer service)
    {
        LibSignalInterop.Check(FfiRegistrationNative.GetSessionId(out IntPtr raw, service));
        try
        {
            return Marshal.PtrToStringUTF8(raw) ?? string.Empty;
        }
        finally
        {
            if (raw != IntPtr.Zero)
            {
                LibSignalNative.FreeString(raw);
            }
        }
    }

    /// <summary>
    /// uint.MaxValue means no value and becomes null; any other count, such as 30, passes through
    /// unchanged.
    /// </summary>
    private static long? OptionalSeconds(uint value) => value == uint.MaxValue ? null : value;

    /// <summary>
    /// Example: "1234" becomes five bytes, the last one zero.
    /// </summary>
    private static byte[] Utf8Z(string value)
    {
        return Encoding.UTF8.GetBytes(value + "\0");
    }

    private void EnsureAlive()
    {
        if (_service.Raw == IntPtr.Zero)
        {
            throw new ObjectDisposedException(nameof(FfiRegistrationService));
        }
    }

    /// <summary>
    /// Cdecl signatures for the bridge callbacks that native code invokes.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr GetConnectionManagerFn(IntPtr context);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DestroyBridgeFn(IntPtr context);
}
