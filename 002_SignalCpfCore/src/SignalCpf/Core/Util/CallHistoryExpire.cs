namespace SignalCpf.Core.Util;

/// <summary>
/// Expiry of call history rows, derived from a conversation's disappearing-messages timer.
/// </summary>
public static class CallHistoryExpire
{
    /// <summary>Expiry time (epoch ms) for a row, or null when the timestamp or timer is not positive.</summary>
    public static long? TryExpiresAt(long timestampMs, int expireTimerSeconds)
    {
        if (timestampMs <= 0 || expireTimerSeconds <= 0)
            return null;
        // 1000L widens before multiplying, so a large timer cannot overflow int. For example,
        // 604800 s adds 604800000 ms.
        return timestampMs + expireTimerSeconds * 1000L;
    }

    /// <summary>Whether a row should be removed from the database.</summary>
    public static bool IsExpired(long? expiresAtMs, long nowMs)
        => expiresAtMs is > 0 && expiresAtMs.Value <= nowMs;
}
