/*
 * Holds the color strings for a light and a dark palette, chosen by the static IsDark flag. Each
 * property is recomputed on every read. Changing IsDark therefore affects only values read
 * afterward, and anything that copied a color earlier keeps the old one. Accent, OnAccent, Danger,
 * MessageMetaOutgoing and BubbleOutgoing are the same in both themes.
 */
namespace SignalCpf.Controls;

/// <summary>界面配色：浅色与深色两套，<see cref="IsDark"/> 切换（MainViewModel 的 IsDarkTheme 设置它）。</summary>
public static class AppTheme
{
    /// <summary>
    /// A single static flag, so one value applies to every reader in the process.
    /// </summary>
    public static bool IsDark { get; set; }

    public static string Window => IsDark ? "#121212" : "#FFFFFF";
    public static string Surface => IsDark ? "#1B1B1D" : "#FFFFFF";
    public static string Border => IsDark ? "#2E2E30" : "#E3E3E3";
    public static string Text => IsDark ? "#E9E9E9" : "#1B1B1B";
    public static string Muted => IsDark ? "#A0A0A6" : "#6B6B70";
    public static string Icon => IsDark ? "#C8C8CC" : "#5E5E5E";
    public static string Input => IsDark ? "#2A2A2C" : "#F0F0F2";
    public static string Accent => "#3B45FD";
    public static string OnAccent => "#FFFFFF";
    public static string Danger => "#D92D20";
    public static string Avatar => IsDark ? "#3A3F6B" : "#DDE1FF";
    public static string RowHover => IsDark ? "#242426" : "#F2F2F4";
    public static string RowSelected => IsDark ? "#2C2F4A" : "#E4E7FF";
    public static string Status => IsDark ? "#2A2A2C" : "#FFF4CC";
    public static string StatusFg => IsDark ? "#E9E9E9" : "#5C4A00";
    public static string MessageMeta => IsDark ? "#9A9AA0" : "#7A7A80";
    public static string MessageMetaOutgoing => "#DCE0FF";
    public static string MessageTranslation => IsDark ? "#8FB3FF" : "#2F6FD6";
    public static string BubbleIncoming => IsDark ? "#2A2A2C" : "#E9E9EB";
    public static string BubbleOutgoing => "#3B45FD";
}
