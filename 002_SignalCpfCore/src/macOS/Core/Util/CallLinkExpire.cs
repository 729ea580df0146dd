namespace SignalCpf.Core.Util;

/// <summary>
/// Whether a call link's hard-expiration has passed (RingRTC <c>CallLink::unexpired_at_unix_secs</c>,
/// minus the revoked check which comes from the metadata response).
/// </summary>
public static class CallLinkExpire
{
    /// <summary>
    /// Zero or negative means no expiration was recorded, so it never counts as expired.
    /// </summary>
    public static bool IsExpired(long expirationUnixSeconds, long? nowUnixSeconds = null)
    {
        if (expirationUnixSeconds <= 0) return false;
        var now = nowUnixSeconds ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A link counts as expired from its expiration second itself.
        return expirationUnixSeconds <= now;
    }
}
