// 替身（stand-in）：AI 网关 https://ai-gateway.example 与线路服务器 {RouteUrl} 的本机替身。
// 没有真正的 AI：回答由请求算出（翻译 = 原文加目标语言标记；对话 = 由提示拼出的回复）。
// 用法：dotnet run --project stubs/TransApp.Server -- 5080   （只监听 127.0.0.1）
// 启动时把自己登记为一条翻译线路（Supabase 替身的 TransRoute 表，同一个 SUPABASE_STORE_DIR）。
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using Supabase.Postgrest.Constants;
using TransApp.SupabaseClient.Models;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();
app.UseWebSockets();
var routeUrl = $"http://127.0.0.1:{port}";
var supabase = new Supabase.Client(routeUrl, "");
if ((await supabase.From<TransRouteModel>().Filter("route_url", Operator.Equals, routeUrl).Get()).Models.Count == 0)
    await supabase.From<TransRouteModel>().Insert(new TransRouteModel { RouteName = "本机线路 " + port, RouteUrl = routeUrl });

// /api 下没有 Bearer 令牌的请求一律拒绝
app.Use(async (ctx, next) =>
{
    var auth = ctx.Request.Headers.Authorization.ToString();
    if (ctx.Request.Path.StartsWithSegments("/api") && (!auth.StartsWith("Bearer ") || auth.Length <= 7))
    {
        ctx.Response.StatusCode = 401;
        await ctx.Response.WriteAsync("missing token");
        return;
    }
    await next();
});

// 线路测速（无请求体）；带 OpenaiData 时是网关的默认模型
app.MapPost("/", async (HttpRequest http) =>
{
    var body = await new StreamReader(http.Body).ReadToEndAsync();
    return body.Length == 0 ? Results.Ok() : Results.Json(Reply.Whole("", JsonNode.Parse(body).AsObject()));
});

// 代理测试问的公网 IP：回答请求来自的地址
app.MapGet("/ip", (HttpContext ctx) => ctx.Connection.RemoteIpAddress.MapToIPv4().ToString());

// 实时连接：令牌有效才接受，保持到客户端关闭
app.Map("/realtime", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    try { await supabase.Auth.GetUser(ctx.Request.Query["token"]); }
    catch { ctx.Response.StatusCode = 401; return; }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    var buffer = new byte[4096];
    while (ws.State == WebSocketState.Open)
    {
        var r = await ws.ReceiveAsync(buffer, CancellationToken.None);
        if (r.MessageType == WebSocketMessageType.Close)
            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
    }
});

// 一次性回答：OpenaiData -> 各模型的响应格式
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

// 子账户（用户中心）：Bearer 令牌是主账户的会话；子账户是已确认的认证用户 <名称>@local.app，
// UserProfiles 里 parent 指向主账户。错误时回答认证服务的 JSON 或一句说明（状态 4xx）
var auth = (Supabase.Gotrue.GotrueClient)supabase.Auth;
async Task<string> MainId(HttpRequest http)
{
    try { return (await supabase.Auth.GetUser(http.Headers.Authorization.ToString()[7..])).Id; }
    catch { return null; }
}
async Task<UserProfilesModel> Profile(string id) => (await supabase.From<UserProfilesModel>().Where(p => p.Id == id).Get()).Models.FirstOrDefault();
// 调用者自己的子账户；否则是回答的错误
async Task<(string Main, UserProfilesModel Sub, IResult Error)> SubOf(HttpRequest http, string subId)
{
    var main = await MainId(http);
    if (main == null) return (null, null, Results.Text("invalid token", statusCode: 401));
    var sub = await Profile(subId);
    return sub == null || sub.parent != main ? (main, null, Results.Text("子账户不存在", statusCode: 404)) : (main, sub, null);
}

app.MapPost("/api/User/CreateSubAccount", async (HttpRequest http, JsonObject req) =>
{
    var main = await MainId(http);
    if (main == null) return Results.Text("invalid token", statusCode: 401);
    var email = (string)req["SubAccountName"] ?? "";
    try
    {
        var id = auth.CreateUser(email, (string)req["Password"]);
        var name = email.Split('@')[0];
        await supabase.From<UserProfilesModel>().Insert(new UserProfilesModel { Id = id, email = email, userName = name, fullName = name, email_confirmed = true, parent = main });
        return Results.Json(new { id, email });
    }
    catch (Supabase.Gotrue.Exceptions.GotrueException e) { return Results.Text(e.Message, "application/json", statusCode: 400); }
});

app.MapPost("/api/User/ResetSubAccountPassword", async (HttpRequest http, string SubAccountId, JsonObject req) =>
{
    var (_, sub, error) = await SubOf(http, SubAccountId);
    if (error != null) return error;
    try { auth.SetPassword(sub.Id, (string)req["Password"]); }
    catch (Supabase.Gotrue.Exceptions.GotrueException e) { return Results.Text(e.Message, "application/json", statusCode: 400); }
    return Results.Json(new { id = sub.Id });
});

app.MapPost("/api/User/DeleteSubAccount", async (HttpRequest http, string SubAccountId) =>
{
    var (_, sub, error) = await SubOf(http, SubAccountId);
    if (error != null) return error;
    await supabase.From<UserProfilesModel>().Delete(sub);
    auth.DeleteUser(sub.Id);
    return Results.Json(new { id = sub.Id });
});

// 字符与 Token 从主账户移到子账户，不超过主账户的可用量
app.MapPost("/api/User/SubAccountResourceManage", async (HttpRequest http, string SubAccountId, int AllocateCharacters, int AllocateTokens) =>
{
    var (main, sub, error) = await SubOf(http, SubAccountId);
    if (error != null) return error;
    var parent = await Profile(main);
    if (AllocateCharacters < 0 || AllocateTokens < 0 || AllocateCharacters > parent.available_characters || AllocateTokens > parent.available_token)
        return Results.Text("分配超出主账户的可用量", statusCode: 400);
    parent.available_characters -= AllocateCharacters;
    parent.available_token -= AllocateTokens;
    sub.available_characters += AllocateCharacters;
    sub.available_token += AllocateTokens;
    await supabase.From<UserProfilesModel>().Update(parent);
    await supabase.From<UserProfilesModel>().Update(sub);
    return Results.Json(new { main = new { parent.available_characters, parent.available_token }, sub = new { sub.available_characters, sub.available_token } });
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
        // 系统提示给了代码块示例（```[标签]）时，按示例的标签逐块回答：原文照录，其余标上标签
        var system = (string)req["messages"]?.AsArray().FirstOrDefault(m => (string)m?["role"] == "system")?["content"] ?? "";
        var labels = Regex.Matches(system, @"```\[([^\]\n]+)\]").Select(m => m.Groups[1].Value).Distinct().ToList();
        if (labels.Count > 0)
        {
            var quoted = Regex.Match(prompt, @"(?:```(?:\[[^\]]*\])?|<>)\n?([\s\S]*?)\n?(?:```|</>)");
            var input = quoted.Success ? quoted.Groups[1].Value.Trim() : prompt;
            return string.Concat(labels.Select(l => $"```[{l}]\n{(l == "原文" ? input : $"[{l}] {input}")}\n```\n"));
        }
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
