/*
 * Reports whether the RingRTC native library can be loaded, probing once in the static constructor
 * and caching the answer in IsAvailable. Probe first tries each platform-specific file path that
 * CandidateFilePaths yields, loading the first one that exists and loads. If none does, it lets
 * the runtime resolve the bare library names. Any exception during probing counts as unavailable.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace SignalCpf.LibSignal.Native;

/// <summary>
/// RingRTC native 库探测。
/// 解析顺序：环境变量 → 构建输出目录（exe 旁、.app native/Resources）→ 仓库向上搜索 native。
/// </summary>
public static class RingRtcNative
{
    public const string LibraryName = "ringrtc";

    public static bool IsAvailable { get; }

    static RingRtcNative()
    {
        // Runs once per process, so later changes to RINGRTC_PATH or to the working directory do
        // not change the result.
        IsAvailable = Probe();
    }

    private static bool Probe()
    {
        try
        {
            foreach (var path in CandidateFilePaths())
            {
                if (System.IO.File.Exists(path) && NativeLibrary.TryLoad(path, out _))
                {
                    return true;
                }
            }

            // Bare names leave the search to the runtime's own rules, and are tried only after
            // every candidate file has failed.
            foreach (var name in new[] { LibraryName, "libringrtc" })
            {
                if (NativeLibrary.TryLoad(name, out _))
                {
                    return true;
                }
            }
        }
        catch
        {
            // ignored
        }

        return false;
    }

    private static IEnumerable<string> CandidateFilePaths()
    {
        var fileNames = OperatingSystem.IsWindows()
            ? new[] { "ringrtc.dll", "libringrtc.dll" }
            : OperatingSystem.IsMacOS()
                ? new[] { "libringrtc.dylib", "ringrtc.dylib" }
                : new[] { "libringrtc.so", "ringrtc.so" };

        var dirs = new List<string>();
        void AddDir(string? dir)
        {
            if (!string.IsNullOrWhiteSpace(dir))
            {
                dirs.Add(Path.GetFullPath(dir));
            }
        }

        var env = Environment.GetEnvironmentVariable("RINGRTC_PATH");
        if (!string.IsNullOrWhiteSpace(env))
        {
            // A path naming an existing file is yielded before everything else and is not
            // deduplicated; otherwise the value is treated as a directory.
            if (System.IO.File.Exists(env))
            {
                yield return env;
            }
            else
            {
                AddDir(env);
            }
        }

        AddDir(AppContext.BaseDirectory);
        AddDir(Path.GetDirectoryName(typeof(RingRtcNative).Assembly.Location));
        AddDir(Directory.GetCurrentDirectory());

        var baseDir = AppContext.BaseDirectory;
        if (!string.IsNullOrEmpty(baseDir))
        {
            AddDir(Path.Combine(baseDir, "native"));
            AddDir(Path.GetFullPath(Path.Combine(baseDir, "..")));
            AddDir(Path.GetFullPath(Path.Combine(baseDir, "..", "MacOS")));
            AddDir(Path.GetFullPath(Path.Combine(baseDir, "..", "MonoBundle")));
            AddDir(Path.GetFullPath(Path.Combine(baseDir, "..", "Resources")));
        }

        var cwd = Directory.GetCurrentDirectory();
        var repoDirs = new List<string>();
        // Climbs from the working directory to the root, collecting each level's native folder,
        // but adds them only once a level holding SignalCpf.sln is found. From /a/b/c with the
        // solution in /a this adds /a/b/c/native, /a/b/native and /a/native; with no solution it
        // adds none.
        for (var dir = cwd; dir is not null; dir = Path.GetDirectoryName(dir))
        {
            repoDirs.Add(Path.Combine(dir, "native"));
            if (System.IO.File.Exists(Path.Combine(dir, "SignalCpf.sln")))
            {
                repoDirs.ForEach(AddDir);
                break;
            }
        }

        // Repeated directories are skipped case-insensitively, so each directory contributes its
        // two file names once, in insertion order.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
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
}
