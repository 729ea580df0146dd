/*
 * Expiry is send time plus 24 hours. A non-positive timestamp yields 0, which IsExpired treats as
 * never expiring.
 */
namespace SignalCpf.Core.Util;

/// <summary>动态过期时间（发出时间 + 1 天）。</summary>
public static class StoryExpire
{
    public const long DurationMs = 24L * 60 * 60 * 1000;

    public static long ExpiresAt(long timestampMs) =>
        timestampMs > 0 ? timestampMs + DurationMs : 0;

    public static bool IsExpired(long expiresAtMs, long nowMs) =>
        expiresAtMs > 0 && expiresAtMs <= nowMs;
}
