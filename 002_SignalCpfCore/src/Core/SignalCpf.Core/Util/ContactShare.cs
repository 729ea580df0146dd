using Belvevio;
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Util;

public static class ContactShare
{
    /// <summary>Build a shareable contact from the already-loaded local contact list.</summary>
    public static SharedContactInfo FromLocal(string? profileName, string? number, string? serviceId)
    {
        var name = (profileName ?? "").Trim();
        var num = string.IsNullOrWhiteSpace(number) ? null : number.Trim();
        if (name.Length == 0)
        {
            // A missing name falls back to the trimmed number.
            name = num ?? "";
        }

        // After the fallback, an empty name means there is also no number. The method then throws
        // rather than returning a blank contact.
        if (name.Length == 0 && string.IsNullOrWhiteSpace(num))
        {
            throw new InvalidOperationException("这个联系人没有名字和号码，无法分享。");
        }

        return new SharedContactInfo(name, num, string.IsNullOrWhiteSpace(serviceId) ? null : serviceId.Trim());
    }

    public static string FormatPreview(SharedContactInfo info)
    {
        // The name is preferred, then the number, then the placeholder "联系人".
        var label = string.IsNullOrWhiteSpace(info.DisplayName) ? info.Number : info.DisplayName;
        return "[联系人] " + (string.IsNullOrWhiteSpace(label) ? "联系人" : label);
    }

    /// <summary>
    /// Split a combined display name into given + family for vCard-style edit fields.
    /// First token = given name; remainder = family name.
    /// </summary>
    public static (string Given, string Family) SplitName(string? displayName)
    {
        var trimmed = (displayName ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return ("", "");
        }

        // Splits only at the first space: "Mary Ann Lee" gives ("Mary", "Ann Lee").
        var space = trimmed.IndexOf(' ');
        if (space < 0)
        {
            return (trimmed, "");
        }

        return (trimmed[..space].Trim(), trimmed[(space + 1)..].Trim());
    }

    /// <summary>
    /// Joins given and family name; falls back to the nickname. Returns null if given+family+nick all empty.
    /// </summary>
    public static string? JoinName(string? given, string? family, string? nickname)
    {
        // Blank parts are dropped, so a given name alone has no trailing space. A whitespace-only
        // nickname also yields null.
        var combined = string.Join(' ',
            new[] { given?.Trim(), family?.Trim() }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (combined.Length > 0)
        {
            return combined;
        }

        if (!string.IsNullOrWhiteSpace(nickname))
        {
            return nickname.Trim();
        }

        return null;
    }
}
