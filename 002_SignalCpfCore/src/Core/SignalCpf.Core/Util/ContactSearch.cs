namespace SignalCpf.Core.Util;

/// <summary>
/// New-chat contact search (“搜索 ID / 号码 / 名字”): match display name, E.164 number,
/// ServiceId and username.
/// </summary>
public static class ContactSearch
{
    public static bool Matches(string? query, string? displayName, string? number, string? serviceId, string? username)
    {
        // A blank query matches every contact.
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        // The query is trimmed once and matched as a case-insensitive substring. Username matching
        // follows ConversationUsername rules.
        var trimmed = query.Trim();
        return Contains(displayName, trimmed)
            || Contains(number, trimmed)
            || Contains(serviceId, trimmed)
            || ConversationUsername.MatchesQuery(trimmed, username);
    }

    private static bool Contains(string? value, string query) =>
        !string.IsNullOrWhiteSpace(value) && value.Contains(query, StringComparison.OrdinalIgnoreCase);
}
