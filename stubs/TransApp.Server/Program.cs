// 替身（stand-in）：AI 网关 https://ai-gateway.example 与线路服务器 {RouteUrl} 的本机替身。
// 没有真正的 AI：回答由请求算出（翻译 = 原文加目标语言标记；对话 = 由提示拼出的回复）。
// 用法：dotnet run --project stubs/TransApp.Server -- 5080   （只监听 127.0.0.1）
using System.Text;
using System.Text.Json.Nodes;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

// 没有 Bearer 令牌的请求一律拒绝
app.Use(async (ctx, next) =>
{
    var auth = ctx.Request.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer ") || auth.Length <= 7)
    {
        ctx.Response.StatusCode = 401;
        await ctx.Response.WriteAsync("missing token");
        return;
    }
    await next();
});

// 一次性回答：OpenaiData -> 各模型的响应格式
app.MapPost("/", (JsonObject req) => Results.Json(Reply.Whole("", req)));
app.MapPost("/api/v1/audio", async (HttpRequest http) =>
{
    using var ms = new MemoryStream();
    await http.Body.CopyToAsync(ms);
    var text = Reply.Speech(ms.ToArray());
    return text == null ? Results.BadRequest("not a wav") : Results.Json(new { text });
});
app.MapPost("/api/v1/{model}", (string model, JsonObject req) => Results.Json(Reply.Whole(model, req)));

// 流式回答（SSE）：线路服务器的 /api/OpenAi
app.MapPost("/api/OpenAi", async (HttpContext ctx, JsonObject req) =>
{
    ctx.Response.ContentType = "text/event-stream";
    foreach (var chunk in Reply.Chunks(Reply.Answer(req)))
    {
        await ctx.Response.WriteAsync("data: " + chunk.Replace("\n", "\\n") + "\n\n");
        await ctx.Response.Body.FlushAsync();
    }
    await ctx.Response.WriteAsync("data: [DONE]\n\n");
});

app.Run();

static class Reply
{
    public static string Answer(JsonObject req)
    {
        var lang = (string)req["langTarget"];
        var text = (string)req["text"];
        if (!string.IsNullOrEmpty(text))
            return $"[{lang}] {text}";
        var last = req["messages"]?.AsArray().LastOrDefault(m => (string)m?["role"] == "user");
        var prompt = (string)last?["content"] ?? "";
        return string.IsNullOrEmpty(lang) ? $"回复：{prompt}" : $"[{lang}] {prompt}";
    }

    public static object Whole(string model, JsonObject req)
    {
        var content = Answer(req);
        return model switch
        {
            "gemini" => new { candidates = new[] { new { content = new { parts = new[] { new { text = content } } } } } },
            "deepl" or "google" or "youdao" => new { textTarget = content },
            _ => (object)new { choices = new[] { new { message = new { role = "assistant", content } } } }
        };
    }

    // 按词切块，逐块推送
    public static IEnumerable<string> Chunks(string content)
    {
        var sb = new StringBuilder();
        foreach (var ch in content)
        {
            sb.Append(ch);
            if (ch == ' ' || ch == '\n' || sb.Length >= 8) { yield return sb.ToString(); sb.Clear(); }
        }
        if (sb.Length > 0) yield return sb.ToString();
    }

    // 16 位 PCM 单声道 wav：静音返回空串，否则返回时长
    public static string Speech(byte[] wav)
    {
        if (wav.Length < 44 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF") return null;
        int rate = BitConverter.ToInt32(wav, 24);
        int samples = (wav.Length - 44) / 2, peak = 0;
        for (int i = 0; i < samples; i++) peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(wav, 44 + i * 2)));
        return peak < 500 ? "" : $"（语音 {samples / (double)rate:0.0} 秒）";
    }
}
