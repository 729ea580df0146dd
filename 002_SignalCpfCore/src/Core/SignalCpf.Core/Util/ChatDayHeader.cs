/*
 * Computes date banners for a message list. A message gets a today, yesterday or full-date label
 * only when its local calendar day, taken in the offset of now, differs from that of the previous
 * message.
 */
namespace SignalCpf.Core.Util;

/// <summary>
/// Local-calendar message day banners: 今天 / 昨天 / yyyy年M月d日.
/// </summary>
public static class ChatDayHeader
{
    public static string? ForMessage(long sentAtMs, long? previousSentAtMs, DateTimeOffset now)
    {
        if (sentAtMs <= 0)
        {
            return null;
        }

        if (previousSentAtMs is { } prev && prev > 0
            && CalendarDate(sentAtMs, now) == CalendarDate(prev, now))
        {
            return null;
        }

        return Format(sentAtMs, now);
    }

    public static IReadOnlyList<string?> Labels(IReadOnlyList<long> sentAtMs, DateTimeOffset now)
    {
        var list = new string?[sentAtMs.Count];
        long? previous = null;
        // Non-positive timestamps get no banner and do not replace previous, so [day-1 10:00, 0,
        // day-1 11:00] yields a label, then null, then null.
        for (var index = 0; index < sentAtMs.Count; index++)
        {
            var current = sentAtMs[index];
            list[index] = ForMessage(current, previous, now);
            if (current > 0)
            {
                previous = current;
            }
        }

        return list;
    }

    public static string Format(long sentAtMs, DateTimeOffset now)
    {
        var date = CalendarDate(sentAtMs, now);
        var today = now.Date;
        if (date == today)
        {
            return "今天";
        }

        if (date == today.AddDays(-1))
        {
            return "昨天";
        }

        return date.ToString("yyyy年M月d日");
    }

    private static DateTime CalendarDate(long sentAtMs, DateTimeOffset now)
    {
        // Both dates use the offset of now, so a message near midnight can fall on a different day
        // under a different offset.
        var local = DateTimeOffset.FromUnixTimeMilliseconds(sentAtMs).ToOffset(now.Offset);
        return local.Date;
    }
}
