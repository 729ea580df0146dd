/*
 * Turns a proxy setting from environment variables into a record of scheme, host, port and
 * optional credentials. Current reads the variables in a fixed order and hands the first non-blank
 * value to Parse, which builds a Uri and splits its user info.
 */
namespace SignalCpf.Core.Options;

/// <summary>
/// 连接 Signal 所用的代理。<see cref="Current"/> 读系统（环境）的代理设置：
/// HTTPS_PROXY / https_proxy / ALL_PROXY / all_proxy，形如 scheme://[user:password@]host:port。
/// </summary>
public sealed record SystemProxyConfig(string Scheme, string Host, int Port, string? Username = null, string? Password = null)
{
    public static SystemProxyConfig? Current
    {
        get
        {
            // Order sets precedence: HTTPS variables win over ALL_PROXY, and upper case is tried
            // before lower case. If the first set value does not parse, the result is null and the
            // remaining names are not tried.
            foreach (var name in new[] { "HTTPS_PROXY", "https_proxy", "ALL_PROXY", "all_proxy" })
            {
                var value = Environment.GetEnvironmentVariable(name);
                if (!string.IsNullOrWhiteSpace(value))
                    return Parse(value);
            }
            return null;
        }
    }

    public static SystemProxyConfig? Parse(string value)
    {
        if (!Uri.TryCreate(value.Contains("://") ? value : "http://" + value, UriKind.Absolute, out var uri)
            || string.IsNullOrEmpty(uri.Host))
            return null;
        // Splitting at the first colon only lets a password contain colons. Escapes are undone, so
        // "p%40x" becomes "p@x".
        var user = uri.UserInfo.Split(':', 2);
        // Without an explicit port, a scheme starting with "socks" gets 1080 and any other scheme
        // gets 80, https included.
        return new SystemProxyConfig(
            uri.Scheme,
            uri.Host,
            uri.IsDefaultPort ? (uri.Scheme.StartsWith("socks") ? 1080 : 80) : uri.Port,
            user[0].Length == 0 ? null : Uri.UnescapeDataString(user[0]),
            user.Length > 1 ? Uri.UnescapeDataString(user[1]) : null);
    }
}
