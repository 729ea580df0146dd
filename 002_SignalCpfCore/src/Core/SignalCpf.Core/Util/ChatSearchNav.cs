namespace SignalCpf.Core.Util;

/// <summary>
/// Pure policy for in-chat search match navigation (F3 / Shift+F3).
///
/// Find next / Find previous use bare F3 / Shift+F3 while the chat search panel is open.
/// Enter / Shift+Enter step the same way.
/// </summary>
public static class ChatSearchNav
{
    /// <summary>
    /// F3 steps only without Ctrl/⌘ or Alt. Shift picks the direction.
    /// </summary>
    public static bool ShouldStepNext(bool isF3, bool shift, bool alt, bool controlOrCommand) =>
        isF3 && !shift && !alt && !controlOrCommand;

    public static bool ShouldStepPrevious(bool isF3, bool shift, bool alt, bool controlOrCommand) =>
        isF3 && shift && !alt && !controlOrCommand;

    public static bool ShouldStepNextEnter(bool isEnter, bool shift, bool alt, bool controlOrCommand) =>
        isEnter && !shift && !alt && !controlOrCommand;

    public static bool ShouldStepPreviousEnter(bool isEnter, bool shift, bool alt, bool controlOrCommand) =>
        isEnter && shift && !alt && !controlOrCommand;

    /// <summary>
    /// Next 0-based index into a results list of <paramref name="count"/> entries, wrapping around;
    /// the last entry when <paramref name="current"/> is outside 0..count-1, and -1 when empty.
    /// </summary>
    public static int NextIndex(int current, int count, bool towardNewer)
    {
        if (count <= 0)
        {
            return -1;
        }

        // An out-of-range current restarts at the last entry in either direction. For example, -1
        // with count 5 gives 4.
        if (current < 0 || current >= count)
        {
            return count - 1;
        }

        if (!towardNewer)
        {
            // Adding count before the modulo keeps it non-negative: current 0, count 5 gives 4.
            return (current - 1 + count) % count;
        }

        return (current + 1) % count;
    }

    /// <summary>1-based label for the nav row; "0" when there are no hits.</summary>
    public static string FormatLabel(int oneBasedIndex, int count)
    {
        if (count <= 0)
        {
            return "0";
        }

        // A non-positive index shows "0 / count", e.g. "0 / 7" before any match is selected.
        if (oneBasedIndex <= 0)
        {
            return $"0 / {count}";
        }

        return $"{oneBasedIndex} / {count}";
    }
}
