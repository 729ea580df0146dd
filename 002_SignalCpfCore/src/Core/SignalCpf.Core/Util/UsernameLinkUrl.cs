namespace SignalCpf.Core.Util;

/// <summary>链接里的密钥用 URL 安全、不补 <c>=</c> 的 Base64（用户名链接、通话链接）。</summary>
public static class UsernameLinkUrl
{
    public static string ToWebSafeBase64(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>解 URL 安全 Base64（有无 <c>=</c>、夹着空白都行，<see cref="SignalBase64.Decode"/>）；不是 Base64 时抛 <see cref="FormatException"/>。</summary>
    public static byte[] FromWebSafeBase64(string text) => SignalBase64.Decode(text);
}
