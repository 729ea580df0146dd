/*
 * Registers a Chinese UI font and an emoji font with a CPF DrawingFactory under the fixed family
 * names below, UI font first. For the UI font, an Android-style system first gets the factory's
 * own system CJK registration, and only if that fails the check for U+4E2D are per-platform
 * candidate files loaded one by one until one passes the same check. Optional factory methods
 * (coverage probe, aliasing, system CJK registration) are looked up by name through reflection, so
 * a factory without them still works: a missing probe counts as covered, and missing alias or
 * registration methods are skipped. The emoji font is the first candidate file that exists and
 * loads without throwing.
 */
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using CPF.Drawing;

namespace SignalCpf.Controls;

public static class AppFonts
{
    /// <summary>
    /// Family name that every loaded UI font file is registered under and that the aliases point
    /// to.
    /// </summary>
    public const string UiFontFamily = "Microsoft YaHei UI";
    public const string EmojiFontFamily = "SignalCpfEmoji";

    /// <summary>
    /// 在首次取 Font 前注册字体。顺序：中文界面字体 → Emoji 字体。
    /// 控件里只用 <see cref="UiFontFamily"/>。
    /// </summary>
    public static void Register(DrawingFactory factory)
    {
        RegisterUiFont(factory);
        RegisterEmojiFont(factory);
    }

    private static void RegisterUiFont(DrawingFactory factory)
    {
        // The existence of this directory is what marks the system as Android here.
        if (Directory.Exists("/system/fonts"))
        {
            TryRegisterSystemCjk(factory);
            // Android：先注册系统 CJK 字体；若工厂支持探测且已覆盖中文字符，则无需再加载字体文件。
            if (factory.GetType().GetMethod("TypefaceCovers") is not null
                && TypefaceCovers(factory, UiFontFamily, 0x4E2D))
            {
                return;
            }
        }

        foreach (var path in CandidateUiFontPaths())
        {
            if (!File.Exists(path))
            {
                continue;
            }

            try
            {
                LoadFontFile(factory, path, UiFontFamily);
                // U+4E2D is the check character; if the factory has no probe this returns true, so
                // the first file that loads is accepted, otherwise a file without it is skipped
                // and the next one is loaded under the same family name.
                if (!TypefaceCovers(factory, UiFontFamily, 0x4E2D))
                {
                    continue;
                }

                // Requests for these two names then resolve to the loaded font; an exception
                // thrown by aliasing is caught below and the next file is tried.
                AliasFont(factory, UiFontFamily, "宋体");
                AliasFont(factory, UiFontFamily, "Microsoft YaHei");
                return;
            }
            catch
            {
                // 继续尝试下一个字体文件
            }
        }

        // Reached when no candidate exists, loads and covers U+4E2D; on Android this repeats the
        // registration attempted above.
        TryRegisterSystemCjk(factory);
    }

    private static void RegisterEmojiFont(DrawingFactory factory)
    {
        foreach (var path in CandidateEmojiFontPaths())
        {
            if (!File.Exists(path))
            {
                continue;
            }

            try
            {
                // No coverage check for emoji; if no candidate loads, no emoji family is
                // registered.
                LoadFontFile(factory, path, EmojiFontFamily);
                return;
            }
            catch
            {
                // 继续尝试下一个字体文件
            }
        }
    }

    private static void LoadFontFile(DrawingFactory factory, string path, string name)
    {
        // The stream is disposed as soon as LoadFont returns.
        using var stream = File.OpenRead(path);
        factory.LoadFont(stream, name);
    }

    private static IEnumerable<string> CandidateUiFontPaths()
    {
        // Win 常见中文主字体（7/8/10/11 均有）
        var winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // GetFolderPath returns an empty string when there is no Windows folder, so these paths
        // are only produced on Windows.
        if (!string.IsNullOrEmpty(winDir))
        {
            var fonts = Path.Combine(winDir, "Fonts");
            yield return Path.Combine(fonts, "msyh.ttc");
            yield return Path.Combine(fonts, "msyh.ttf");
            yield return Path.Combine(fonts, "msyhbd.ttc");
            yield return Path.Combine(fonts, "simhei.ttf");
            yield return Path.Combine(fonts, "simsun.ttc");
        }

        // The sequence is lazy, so the macOS asset search and the Android directory scans run only
        // after every earlier path has been rejected.
        if (OperatingSystem.IsMacOS())
        {
            // 系统中文正文字体 PingFang.ttc，也可能位于 AssetsV2 目录中。
            yield return "/System/Library/Fonts/PingFang.ttc";
            foreach (var p in FindMacPingFangAssets())
            {
                yield return p;
            }
            yield return "/System/Library/Fonts/Hiragino Sans GB.ttc";
            yield return "/System/Library/Fonts/STHeiti Light.ttc";
            yield return "/System/Library/Fonts/STHeiti Medium.ttc";
            yield return "/System/Library/Fonts/Supplemental/Songti.ttc";
            yield return "/Library/Fonts/Arial Unicode.ttf";
            yield return "/System/Library/Fonts/Supplemental/Arial Unicode.ttf";
        }
        else
        {
            // Linux 常见路径，随后为 Android 系统字体目录
            yield return "/usr/share/fonts/opentype/noto/NotoSansCJK-Regular.ttc";
            yield return "/usr/share/fonts/opentype/noto/NotoSansCJKsc-Regular.otf";
            yield return "/usr/share/fonts/noto-cjk/NotoSansCJK-Regular.ttc";
            yield return "/usr/share/fonts/noto-cjk/NotoSansCJKsc-Regular.otf";
            yield return "/usr/share/fonts/truetype/noto/NotoSansCJK-Regular.ttc";
            yield return "/usr/share/fonts/truetype/wqy/wqy-microhei.ttc";
            yield return "/usr/share/fonts/truetype/arphic/uming.ttc";
            yield return "/usr/share/fonts/truetype/droid/DroidSansFallbackFull.ttf";
            foreach (var p in AndroidCjkFontPaths())
            {
                yield return p;
            }
        }
    }

    /// <summary>Android /system/fonts 中文 CJK 优先级（保证最先尝试，避免 DroidSansFallback.ttf 优先于 NotoSansSC）。</summary>
    private static IEnumerable<string> AndroidCjkFontPaths()
    {
        // 优先级：Noto → SourceHan → DroidSansFallback → 厂商 UI 字体；逐目录尝试。
        var dirs = new[]
        {
            "/system/fonts", "/system/font", "/product/fonts", "/system/product/fonts",
            "/system_ext/fonts", "/vendor/fonts", "/data/fonts"
        };
        // Order here is priority: each directory is tried with the whole list before moving to the
        // next directory.
        var preferred = new[]
        {
            "NotoSansSC-Regular.otf", "NotoSansSC-VF.ttf", "NotoSansSC-VF.otf",
            "NotoSansHans-Regular.otf",
            "NotoSansCJK-Regular.ttc", "NotoSansCJK-VF.ttc", "NotoSansCJK-VF.otf",
            "NotoSansCJK-VF.ttf", "NotoSerifCJK-Regular.ttc",
            "SourceHanSansSC-Regular.otf", "SourceHanSansSC-Regular.ttf",
            "SourceHanSans-Regular.ttc",
            "DroidSansFallbackFull.ttf", "DroidSansFallback.ttf",
            // 厂商 UI 字体（排在最后）。
            "MiSans-Regular.ttf", "MiSansVF.ttf", "HarmonyOS_Sans_SC_Regular.ttf", "HarmonyOS_Sans.ttf",
        };
        // Ordinal, case-sensitive set shared by both passes, so a scanned file that was already
        // yielded from the preferred list is not yielded again.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var dir in dirs)
        {
            foreach (var file in preferred)
            {
                var p = Path.Combine(dir, file);
                if (seen.Add(p))
                {
                    yield return p;
                }
            }
        }

        // 兜底：扫目录，按文件名给中文 CJK 字体评分，避免遗漏各厂商自带 CJK 字体。
        var extras = new List<(int score, string path)>();
        foreach (var dir in dirs)
        {
            if (!Directory.Exists(dir))
            {
                continue;
            }
            IEnumerable<string> files;
            // A directory that cannot be listed is skipped rather than ending the sequence.
            try { files = Directory.EnumerateFiles(dir); }
            catch { continue; }
            foreach (var path in files)
            {
                if (!seen.Add(path))
                {
                    continue;
                }
                var score = AndroidFontFileScore(Path.GetFileName(path));
                if (score > 0)
                {
                    extras.Add((score, path));
                }
            }
        }
        // Highest score first, e.g. NotoSansCJKjp-Regular.otf (80 + 10 = 90) comes before
        // DroidSansFallback.ttf (70); List.Sort is unstable, so equal scores have no fixed order.
        extras.Sort((a, b) => b.score.CompareTo(a.score));
        foreach (var (_, path) in extras)
        {
            yield return path;
        }
    }

    /// <summary>Android 厂商自带中文 CJK 字体文件名评分（0 = 跳过）。</summary>
    private static int AndroidFontFileScore(string fileName)
    {
        // Checked first, so a name like NotoSansSymbols-Regular.ttf scores 0 even though it would
        // otherwise match.
        if (fileName.IndexOf("Emoji", StringComparison.OrdinalIgnoreCase) >= 0
            || fileName.IndexOf("Symbol", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return 0;
        }

        var score = 0;
        if (fileName.IndexOf("NotoSansSC", StringComparison.OrdinalIgnoreCase) >= 0
            || fileName.IndexOf("NotoSansHans", StringComparison.OrdinalIgnoreCase) >= 0
            || fileName.IndexOf("SourceHanSansSC", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score = 100;
        }
        else if (fileName.IndexOf("NotoSansCJK", StringComparison.OrdinalIgnoreCase) >= 0
                 || fileName.IndexOf("NotoSerifCJK", StringComparison.OrdinalIgnoreCase) >= 0
                 || fileName.IndexOf("SourceHan", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score = 80;
        }
        else if (fileName.IndexOf("DroidSansFallback", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score = 70;
        }
        else if (fileName.IndexOf("MiSans", StringComparison.OrdinalIgnoreCase) >= 0
                 || fileName.IndexOf("HarmonyOS", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score = 40;
        }
        else
        {
            return 0;
        }

        // Case-insensitive substring match, so any name containing "vf" also gets the bonus; e.g.
        // NotoSansSC-Bold.otf stays 100, MiSans-Medium.ttf stays 40.
        if (fileName.IndexOf("Regular", StringComparison.OrdinalIgnoreCase) >= 0
            || fileName.IndexOf("VF", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score += 10;
        }
        return score;
    }

    private static void AliasFont(DrawingFactory factory, string source, string alias)
    {
        // Does nothing when the factory has no AliasFont method.
        factory.GetType().GetMethod("AliasFont")?.Invoke(factory, new object?[] { source, alias });
    }

    private static bool TypefaceCovers(DrawingFactory factory, string name, int codepoint)
    {
        var method = factory.GetType().GetMethod("TypefaceCovers");
        if (method is null)
        {
            // No probe available: treat the font as covering the character so callers accept it.
            return true;
        }

        var result = method.Invoke(factory, new object?[] { name, codepoint });
        // A non-bool result counts as not covered.
        return result is bool ok && ok;
    }

    private static void TryRegisterSystemCjk(DrawingFactory factory)
    {
        // One argument is passed: an array holding the UI family name and the two alias names.
        factory.GetType().GetMethod("TryRegisterSystemCjk")?.Invoke(factory,
            new object?[] { new[] { UiFontFamily, "宋体", "Microsoft YaHei" } });
    }

    /// <summary>
    /// macOS 系统字体可能位于 /System/Library/AssetsV2/com_apple_MobileAsset_Font8/… 之下。
    /// </summary>
    private static IEnumerable<string> FindMacPingFangAssets()
    {
        const string root = "/System/Library/AssetsV2/com_apple_MobileAsset_Font8";
        // Missing root yields an empty sequence.
        if (!Directory.Exists(root))
        {
            yield break;
        }

        IEnumerable<string> matches;
        try
        {
            // Recursive search for every PingFang.ttc below the root, skipping folders that cannot
            // be read; an exception while setting up the search ends the sequence empty.
            matches = Directory.EnumerateFiles(root, "PingFang.ttc", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true });
        }
        catch
        {
            yield break;
        }

        foreach (var p in matches)
        {
            yield return p;
        }
    }

    private static IEnumerable<string> CandidateEmojiFontPaths()
    {
        // 随包自带（推荐：打 apk / win 安装包前放入）
        yield return Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", "NotoEmoji-Regular.ttf");
        // Files bundled next to the application are tried before the Windows system copy.
        yield return Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", "seguiemj.ttf");
        var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (!string.IsNullOrEmpty(win))
        {
            yield return Path.Combine(win, "Fonts", "seguiemj.ttf");
            yield return Path.Combine(win, "Fonts", "Seguiemj.ttf");
        }
    }
}
