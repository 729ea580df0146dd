/*
 * Formats how long a disappearing message has left, showing at most the two largest units.
 */
namespace SignalCpf.Core.Util;

/// <summary>限时消息还剩多久（消息详情里的「限时」一行）。</summary>
public static class ExpireRemaining
{
    /// <returns>没有限时为 <c>null</c>；已到时为「已到期」；否则取最大的两个单位，如「1天 3小时」。</returns>
    public static string? Label(long? expiresAtMs, long nowMs)
    {
        // Null, zero and negative expiry times all mean no timer.
        if (expiresAtMs is not > 0L)
        {
            return null;
        }

        var left = TimeSpan.FromMilliseconds(expiresAtMs.Value - nowMs);
        if (left <= TimeSpan.Zero)
        {
            return "已到期";
        }

        if (left.TotalDays >= 1)
        {
            // 27 h 30 m shows "1天 3小时" with the minutes dropped, and exactly 48 h shows "2天".
            return left.Hours > 0 ? $"{(int)left.TotalDays}天 {left.Hours}小时" : $"{(int)left.TotalDays}天";
        }

        if (left.TotalHours >= 1)
        {
            return left.Minutes > 0 ? $"{left.Hours}小时 {left.Minutes}分" : $"{left.Hours}小时";
        }

        if (left.TotalMinutes >= 1)
        {
            return left.Seconds > 0 ? $"{left.Minutes}分 {left.Seconds}秒" : $"{left.Minutes}分";
        }

        // Under a minute, so 500 ms left shows "1秒" rather than "0秒".
        return $"{Math.Max(1, left.Seconds)}秒";
    }
}
