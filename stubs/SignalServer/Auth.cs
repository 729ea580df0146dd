// 替身（stand-in）：Signal 服务器的认证头。Basic base64("{aci}.{设备号}:{密码}")（设备 1 可省 ".1"），
// 注册与关联之前是 Basic base64("{号码}:{密码}")；密封发送用 Unidentified-Access-Key。
using System.Security.Cryptography;
using System.Text;

namespace SignalServer;

public static class Auth
{
    /// <summary>Basic 头里的用户名与密码；没有或格式不对时为 null。</summary>
    public static (string User, string Password)? Basic(string? header)
    {
        if (header is null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            var text = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim()));
            var colon = text.IndexOf(':');
            return colon <= 0 ? null : (text[..colon], text[(colon + 1)..]);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>账号认证：用户名是 aci 或号码，可带 ".设备号"。调用方持有 store.Gate。</summary>
    public static (Account Account, Device Device)? Device(SignalStore store, string? header)
    {
        if (Basic(header) is not (var user, var password)) return null;
        var deviceId = 1;
        var dot = user.LastIndexOf('.');
        if (dot > 0 && int.TryParse(user[(dot + 1)..], out var id))
        {
            deviceId = id;
            user = user[..dot];
        }
        var account = user.StartsWith('+') ? store.ByNumber(user) : store.ByAci(user);
        var device = account?.Device(deviceId);
        if (account is null || device is null || !device.CheckPassword(password)) return null;
        // Every successful check here stores the current time in milliseconds as the device's last
        // seen. Signal's server keeps last seen only to the day.
        device.LastSeen = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return (account, device);
    }

    public static (Account Account, Device Device)? Device(SignalStore store, HttpRequest request) =>
        Device(store, request.Headers.Authorization.ToString());

    /// <summary>Unidentified-Access-Key 头对得上目标账号（或目标账号允许任何人密封发送）。</summary>
    public static bool AccessKeyMatches(Account target, string? header)
    {
        if (target.UnrestrictedUnidentifiedAccess) return true;
        if (string.IsNullOrEmpty(header) || string.IsNullOrEmpty(target.UnidentifiedAccessKey)) return false;
        try
        {
            return CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(header), Convert.FromBase64String(target.UnidentifiedAccessKey));
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public static string? AccessKeyHeader(HttpRequest request) =>
        request.Headers.TryGetValue("Unidentified-Access-Key", out var v) ? v.ToString() : null;
}
