/*
 * Filter for conversation pickers. A blank query matches everything, and a trimmed query is
 * matched case-insensitively against the title. Only one-to-one chats also fall back to the
 * service id and to ConversationUsername.MatchesQuery.
 */
namespace SignalCpf.Core.Util;

/// <summary>挑选会话（转发、分享）时的搜索：标题；1:1 另看 ServiceId 与用户名。</summary>
public static class ConversationPickSearch
{
    public static bool Matches(string? query, string? title, string? serviceId, string? username, bool isGroup)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        var q = query.Trim();
        if (!string.IsNullOrWhiteSpace(title) && title.Contains(q, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (isGroup)
        {
            return false;
        }

        return (!string.IsNullOrWhiteSpace(serviceId) && serviceId.Contains(q, StringComparison.OrdinalIgnoreCase))
            || ConversationUsername.MatchesQuery(q, username);
    }
}
