/*
 * Normalizes usernames by trimming whitespace and leading @ signs, then uses the result three
 * ways: as an @ label for list rows, as a suffix on one-to-one titles, and as a case-insensitive
 * search target. Every path goes through Normalize, so a blank or @-only username counts as no
 * username.
 */
namespace SignalCpf.Core.Util;

/// <summary>会话/联系人行里的用户名（<c>@name.01</c>）：列表副标题、通知标题、搜索。</summary>
public static class ConversationUsername
{
    /// <summary>列表行的用户名标签；没有用户名，或显示名已经就是它时为 <c>null</c>。</summary>
    public static string? ForListRow(string? username, string? displayName)
    {
        var name = Normalize(username);
        if (name is null)
        {
            return null;
        }

        var shown = displayName?.Trim().TrimStart('@');
        // Both sides drop leading @ and case is ignored. Username "bob.01" with display name
        // "@BOB.01" gives null, while display name "Bob" gives "@bob.01".
        return string.Equals(shown, name, StringComparison.OrdinalIgnoreCase) ? null : "@" + name;
    }

    /// <summary>通知/搜索命中的标题：1:1 在名字后带上对方用户名，群聊只用名字。</summary>
    public static string ForSearchHitTitle(string title, string? username, bool isGroup)
    {
        var tag = isGroup ? null : ForListRow(username, title);
        return tag is null ? title : $"{title} {tag}";
    }

    /// <summary>搜索词（可带 @）是否出现在用户名里。</summary>
    public static bool MatchesQuery(string? query, string? username)
    {
        var name = Normalize(username);
        var q = query?.Trim().TrimStart('@');
        return name is not null && !string.IsNullOrEmpty(q)
            && name.Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    private static string? Normalize(string? username)
    {
        var name = username?.Trim().TrimStart('@');
        return string.IsNullOrEmpty(name) ? null : name;
    }
}
