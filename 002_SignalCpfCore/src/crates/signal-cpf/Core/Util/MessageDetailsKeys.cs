namespace SignalCpf.Core.Util;

/// <summary>
/// Alt defaults to released when the caller omits it.
/// </summary>
public static class MessageDetailsKeys
{
    /// <summary>
    /// Ctrl+D opens message details, but not when Shift or Alt is also held.
    /// </summary>
    public static bool ShouldOpen(bool isD, bool controlOrCommand, bool shift, bool alt = false) =>
        isD && controlOrCommand && !shift && !alt;
}
