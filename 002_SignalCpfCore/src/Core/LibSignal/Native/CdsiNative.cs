/*
 * Looks up phone numbers in Signal's contact discovery service (CDSI) through the native
 * signal_ffi library, turning phone-number strings into entries carrying ACI and PNI identifiers
 * plus a token for later delta requests. A single native async runtime and connection manager are
 * created lazily under one lock and kept in static fields. A per-manager user count keeps a
 * replaced manager alive until its last in-flight lookup releases it. Each lookup builds a native
 * request, then starts and completes it through two native promises, each bridged to a
 * TaskCompletionSource via a GCHandle passed as callback context, and frees all native objects in
 * a finally block.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Linq;

namespace SignalCpf.LibSignal.Native;

/// <summary>
/// CDSI directory lookup through libsignal's native client runtime (signal_ffi).
/// </summary>
public static class CdsiNative
{
    /// <summary>
    /// Environment values are passed straight to ConnectionManagerNew; the build variant constant
    /// is the buildVariant argument it always receives.
    /// </summary>
    public const byte EnvironmentStaging = 0;
    public const byte EnvironmentProduction = 1;
    public const byte BuildVariantProduction = 0;

    /// <summary>
    /// LookupAsync throws InvalidOperationException when this is false.
    /// </summary>
    public static bool IsSupported => LibSignalNative.IsAvailable;

    /// <summary>
    /// Produces the form the native request receives, e.g. 15551234567 becomes "+15551234567";
    /// leading zeros in the original digits are lost because the value is numeric.
    /// </summary>
    public static string FormatE164(ulong value) => "+" + value;

    /// <summary>Reject bogus or placeholder numbers before spending a CDSI lookup slot.</summary>
    public static bool TryParseE164(string? raw, out ulong value)
    {
        // On every rejected input, value is left at zero.
        value = 0;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // Keeps only digits, so "+1 (555) 123-4567" becomes "15551234567", 11 digits, which passes
        // the length check below.
        var digits = new string((raw ?? string.Empty).Where(char.IsDigit).ToArray());
        var count = digits.Length;
        // Accepts 6 to 15 digits; within that range ulong parsing cannot overflow, and the
        // non-zero test rejects strings such as "000000".
        return count >= 6 && count <= 15
            && ulong.TryParse(digits, out value)
            && value != 0;
    }

    /// <summary>
    /// Returns null both for a span that is not exactly 16 bytes and for an all-zero span;
    /// otherwise GuidCompat.FromBytes builds the Guid and its string form is returned.
    /// </summary>
    public static string? GuidFromUuid16(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length != 16)
        {
            return null;
        }

        var allZero = true;
        foreach (var value in bytes)
        {
            if (value != 0)
            {
                allZero = false;
                break;
            }
        }

        return allZero ? null : Core.Compat.GuidCompat.FromBytes(bytes, true).ToString();
    }

    /// <summary>
    /// Full lookup: no previous numbers and no token, so the request never carries a token.
    /// </summary>
    public static Task<CdsiLookupResult> LookupAsync(
        byte environment,
        string userAgent,
        string username,
        string password,
        IReadOnlyList<string> e164s,
        CancellationToken cancellationToken = default) =>
        LookupAsync(environment, userAgent, username, password, e164s, null, null, cancellationToken);

    /// <summary>
    /// Query CDSI. Pass <paramref name="token"/> from the previous response with only the delta numbers in <paramref name="e164s"/>
    /// and those same numbers in <paramref name="previousE164s"/> for a small update request.
    /// </summary>
    public static async Task<CdsiLookupResult> LookupAsync(
        byte environment,
        string userAgent,
        string username,
        string password,
        IReadOnlyList<string> e164s,
        IReadOnlyList<string>? previousE164s,
        byte[]? token,
        CancellationToken cancellationToken = default)
    {
        if (!IsSupported)
        {
            throw new InvalidOperationException("CDSI 需要 signal_ffi。");
        }

        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            throw new ArgumentException("CDSI 目录凭证为空。");
        }

        // An empty list never touches native code and hands back the caller's token (or an empty
        // array), so the caller can keep using it.
        if (e164s.Count == 0)
        {
            return new CdsiLookupResult(Array.Empty<CdsiLookupEntry>(), token ?? []);
        }

        SignalMutPointer managerHandle;
        // Choosing the manager and incrementing its user count in one locked step means
        // ReleaseManager cannot destroy it in between; a second concurrent lookup raises its count
        // to 2.
        lock (Gate)
        {
            EnsureRuntime(environment, userAgent);
            managerHandle = _connectionManager;
            ManagerUsers[managerHandle.Raw] = ManagerUsers.TryGetValue(managerHandle.Raw, out var users) ? users + 1 : 1;
        }

        var request = new SignalMutPointer();
        var lookup = new SignalMutPointer();
        var response = new SignalFfiCdsiLookupResponse();
        var haveResponse = false;

        try
        {
            LibSignalInterop.Check(LookupRequestNew(out request));
            // Invalid numbers are skipped silently, so the request may hold fewer numbers than
            // were passed in.
            AddE164s(request, e164s, LookupRequestAddE164);
            if (previousE164s is not null && previousE164s.Count > 0)
            {
                AddE164s(request, previousE164s, LookupRequestAddPreviousE164);
            }

            // The token is attached only together with previous numbers; a token sent with no
            // previous list is ignored and a full lookup runs.
            if (token is { Length: > 0 } && previousE164s is { Count: > 0 })
            {
                LibSignalInterop.WithBorrowedBuffer(token, buf =>
                    LibSignalInterop.Check(LookupRequestSetToken(SignalConstPointer.From(request), buf)));
            }

            var runtime = SignalConstPointer.From(_runtime);
            var manager = SignalConstPointer.From(managerHandle);

            // First promise: the credentials are pinned as NUL-terminated UTF-8 only for the
            // duration of CdsiLookupNew; a non-zero return is a native error that InvokeAsync
            // raises.
            lookup = await InvokeAsync<SignalMutPointer>(promise =>
            {
                nint started = IntPtr.Zero;
                WithUtf8Z(username, userPtr =>
                {
                    WithUtf8Z(password, passPtr =>
                    {
                        started = CdsiLookupNew(promise, runtime, manager, userPtr, passPtr, SignalConstPointer.From(request));
                    });
                });
                return started;
            }, cancellationToken);

            // The token is read from the started lookup before completion and becomes the result's
            // token for the next delta request.
            var nextToken = TakeLookupToken(lookup);
            response = await InvokeAsync<SignalFfiCdsiLookupResponse>(
                promise => CdsiLookupComplete(promise, runtime, SignalConstPointer.From(lookup)),
                cancellationToken);
            // Set only once a response exists, so the finally block frees an entry list only when
            // native code actually produced one.
            haveResponse = true;
            return new CdsiLookupResult(TakeEntries(ref response), nextToken);
        }
        finally
        {
            // Cleanup runs on success, failure and cancellation alike, releasing the manager last
            // so its count drops only after the lookup that used it is destroyed.
            if (haveResponse)
            {
                FreeLookupResponseEntryList(response.Entries);
            }

            if (lookup.Raw != IntPtr.Zero)
            {
                CdsiLookupDestroy(lookup);
            }

            if (request.Raw != IntPtr.Zero)
            {
                LookupRequestDestroy(request);
            }

            ReleaseManager(managerHandle);
        }
    }

    /// <summary>
    /// Each accepted number is normalised to "+digits" before the add function sees it, so "(555)
    /// 123-4567" arrives as "+5551234567"; the first native error aborts the loop via Check.
    /// </summary>
    private static void AddE164s(SignalMutPointer request, IReadOnlyList<string> e164s, Func<SignalConstPointer, IntPtr, IntPtr> add)
    {
        foreach (var raw in e164s)
        {
            if (!TryParseE164(raw, out var value))
            {
                continue;
            }

            WithUtf8Z(FormatE164(value), ptr => LibSignalInterop.Check(add(SignalConstPointer.From(request), ptr)));
        }
    }

    /// <summary>
    /// The native-owned token buffer is handed to TakeBuffer, which returns its contents as a
    /// managed byte array.
    /// </summary>
    private static byte[] TakeLookupToken(SignalMutPointer lookup)
    {
        var buffer = new SignalOwnedBuffer();
        LibSignalInterop.Check(CdsiLookupToken(out buffer, SignalConstPointer.From(lookup)));
        return LibSignalInterop.TakeBuffer(ref buffer);
    }

    /// <summary>
    /// Decrements the user count and removes the entry at zero; the manager is destroyed only if
    /// EnsureRuntime retired it, so the current manager survives for reuse. Example: two lookups,
    /// an environment switch retires their manager, the first release leaves 1, the second destroys
    /// it.
    /// </summary>
    private static void ReleaseManager(SignalMutPointer manager)
    {
        lock (Gate)
        {
            var users = ManagerUsers[manager.Raw] - 1;
            if (users > 0)
            {
                ManagerUsers[manager.Raw] = users;
                return;
            }

            ManagerUsers.Remove(manager.Raw);
            if (RetiredManagers.Remove(manager.Raw))
            {
                ConnectionManagerDestroy(manager);
            }
        }
    }

    /// <summary>First call (or environment change) constructs Runtime + ConnectionManager; later calls reuse them.</summary>
    private static void EnsureRuntime(byte environment, string userAgent)
    {
        // Monitor locks are re-entrant, so entering Gate again when called from LookupAsync while
        // it is already held does not deadlock.
        lock (Gate)
        {
            // The runtime is created once and kept across environment changes; only the connection
            // manager is replaced.
            if (_runtime.Raw == IntPtr.Zero)
            {
                LibSignalInterop.Check(TokioAsyncContextNew(out _runtime));
            }

            if (_connectionManager.Raw != IntPtr.Zero && _environment == environment)
            {
                return;
            }

            // A manager still counted in ManagerUsers is parked in RetiredManagers for
            // ReleaseManager to destroy; an unused one is destroyed immediately.
            if (_connectionManager.Raw != IntPtr.Zero)
            {
                if (ManagerUsers.ContainsKey(_connectionManager.Raw))
                {
                    RetiredManagers[_connectionManager.Raw] = _connectionManager;
                }
                else
                {
                    ConnectionManagerDestroy(_connectionManager);
                }

                _connectionManager = default;
            }

            var map = new SignalMutPointer();
            // An empty string map is created with zero initial capacity and passed as the remote
            // config argument.
            LibSignalInterop.Check(BridgedStringMapNew(out map, 0));
            try
            {
                // A blank user agent is replaced by a fixed default string.
                WithUtf8Z(string.IsNullOrWhiteSpace(userAgent) ? "Signal-Desktop/8.20.0" : userAgent, ua =>
                    LibSignalInterop.Check(ConnectionManagerNew(out _connectionManager, environment, ua, map, BuildVariantProduction)));
            }
            catch
            {
                // The map is destroyed here only when manager creation throws.
                BridgedStringMapDestroy(map);
                throw;
            }

            // Recorded only after creation succeeds; the initial 0xFF matches neither environment
            // constant.
            _environment = environment;
        }
    }

    /// <summary>
    /// Reads the native entry array in place and copies each entry into managed objects; the native
    /// list itself is freed by LookupAsync's finally block, not here. A null base or zero length
    /// yields an empty list.
    /// </summary>
    private static unsafe List<CdsiLookupEntry> TakeEntries(ref SignalFfiCdsiLookupResponse response)
    {
        var entries = new List<CdsiLookupEntry>();
        if (response.Entries.Base == IntPtr.Zero || response.Entries.Length == 0)
        {
            return entries;
        }

        var count = (int)response.Entries.Length;
        var array = (SignalFfiCdsiLookupResponseEntry*)response.Entries.Base;
        for (var index = 0; index < count; index++)
        {
            var item = array[index];
            // Entries whose number is zero are dropped rather than formatted as "+0".
            if (item.E164 == 0)
            {
                continue;
            }

            entries.Add(new CdsiLookupEntry(
                FormatE164(item.E164),
                GuidFromUuid16(new ReadOnlySpan<byte>(item.Aci, 16)),
                GuidFromUuid16(new ReadOnlySpan<byte>(item.Pni, 16))));
        }

        return entries;
    }

    // MARK: - Promises

    private interface IPromiseBox
    {
        /// <summary>
        /// Lets OnComplete finish a box of any result type without knowing T.
        /// </summary>
        void Complete(nint error, nint result);
    }

    private sealed class PromiseBox<T> : IPromiseBox where T : struct
    {
        /// <summary>
        /// Asynchronous continuations keep awaiting code from running on the native callback thread
        /// inside Complete.
        /// </summary>
        public readonly TaskCompletionSource<T> Tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void Complete(nint error, nint result)
        {
            // Check converts the native error into an exception; if it does not throw, handling
            // continues with the result pointer.
            if (error != IntPtr.Zero)
            {
                try
                {
                    LibSignalInterop.Check(error);
                }
                catch (Exception ex)
                {
                    Tcs.TrySetException(ex);
                    return;
                }
            }

            if (result == IntPtr.Zero)
            {
                Tcs.TrySetException(new LibSignalException("CDSI produced no result"));
                return;
            }

            // result points at a native T, which is copied into managed memory: a lookup handle
            // for the first promise, the response struct for the second.
            Tcs.TrySetResult(Marshal.PtrToStructure<T>(result));
        }

        public PromiseBox()
        {
        }
    }

    // MARK: - Native types

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void PromiseCompleteFn(nint error, nint result, nint context);

    /// <summary>
    /// Passed to native start functions by address: Complete is the callback pointer, Context the
    /// GCHandle, and CancellationId is read back after the start call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SignalCPromise
    {
        public nint Complete;
        public nint Context;
        public ulong CancellationId;
    }

    // Must match the native #[repr(C)] layout.

    private struct SignalFfiCdsiLookupResponse
    {
        /// <summary>
        /// Entries is consumed by TakeEntries and freed with FreeLookupResponseEntryList;
        /// DebugPermitsUsed is never read.
        /// </summary>
        public SignalOwnedLookupResponseEntryList Entries;

        public int DebugPermitsUsed;
    }

    /// <summary>
    /// Three fields, 8 + 16 + 16 bytes; TakeEntries indexes the native array with this struct's
    /// size, so the layout must match the native one.
    /// </summary>
    private unsafe struct SignalFfiCdsiLookupResponseEntry
    {
        public ulong E164;

        public fixed byte Aci[16];

        public fixed byte Pni[16];
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SignalOwnedLookupResponseEntryList
    {
        public nint Base;

        public UIntPtr Length;
    }

    /// <summary>
    /// Guards ManagerUsers, RetiredManagers, _runtime, _connectionManager and _environment.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Keyed by the raw manager pointer, counting lookups currently using that manager.
    /// </summary>
    private static readonly Dictionary<IntPtr, int> ManagerUsers = new();
    private static readonly Dictionary<IntPtr, SignalMutPointer> RetiredManagers = new();
    /// <summary>
    /// Held in a static field so the delegate behind the function pointer given to native code is
    /// never collected.
    /// </summary>
    private static readonly PromiseCompleteFn CompleteCallback = OnComplete;
    private static byte _environment = 0xFF;

    // MARK: - P/Invoke

    [DllImport(LibSignalInterop.LibraryName, EntryPoint = "signal_tokio_async_context_new", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint TokioAsyncContextNew(out SignalMutPointer outCtx);

    /// <summary>
    /// Used by InvokeAsync's cancellation registration to cancel a running native promise by its
    /// id.
    /// </summary>
    [DllImport(LibSignalInterop.LibraryName, EntryPoint = "signal_tokio_async_context_cancel", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint TokioAsyncContextCancel(SignalConstPointer context, ulong cancellationId);

    [DllImport(LibSignalInterop.LibraryName, EntryPoint = "signal_bridged_string_map_new", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint BridgedStringMapNew(out SignalMutPointer outMap, uint initialCapacity);

    [DllImport(LibSignalInterop.LibraryName, EntryPoint = "signal_bridged_string_map_destroy", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint BridgedStringMapDestroy(SignalMutPointer p);

    [DllImport(LibSignalInterop.LibraryName, EntryPoint = "signal_connection_manager_new", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint ConnectionManagerNew(out SignalMutPointer outManager, byte environment, nint userAgentUtf8, SignalMutPointer remoteConfig, byte buildVariant);

    [DllImport(LibSignalInterop.LibraryName, EntryPoint = "signal_connection_manager_destroy", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint ConnectionManagerDestroy(SignalMutPointer p);

    [DllImport(LibSignalInterop.LibraryName, EntryPoint = "signal_lookup_request_new", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint LookupRequestNew(out SignalMutPointer outRequest);

    [DllImport(LibSignalInterop.LibraryName, EntryPoint = "signal_lookup_request_add_e164", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint LookupRequestAddE164(SignalConstPointer request, nint e164Utf8);

    [DllImport(LibSignalInterop.LibraryName, EntryPoint = "signal_lookup_request_add_previous_e164", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint LookupRequestAddPreviousE164(SignalConstPointer request, nint e164Utf8);

    [DllImport(LibSignalInterop.LibraryName, EntryPoint = "signal_lookup_request_set_token", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint LookupRequestSetToken(SignalConstPointer request, SignalBorrowedBuffer token);

    [DllImport(LibSignalInterop.LibraryName, EntryPoint = "signal_cdsi_lookup_token", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint CdsiLookupToken(out SignalOwnedBuffer outBuf, SignalConstPointer lookup);

    [DllImport(LibSignalInterop.LibraryName, EntryPoint = "signal_lookup_request_destroy", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint LookupRequestDestroy(SignalMutPointer p);

    [DllImport(LibSignalInterop.LibraryName, EntryPoint = "signal_cdsi_lookup_new", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint CdsiLookupNew(nint promise, SignalConstPointer asyncRuntime, SignalConstPointer connectionManager, nint usernameUtf8, nint passwordUtf8, SignalConstPointer request);

    [DllImport(LibSignalInterop.LibraryName, EntryPoint = "signal_cdsi_lookup_complete", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint CdsiLookupComplete(nint promise, SignalConstPointer asyncRuntime, SignalConstPointer lookup);

    [DllImport(LibSignalInterop.LibraryName, EntryPoint = "signal_cdsi_lookup_destroy", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint CdsiLookupDestroy(SignalMutPointer p);

    [DllImport(LibSignalInterop.LibraryName, EntryPoint = "signal_free_lookup_response_entry_list", CallingConvention = CallingConvention.Cdecl)]
    private static extern void FreeLookupResponseEntryList(SignalOwnedLookupResponseEntryList buffer);

    private static SignalMutPointer _runtime;

    private static SignalMutPointer _connectionManager;

    /// <summary>
    /// Roots the box with a GCHandle whose pointer is the native callback context; if the start
    /// call reports an error the handle is freed here and Check throws.
    /// </summary>
    private static Task<T> InvokeAsync<T>(
        Func<nint, nint> start,
        CancellationToken cancellationToken)
        where T : struct
    {
        var box = new PromiseBox<T>();
        var gcHandle = GCHandle.Alloc(box);
        var complete = Marshal.GetFunctionPointerForDelegate(CompleteCallback);
        var context = GCHandle.ToIntPtr(gcHandle);

        ulong cancelId;
        var started = StartPromise(complete, context, start, out cancelId);
        if (started != IntPtr.Zero)
        {
            gcHandle.Free();
            LibSignalInterop.Check(started);
        }

        // Cancellation is forwarded to the native runtime only when native code assigned a
        // non-zero id; errors from the cancel call are swallowed.
        if (cancellationToken.CanBeCanceled && cancelId != 0)
        {
            cancellationToken.Register(() =>
            {
                try { TokioAsyncContextCancel(SignalConstPointer.From(_runtime), cancelId); }
                catch { }
            });
        }

        // WaitAsync lets the caller see cancellation immediately; the native callback still
        // completes the box later, and OnComplete frees the handle then.
        return box.Tcs.Task.WaitAsync(cancellationToken);
    }

    private static unsafe nint StartPromise(
        nint complete,
        IntPtr context,
        Func<nint, nint> start,
        out ulong cancellationId)
    {
        var promise = new SignalCPromise
        {
            Complete = complete,
            Context = context,
            CancellationId = 0,
        };

        // The promise struct lives on this stack frame; its CancellationId is read back straight
        // after the call because native start code may fill it in.
        var raw = start((nint)(&promise));
        cancellationId = promise.CancellationId;
        return raw;
    }

    /// <summary>
    /// Recovers the box from the context handle, completes it, and frees the handle in finally even
    /// if completion throws.
    /// </summary>
    private static void OnComplete(nint error, nint result, nint context)
    {
        var handle = GCHandle.FromIntPtr(context);
        try
        {
            if (handle.Target is IPromiseBox box)
            {
                box.Complete(error, result);
            }
        }
        finally
        {
            if (handle.IsAllocated)
            {
                handle.Free();
            }
        }
    }

    // MARK: - Helpers

    private static unsafe void WithUtf8Z(string value, Action<IntPtr> body)
    {
        // Appends a NUL terminator for native C strings, e.g. "+15551234567" becomes 13 bytes; the
        // array is pinned only while body runs, so the pointer must not be kept afterwards.
        var bytes = Encoding.UTF8.GetBytes(value + "\0");
        fixed (byte* ptr = bytes)
        {
            body((IntPtr)ptr);
        }
    }

}
