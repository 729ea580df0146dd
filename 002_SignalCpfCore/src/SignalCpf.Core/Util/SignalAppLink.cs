/*
 * Classifies text as a call link, a group invite, or a signal.me phone or username link, and
 * returns None otherwise. Checks run in that order, so the first matcher wins. Only the signal.me
 * branch uses the private URL parser, whose fragment after '#' decides between the p/ and eu/
 * prefixes.
 */
namespace SignalCpf.Core.Util;

public enum SignalAppLinkKind
{
    None,
    Group,
    CallLink,
    Username,
    Phone
}

/// <summary>信令链接识别（群组 / 电话 / 用户名 / 通话）。</summary>
public static class SignalAppLink
{
    public static SignalAppLinkKind Classify(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return SignalAppLinkKind.None;
        if (CallLinkUrl.TryParse(text, out _))
            return SignalAppLinkKind.CallLink;
        if (GroupInviteLinkText.TryExtract(text) != null)
            return SignalAppLinkKind.Group;
        if (!IsSignalMeUrl(text, out var fragment))
            return SignalAppLinkKind.None;
        if (fragment.StartsWith("p/", StringComparison.OrdinalIgnoreCase))
            return SignalAppLinkKind.Phone;
        if (fragment.StartsWith("eu/", StringComparison.OrdinalIgnoreCase))
            return SignalAppLinkKind.Username;
        return SignalAppLinkKind.None;
    }

    /// <param name="fragment">signal.me 片段，不含前导 #（如 <c>eu/xxx</c>）。</param>
    private static bool IsSignalMeUrl(string text, out string fragment)
    {
        fragment = "";
        var u = text.Trim().Trim('"', '\'', '<', '>', '[', ']', '(', ')');
        if (u.StartsWith("sgnl://", StringComparison.OrdinalIgnoreCase))
            u = "https://" + u["sgnl://".Length..];
        if (!Uri.TryCreate(u, UriKind.Absolute, out var uri))
            return false;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return false;
        if (!uri.Host.Equals("signal.me", StringComparison.OrdinalIgnoreCase) &&
            !uri.Host.Equals("www.signal.me", StringComparison.OrdinalIgnoreCase))
            return false;
        fragment = uri.Fragment.TrimStart('#');
        return true;
    }
}
