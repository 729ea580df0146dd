/*
 * Cycles a tab index forward with wrap-around; out-of-range input restarts at 0.
 */
namespace SignalCpf.Core.Util;

public static class NavSection
{
    public const int TabCount = 3;

    public static int Next(int current, int count = TabCount) =>
        count <= 0 ? 0 : current is < 0 || current >= count ? 0 : (current + 1) % count;
}
