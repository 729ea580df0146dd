using SignalCpf.Core.Models;

namespace SignalCpf.Core.Util;

public static class CallOverlayTitle
{
    /// <summary>
    /// User-visible title for the top call bar: the call link name, then the conversation title,
    /// then <c>通话链接</c> for call links, else the conversation id.
    /// </summary>
    public static string From(DirectCallSession? session, string? conversationTitle)
    {
        if (session is null)
        {
            // Without a session, the generic title "通话" is shown.
            return "通话";
        }

        if (session.CallLinkName is { Length: > 0 } linkName)
        {
            return linkName;
        }

        if (conversationTitle is { Length: > 0 })
        {
            return conversationTitle;
        }

        // Either the session flag or the "calllink:" prefix (any case) marks a call link.
        if (session.IsCallLink || session.ConversationId.StartsWith("calllink:", StringComparison.OrdinalIgnoreCase))
        {
            return "通话链接";
        }

        return session.ConversationId;
    }
}
