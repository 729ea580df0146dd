namespace SignalCpf.Core.Util;

/// <summary>Message request (nicht zugeordnet) vs. Whitelist flag on a conversation.</summary>
public static class MessageRequestState
{
    /// <summary>
    /// A blocked conversation is never a pending request, even when it is not whitelisted.
    /// </summary>
    public static bool IsPending(bool whitelisted, bool blocked) => !whitelisted && !blocked;

    public static bool FromWhitelisted(bool whitelisted) => !whitelisted;

    public static bool ToWhitelisted(bool isMessageRequest) => !isMessageRequest;
}
