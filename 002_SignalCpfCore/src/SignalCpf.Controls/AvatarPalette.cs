/*
 * Maps a title to one of twelve background/foreground color pairs through a hash, so the same
 * title always gets the same pair.
 */
namespace SignalCpf.Controls;

/// <summary>头像底色：按标题散列到固定的一组颜色，同一标题总得同一颜色。</summary>
public static class AvatarPalette
{
    private static readonly (string Background, string Foreground)[] Colors =
    [
        ("#E3E3FE", "#3338BC"), ("#DDE7FC", "#0D59F2"), ("#D8E8F0", "#086DA0"), ("#CDE4CD", "#067906"),
        ("#EAE0F8", "#7D45D1"), ("#F5E3FE", "#AA12E4"), ("#F6D8EC", "#B8057C"), ("#F5D7D7", "#C72A2A"),
        ("#FEF5D0", "#8F6D00"), ("#EAE6D5", "#6E6032"), ("#D2D2DC", "#4F4F6D"), ("#D7D7D9", "#5C5C5C"),
    ];

    public static string BackgroundFor(string? title) => Colors[Index(title)].Background;

    public static string ForegroundFor(string? title) => Colors[Index(title)].Foreground;

    private static int Index(string? title)
    {
        // Xor-then-multiply hash over UTF-16 chars that wraps in uint; a null title hashes like an
        // empty one, and the result is taken modulo 12.
        uint hash = 2166136261;
        foreach (char c in title ?? string.Empty)
            hash = (hash ^ c) * 16777619;
        return (int)(hash % (uint)Colors.Length);
    }
}
