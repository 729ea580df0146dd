/*
 * Formats the story detail pane: whether it shows, the sent time, the file size and the time
 * remaining. Non-positive or already-passed values yield an empty string.
 */
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Util;

/// <summary>动态详情区纯格式化 — 从 UI 层抽出以便 xUnit。</summary>
public static class StoryDetailsWire
{
    public static bool CanShow(bool hasSelectedStory, bool composerOpen, bool listEditorOpen) =>
        hasSelectedStory && !composerOpen && !listEditorOpen;

    public static string FormatSent(long timestampMs)
    {
        if (timestampMs <= 0)
            return "";
        return DateTimeOffset.FromUnixTimeMilliseconds(timestampMs).ToLocalTime()
            .ToString("yyyy-M-d HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static string FormatFileSize(long bytes)
    {
        if (bytes <= 0)
            return "";
        // 1536 bytes gives '1.5 KB' and 2048 gives '2 KB'.
        if (bytes < 1024)
            return bytes + " B";
        if (bytes < 1024 * 1024)
            return (bytes / 1024.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " KB";
        return (bytes / (1024.0 * 1024.0)).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " MB";
    }

    public static string FormatRemaining(long expiresAtMs, long nowMs)
    {
        if (expiresAtMs <= 0 || expiresAtMs <= nowMs)
            return "";
        // Whole minutes are truncated. For example, 1501 minutes split into 1 day, 1 hour and 1
        // minute and print '1 天 1 小时', because minutes are dropped once days are shown. Under a
        // minute prints '不到 1 分钟'.
        var minutes = (expiresAtMs - nowMs) / 60_000L;
        var days = minutes / 1440L;
        var hours = (minutes % 1440L) / 60L;
        var remMin = minutes % 60L;
        if (days > 0)
            return hours > 0 ? $"{days} 天 {hours} 小时" : $"{days} 天";
        if (hours > 0)
            return remMin > 0 ? $"{hours} 小时 {remMin} 分钟" : $"{hours} 小时";
        if (remMin > 0)
            return $"{remMin} 分钟";
        return "不到 1 分钟";
    }
}
