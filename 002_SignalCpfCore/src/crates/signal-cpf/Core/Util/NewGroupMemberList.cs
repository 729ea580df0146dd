namespace SignalCpf.Core.Util;

public static class NewGroupMemberList
{
    /// <summary>
    /// Append a service ID to a comma-separated list. Skips empty, self, and duplicates
    /// (case-insensitive). Uses <c>, </c> separator like Signal desktop member fields.
    /// </summary>
    public static string? TryAppend(string? current, string? serviceId, string? selfServiceId)
    {
        // Null means nothing to append: the ID is blank, self, or already listed.
        if (string.IsNullOrWhiteSpace(serviceId))
        {
            return null;
        }

        var id = serviceId.Trim();
        if (!string.IsNullOrWhiteSpace(selfServiceId)
            && string.Equals(id, selfServiceId, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The list is split on commas, semicolons and whitespace, so duplicates are found however
        // the field was typed.
        var tokens = (current ?? "").Split(
            [',', ';', '\n', ' ', '\t'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var token in tokens)
        {
            if (string.Equals(token, id, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
        }

        // Trailing separators are trimmed before ", " is added. Example: "a," plus "b" gives "a,
        // b".
        return string.IsNullOrWhiteSpace(current)
            ? id
            : current.Trim().TrimEnd(',', ';') + ", " + id;
    }
}
