namespace SignalCpf.Core.Util;

/// <summary>
/// Search FTS5 (trigram tokenizer) phrase query.
/// Use when query has 3+ chars; short queries fall back to LIKE.
/// </summary>
public static class MessageFtsQuery
{
    public const int MinTrigramLength = 3;

    public static bool CanUseFts(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return false;
        }

        // The length is counted after trimming. A trigram tokenizer cannot match fewer than 3
        // characters.
        return query.Trim().Length >= MinTrigramLength;
    }

    /// <summary>Double-quoted phrase; strips internal double quotes.</summary>
    public static string Quote(string query)
    {
        // Inner quotes are removed, not escaped, so the phrase cannot be closed early.
        var trimmed = query.Trim().Replace("\"", "", StringComparison.Ordinal);
        return "\"" + trimmed + "\"";
    }
}
