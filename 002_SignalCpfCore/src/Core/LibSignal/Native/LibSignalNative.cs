/*
 * Finds and loads the signal_ffi native library once per process and declares P/Invoke entry
 * points into it. The static constructor runs Probe, which walks CandidateFilePaths lazily and
 * stops at the first file that loads. When that happens, a DllImport resolver for this assembly
 * returns the loaded handle, so the externs below bind to that file. If no candidate file loads,
 * Probe falls back to loading by library name through the default search. IsAvailable records
 * whether either route worked, and callers can check it before touching the externs, which would
 * otherwise fail to bind.
 */
using System.Runtime.InteropServices;

namespace SignalCpf.LibSignal.Native;

/// <summary>
/// signal_ffi（libsignal 原生库）探测与直接调用的入口。
/// 解析顺序同 RingRtcNative：环境变量 SIGNAL_FFI_PATH → 构建输出目录 → 仓库向上搜索 native。
/// 在输出目录以外找到时，为本程序集的 DllImport("signal_ffi") 指向该文件。
/// </summary>
public static class LibSignalNative
{
    /// <summary>
    /// Same string used by every DllImport here, which lets the resolver in Probe recognise the
    /// requested name by plain equality.
    /// </summary>
    public const string LibraryName = LibSignalInterop.LibraryName;

    /// <summary>
    /// Set only by the static constructor and never recomputed, so a library that appears on disk
    /// later in the process is not picked up.
    /// </summary>
    public static bool IsAvailable { get; }

    static LibSignalNative()
    {
        IsAvailable = Probe();
    }

    private static bool Probe()
    {
        try
        {
            // CandidateFilePaths is an iterator, so directories are computed on demand and
            // enumeration stops as soon as a file loads; exceptions it raises land in the catch
            // below.
            foreach (var path in CandidateFilePaths())
            {
                // Only existing files are tried and the first one that loads wins, so candidate
                // order is priority order.
                if (File.Exists(path) && NativeLibrary.TryLoad(path, out var handle))
                {
                    try
                    {
                        // Maps only the signal_ffi name to the loaded handle; returning
                        // IntPtr.Zero for any other name lets the runtime use its normal search
                        // for that import.
                        NativeLibrary.SetDllImportResolver(typeof(LibSignalNative).Assembly,
                            (name, _, _) => name == LibraryName ? handle : IntPtr.Zero);
                    }
                    catch (InvalidOperationException)
                    {
                        // 程序集已有解析器：输出目录里的库照常由 DllImport 找到
                    }

                    // Returns true whether or not the resolver could be registered.
                    return true;
                }
            }

            // Fallback when no candidate file loaded: both spellings go through the runtime's
            // default probing for this assembly; the handle is discarded and no resolver is set,
            // so imports rely on that same default lookup.
            foreach (var name in new[] { LibraryName, "libsignal_ffi" })
            {
                if (NativeLibrary.TryLoad(name, typeof(LibSignalNative).Assembly, null, out _))
                {
                    return true;
                }
            }
        }
        catch
        {
            // ignored
        }

        // Any exception during probing, including path errors raised inside the iterator, ends in
        // false instead of escaping the static constructor as a type initialization failure.
        return false;
    }

    private static IEnumerable<string> CandidateFilePaths()
    {
        // Per-platform file names, tried in this order inside each directory; e.g. on Linux a
        // directory D yields D/libsignal_ffi.so before D/signal_ffi.so.
        var fileNames = OperatingSystem.IsWindows()
            ? new[] { "signal_ffi.dll", "libsignal_ffi.dll" }
            : OperatingSystem.IsMacOS()
                ? new[] { "libsignal_ffi.dylib", "signal_ffi.dylib" }
                : new[] { "libsignal_ffi.so", "signal_ffi.so" };

        var dirs = new List<string>();
        // Skips null or blank entries and normalises to full paths, so the duplicate check at the
        // end compares like with like.
        void AddDir(string? dir)
        {
            if (!string.IsNullOrWhiteSpace(dir))
            {
                dirs.Add(Path.GetFullPath(dir));
            }
        }

        var env = Environment.GetEnvironmentVariable("SIGNAL_FFI_PATH");
        if (!string.IsNullOrWhiteSpace(env))
        {
            // A value naming an existing file is yielded first and as is; any other non-blank
            // value is treated as a directory, even one that does not exist.
            if (File.Exists(env))
            {
                yield return env;
            }
            else
            {
                AddDir(env);
            }
        }

        // An empty assembly location gives no usable directory, and AddDir skips it.
        AddDir(AppContext.BaseDirectory);
        AddDir(Path.GetDirectoryName(typeof(LibSignalNative).Assembly.Location));
        AddDir(Directory.GetCurrentDirectory());

        var baseDir = AppContext.BaseDirectory;
        if (!string.IsNullOrEmpty(baseDir))
        {
            // Locations relative to the base directory: a native subfolder, plus MonoBundle and
            // Resources folders one level up.
            AddDir(Path.Combine(baseDir, "native"));
            AddDir(Path.GetFullPath(Path.Combine(baseDir, "..", "MonoBundle")));
            AddDir(Path.GetFullPath(Path.Combine(baseDir, "..", "Resources")));
        }

        var repoDirs = new List<string>();
        // Walks from the current directory up to the root, recording a native subfolder at each
        // level; GetDirectoryName returns null at the root, which ends the loop.
        for (var dir = Directory.GetCurrentDirectory(); dir is not null; dir = Path.GetDirectoryName(dir))
        {
            repoDirs.Add(Path.Combine(dir, "native"));
            // The recorded folders are added only once a directory holding this solution file is
            // found, nearest first; e.g. cwd /a/b/c with the file in /a adds /a/b/c/native,
            // /a/b/native, /a/native. If no such file exists, none are added.
            if (File.Exists(Path.Combine(dir, "TransApp.sln")))
            {
                repoDirs.ForEach(AddDir);
                break;
            }
        }

        // Drops directories reached by more than one route, such as a base directory equal to the
        // current directory. The comparison is ordinal, so paths differing only in letter case
        // count as distinct.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var dir in dirs)
        {
            if (!seen.Add(dir))
            {
                continue;
            }

            foreach (var fileName in fileNames)
            {
                yield return Path.Combine(dir, fileName);
            }
        }
    }

    // --- 安全码 -------------------------------------------------------------

    [DllImport(LibraryName, EntryPoint = "signal_fingerprint_new", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FingerprintNew(out SignalMutPointer fingerprint, uint iterations, uint version,
        SignalBorrowedBuffer localIdentifier, SignalConstPointer localKey,
        SignalBorrowedBuffer remoteIdentifier, SignalConstPointer remoteKey);

    /// <summary>
    /// The display value comes back as a raw native pointer, not a managed string; FreeString
    /// accepts the same nint type.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "signal_fingerprint_display_string", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FingerprintDisplayString(out nint display, SignalConstPointer fingerprint);

    [DllImport(LibraryName, EntryPoint = "signal_fingerprint_scannable_encoding", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FingerprintScannableEncoding(out SignalOwnedBuffer encoding, SignalConstPointer fingerprint);

    /// <summary>
    /// Takes the mutable handle that FingerprintNew writes to its out parameter.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "signal_fingerprint_destroy", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint FingerprintDestroy(SignalMutPointer fingerprint);

    // --- 密钥 ---------------------------------------------------------------

    [DllImport(LibraryName, EntryPoint = "signal_publickey_destroy", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint PublicKeyDestroy(SignalMutPointer key);

    [DllImport(LibraryName, EntryPoint = "signal_privatekey_get_public_key", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint PrivateKeyGetPublicKey(out SignalMutPointer publicKey, SignalConstPointer privateKey);

    [DllImport(LibraryName, EntryPoint = "signal_privatekey_destroy", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint PrivateKeyDestroy(SignalMutPointer key);

    // --- ProfileKey --------------------------------------------------------

    [DllImport(LibraryName, EntryPoint = "signal_profile_key_get_profile_key_version", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint ProfileKeyGetProfileKeyVersion(nint out64, nint profileKey32, nint userId17);

    /// <summary>
    /// These ProfileKey functions take raw addresses as nint, so callers must pass pinned or native
    /// memory that stays valid for the whole call.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "signal_profile_key_derive_access_key", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint ProfileKeyDeriveAccessKey(nint out16, nint profileKey32);

    [DllImport(LibraryName, EntryPoint = "signal_profile_key_get_commitment", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint ProfileKeyGetCommitment(nint out97, nint profileKey32, nint userId17);

    // --- 群发送背书 ----------------------------------------------------------

    [DllImport(LibraryName, EntryPoint = "signal_group_send_endorsements_response_get_expiration", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint GroupSendEndorsementsGetExpiration(out ulong expiration, SignalBorrowedBuffer response);

    /// <summary>
    /// Writes its result as a SignalBytestringArray, the same struct type FreeBytestringArray
    /// accepts.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "signal_group_send_endorsements_response_receive_and_combine_with_service_ids", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint GroupSendEndorsementsReceiveAndCombine(out SignalBytestringArray endorsements,
        SignalBorrowedBuffer response, SignalBorrowedBuffer groupMembers, nint localUser17, ulong now,
        nint groupSecretParams289, SignalConstPointer serverPublicParams);

    [DllImport(LibraryName, EntryPoint = "signal_group_send_endorsement_combine", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint GroupSendEndorsementCombine(out SignalOwnedBuffer combined, SignalBorrowedSliceOfBuffers endorsements);

    [DllImport(LibraryName, EntryPoint = "signal_group_send_endorsement_to_token", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint GroupSendEndorsementToToken(out SignalOwnedBuffer token, SignalBorrowedBuffer endorsement,
        nint groupSecretParams289);

    [DllImport(LibraryName, EntryPoint = "signal_group_send_token_to_full_token", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint GroupSendTokenToFullToken(out SignalOwnedBuffer fullToken, SignalBorrowedBuffer token, ulong expiration);

    // --- 释放 ---------------------------------------------------------------

    [DllImport(LibraryName, EntryPoint = "signal_free_string", CallingConvention = CallingConvention.Cdecl)]
    public static extern void FreeString(nint value);

    /// <summary>
    /// Takes base pointer and length as two separate arguments, matching the two fields of the
    /// owned buffer structs.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "signal_free_buffer", CallingConvention = CallingConvention.Cdecl)]
    public static extern void FreeBuffer(nint data, nuint length);

    [DllImport(LibraryName, EntryPoint = "signal_free_bytestring_array", CallingConvention = CallingConvention.Cdecl)]
    public static extern void FreeBytestringArray(SignalBytestringArray array);
}
