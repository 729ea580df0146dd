/*
 * Decides whether one group member row matches a search entry. A blank query matches everyone.
 * Otherwise the trimmed query is looked up, ignoring case, in the name, service id, label and
 * username, or in the admin words when the member is an administrator.
 */
namespace SignalCpf.Core.Util;

/// <summary>群成员列表搜索：名字、ServiceId、成员标签、用户名，以及「管理员」。</summary>
public static class GroupMemberSearch
{
    private static readonly string[] AdminWords = ["管理员", "admin"];

    public static bool Matches(
        string? query,
        string? displayName,
        string? serviceId,
        string? label,
        bool isAdministrator,
        string? username)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        var q = query.Trim();
        return Contains(displayName, q)
            || Contains(serviceId, q)
            || Contains(label, q)
            || ConversationUsername.MatchesQuery(q, username)
            || (isAdministrator && AdminWords.Any(w => w.Contains(q, StringComparison.OrdinalIgnoreCase)));
    }

    private static bool Contains(string? value, string query) =>
        !string.IsNullOrWhiteSpace(value) && value.Contains(query, StringComparison.OrdinalIgnoreCase);
}
