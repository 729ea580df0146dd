/*
 * Handles the HTTP 423 registration-lock case: it detects the case from a status code or from
 * exception messages, builds the text shown to the user, and reads optional fields from the 423
 * JSON body. Message appends a rounded remaining-time sentence when the body carries a positive
 * timeRemaining, and ToStatus wraps that text in a RegistrationLocked progress status. UserMessage
 * prefers an exception message that already names Registration Lock; otherwise it takes the body
 * after the "Signal API 423: " marker and passes it to Message. TryParseSvr2Credentials accepts
 * either of two property names, matched without regard to case. Malformed JSON makes the parsers
 * return null.
 */
using System.Text.Json;
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Util;

/// <summary>Registration Lock（HTTP 423）纯辅助：提示文案与 SVR2 凭据解析。</summary>
public static class RegistrationLock
{
    /// <summary>官方 Signal-Server 在账号启用 PIN 保护时拒绝注册。</summary>
    public const int HttpStatus = 423;

    /// <summary>UI 标题（注册卡片主标题）。</summary>
    public const string Title = "该号码已启用 Registration Lock";

    /// <summary>用户应停下来说明的原因（常见错误路径）。</summary>
    public const string Body = """
        官方 Signal 为该账号设置了 Registration Lock PIN。请输入 Signal PIN 解锁注册。也可以改用「关联已有设备」扫码，或返回改号码。
        """;

    /// <summary>是否应走 Registration Lock 流程（而非通用 DEVICE_PIN 提示）。响应体中的 <c>failStatus</c> 由调用方另读。</summary>
    public static bool IsLocked(int statusCode) => statusCode == HttpStatus;

    /// <summary>异常链或消息里含 Registration Lock / 423 时，视为已识别。不看响应体。</summary>
    public static bool LooksLike(Exception ex)
    {
        // Walks the exception and each inner exception; a case-insensitive substring match on
        // either phrase is enough.
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            var m = e.Message;
            if (m.Contains("Registration Lock", StringComparison.OrdinalIgnoreCase)) return true;
            if (m.Contains("Signal API 423", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>给主界面展示用的错误文案；剥掉 <c>Signal API …:</c> 前缀与 JSON，留可读一句。</summary>
    public static string UserMessage(Exception ex)
    {
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            // A message already naming Registration Lock is shown verbatim instead of the standard
            // body text.
            if (e.Message.Contains("Registration Lock", StringComparison.OrdinalIgnoreCase))
                return e.Message;
        }
        // Without the marker TryExtractApiBody returns null, and Message then returns the plain
        // body.
        return Message(TryExtractApiBody(ex));
    }

    /// <summary>423 时展示的完整说明；服务端给出剩余时长时会附一句。</summary>
    /// <param name="responseBody">可选，423 的 JSON 响应体。</param>
    public static string Message(string? responseBody = null)
    {
        // A missing, unparsable or non-positive timeRemaining gives no extra sentence, and the
        // body is returned as is.
        var extra = FormatTimeRemaining(TryParseTimeRemainingMs(responseBody));
        return extra is null ? Body : Body + extra;
    }

    /// <summary>把一次 423 响应合成为 UI 用的进度状态（会话 id 由调用方持有）。</summary>
    /// <param name="sessionId">当前注册会话 id。</param>
    /// <param name="number">被锁号码。</param>
    /// <param name="challengeUrl">服务端在 ChallengeRequired 里带回的 challengeUrl（可为空）。</param>
    /// <param name="responseBody">可选，423 的 JSON 响应体。</param>
    /// <param name="message">可选，覆盖默认文案。</param>
    public static RegistrationSessionStatus ToStatus(
        string sessionId,
        string? number,
        string? challengeUrl,
        string? responseBody = null,
        string? message = null) =>
        new(
            RegistrationProgressKind.RegistrationLocked,
            message ?? Message(responseBody),
            sessionId,
            number,
            false,
            false,
            false,
            challengeUrl,
            0L);

    /// <summary>从 423 JSON 里读 <c>timeRemaining</c>（毫秒）。解析失败或不存在返回 <c>null</c>。</summary>
    /// <param name="responseBody">423 的响应正文。</param>
    /// <remarks>官方会返回形如 <c>{"timeRemaining":60000,...}</c> 的数值。</remarks>
    public static long? TryParseTimeRemainingMs(string? responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody)) return null;
        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            // This property name is matched case-sensitively, unlike the SVR2 lookup below.
            if (!doc.RootElement.TryGetProperty("timeRemaining", out var v)) return null;
            // Only a positive JSON number that fits in Int64 is accepted, so 0, 1.5 or the string
            // "60000" give null.
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) && n > 0)
                return n;
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>把毫秒剩余量转成给用户看的短句；无值返回 <c>null</c>，<c>timeRemaining</c> 缺失时不打扰用户。</summary>
    /// <param name="remainingMs"><see cref="TryParseTimeRemainingMs"/> 的返回值；非正或为 <c>null</c> 时返回 <c>null</c>。</param>
    public static string? FormatTimeRemaining(long? remainingMs)
    {
        // The `is not > 0` pattern covers null as well as zero and negative values.
        if (remainingMs is not > 0) return null;
        // Anything under a minute, for example 45,000 ms, gives the "about to expire" sentence.
        if (remainingMs < 60_000) return "锁定期即将到期。";
        // Integer division rounds down at each step: 150,000 ms is 2 minutes, 7,200,000 ms is 120
        // minutes and so 2 hours, and 172,800,000 ms is 48 hours and so 2 days.
        var minutes = remainingMs.Value / 60_000;
        if (minutes < 60)
            return $"锁定期大约还剩 {minutes} 分钟。";
        var hours = minutes / 60;
        if (hours < 48)
            return $"锁定期大约还剩 {hours} 小时。";
        return $"锁定期大约还剩 {hours / 24} 天。";
    }

    /// <summary>从 423 响应体里读 <c>svr2Credentials</c> 或 <c>svr2</c>，供服务端解锁 PIN 后恢复 MK。</summary>
    /// <param name="responseBody">可选，423 的 JSON 响应体。</param>
    /// <remarks>字段名两种都认；没有或解析失败返回 <c>null</c>。</remarks>
    public static Svr2Auth? TryParseSvr2Credentials(string? responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody)) return null;
        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            var root = doc.RootElement;
            // svr2Credentials wins; svr2 is tried only when the first is absent, not an object, or
            // lacks a non-blank username and password.
            if (TryReadAuth(root, "svr2Credentials", out var a)) return a;
            if (TryReadAuth(root, "svr2", out a)) return a;
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static bool TryReadAuth(JsonElement root, string name, out Svr2Auth auth)
    {
        auth = null!;
        // The matched property must be a JSON object; names are compared without regard to case.
        if (!TryGetPropertyIgnoreCase(root, name, out var el) || el.ValueKind != JsonValueKind.Object)
            return false;
        var user = TryGetPropertyIgnoreCase(el, "username", out var u) ? u.GetString() : null;
        var pass = TryGetPropertyIgnoreCase(el, "password", out var p) ? p.GetString() : null;
        // A blank or absent username or password rejects the whole object.
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass)) return false;
        auth = new Svr2Auth(user, pass);
        return true;
    }

    private static bool TryGetPropertyIgnoreCase(JsonElement obj, string name, out JsonElement value)
    {
        if (obj.ValueKind == JsonValueKind.Object)
        {
            // Returns the first property, in document order, whose name matches when case is
            // ignored.
            foreach (var prop in obj.EnumerateObject())
            {
                if (prop.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    value = prop.Value;
                    return true;
                }
            }
        }
        value = default;
        return false;
    }

    /// <summary>服务器为 423 返回的 SVR2 认证信息，用于恢复密钥。</summary>
    /// <param name="Username">SvrCredentials 用户名。</param>
    /// <param name="Password">SvrCredentials 密码。</param>
    public sealed record Svr2Auth(string Username, string Password);

    /// <summary>抽错误字符串里 <c>Signal API 423: </c> 之后的正文（可能被中截为 …）。</summary>
    /// <param name="ex">异常（链会向下查找）。</param>
    private static string? TryExtractApiBody(Exception ex)
    {
        // The marker is matched case-sensitively and includes the trailing space, unlike the
        // case-insensitive check in LooksLike.
        const string marker = "Signal API 423: ";
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            var idx = e.Message.IndexOf(marker, StringComparison.Ordinal);
            if (idx >= 0)
            {
                var rest = e.Message[(idx + marker.Length)..];
                // A single trailing ellipsis is removed, so "{\"timeRemaining\":600…" becomes
                // "{\"timeRemaining\":600", which no longer parses, and Message then falls back to
                // the plain body.
                if (rest.EndsWith('…') && rest.Length > 1)
                    rest = rest[..^1];
                // The first exception in the chain that contains the marker supplies the body.
                return rest;
            }
        }
        return null;
    }
}
