/*
 * Maps a story text-background index to colours and writes it into a TextAttachment. Indices 0–4
 * are the Solids and 5–7 the GradientColors rows in order, so Count must equal Solids.Length plus
 * GradientColors.Length. Every method passes the index through Normalize first.
 */
using Belvevio;

namespace SignalCpf.Core.Util;

/// <summary>动态文字背景（5 纯色 + 3 渐变 = 8 档）循环。</summary>
public static class StoryBackgroundWire
{
    /// <summary>动态文字背景档位总数（索引 0..7）。</summary>
    public const int Count = 8;

    public static readonly uint[] Solids =
    [
        4285041620u,
        4287006657u,
        4290019212u,
        4287205768u,
        4283667331u
    ];

    public static readonly uint[][] GradientColors =
    [
        [4279871994u, 4285568983u, 4291926413u, 4294951785u],
        [4282660824u, 4285231326u, 4290213088u, 4294938254u],
        [4278206532u, 4281098053u, 4284780114u, 4287871076u]
    ];

    /// <summary>
    /// Each gradient row has four colours, matched one-to-one with these four stops.
    /// </summary>
    public static readonly float[] GradientPositions = [0, 0.33f, 0.66f, 1];

    /// <summary>
    /// Out-of-range indices fall back to 0 rather than wrapping, while Next wraps 7 around to 0.
    /// </summary>
    public static int Normalize(int index) => index is < 0 or >= Count ? 0 : index;

    public static int Next(int index) => (Normalize(index) + 1) % Count;

    public static string Label(int index) => $"背景：{Normalize(index) + 1}";

    public static bool IsGradient(int index) => Normalize(index) >= Solids.Length;

    public static uint DisplayColor(int index)
    {
        index = Normalize(index);
        // A gradient is represented by its first colour.
        return index < Solids.Length ? Solids[index] : GradientColors[index - Solids.Length][0];
    }

    public static string Brush(int index) => ToBrush(DisplayColor(index));

    /// <summary>
    /// The alpha byte is dropped, so 0xFF112233 gives '#112233'.
    /// </summary>
    public static string ToBrush(uint argb) => $"#{argb & 0xFFFFFFu:X6}";

    public static void Apply(TextAttachment text, int index)
    {
        index = Normalize(index);
        // A solid sets Color only. A gradient sets angle 180, its first and last colours as start
        // and end, and the full colour and position lists.
        if (index < Solids.Length)
        {
            text.Color = Solids[index];
            return;
        }

        var colors = GradientColors[index - Solids.Length];
        var gradient = new TextAttachment.Types.Gradient
        {
            Angle = 180,
            StartColor = colors[0],
            EndColor = colors[^1]
        };
        gradient.Colors.AddRange(colors);
        gradient.Positions.AddRange(GradientPositions);
        text.Gradient = gradient;
    }
}
