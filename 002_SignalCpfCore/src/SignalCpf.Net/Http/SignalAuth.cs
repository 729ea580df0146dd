namespace SignalCpf.Net.Http;

public static class SignalAuth
{
    /// <summary>认证用户名里的 ACI：去掉空白与 "ACI:" 前缀，UUID 取小写 D 格式；不是 UUID 时原样（去空白）返回。</summary>
    public static string NormalizeAci(string aci)
    {
        var text = aci.Trim();
        if (text.StartsWith("ACI:", StringComparison.OrdinalIgnoreCase))
            text = text[4..];
        return Guid.TryParse(text, out var guid) ? guid.ToString("D") : text;
    }
}
