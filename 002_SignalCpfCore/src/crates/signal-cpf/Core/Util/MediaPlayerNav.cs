/*
 * Maps bare Left, Right and Space presses, with Shift, Alt and Control/Command all released, to
 * stepping older, stepping newer or pausing a media player, and computes the neighbouring index.
 */
namespace SignalCpf.Core.Util;

public static class MediaPlayerNav
{
    public static bool ShouldStepOlder(bool isLeft, bool shift, bool alt, bool controlOrCommand) =>
        isLeft && !shift && !alt && !controlOrCommand;

    public static bool ShouldStepNewer(bool isRight, bool shift, bool alt, bool controlOrCommand) =>
        isRight && !shift && !alt && !controlOrCommand;

    public static bool ShouldTogglePause(bool isSpace, bool shift, bool alt, bool controlOrCommand) =>
        isSpace && !shift && !alt && !controlOrCommand;

    /// <summary>
    /// Returns -1 for invalid input or a step past either end; with count 3 and current 2, stepping
    /// newer gives -1.
    /// </summary>
    public static int StepIndex(int current, int count, bool towardNewer)
    {
        if (count <= 0 || current < 0 || current >= count)
        {
            return -1;
        }

        var next = towardNewer ? current + 1 : current - 1;
        return next < 0 || next >= count ? -1 : next;
    }
}
