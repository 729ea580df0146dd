/*
 * Stores chat presets in LiteDB and calls an AI gateway in two ways: CompletionJson posts a
 * non-streaming request and returns the whole answer, while Completion reads a server-sent event
 * stream and yields one string per event. CompletionJson picks a gateway path from the model name
 * and then swaps the base host for AiGateway, so the environment variable redirects every path at
 * once. Completion instead takes its base URL from the caller and builds its own HttpClient for
 * each call.
 */
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using LiteDB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TransApp.Core.Models;
using TransApp.Core.NoSQL;
using TransApp.Core.Utils;


namespace TransApp.Core.Service.impl;

public class OpenAiService : IOpenAiService
{
    /// <summary>
    /// This field initializer opens the collection, so the service can only be created after the
    /// LiteDB registration is built.
    /// </summary>
    private Repository<OpenAiChatModel> repository = new Repository<OpenAiChatModel>();

    // AI 网关地址：环境变量 TRANSAPP_AI_GATEWAY 可指向本机的替身服务
    public static readonly string AiGateway = Environment.GetEnvironmentVariable("TRANSAPP_AI_GATEWAY") ?? "https://ai-gateway.example";

    /// <summary>
    /// Shared across calls; the 120-second timeout caps every CompletionJson request.
    /// </summary>
    private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };

    public void RemoveAllBuildIn()
    {
        // Deletes every preset flagged BuildIn, one by one through the ObjectId overload.
        var items = repository.Find(p => p.BuildIn == true);
        foreach (var item in items)
        {
            repository.Delete(item.ID);
        }
    }

    public void AddOpenAiChat(OpenAiChatModel model)
    {
        // A null ID gets a fresh ObjectId; a set ID makes Add replace any stored preset with that
        // key.
        if (model.ID == null)
        {
            model.ID = ObjectId.NewObjectId();
        }

        repository.Add(model);
    }

    public void UpdateOpenAiChat(OpenAiChatModel model)
    {
        repository.Update(model);
    }

    public void DeleteOpenAiChat(ObjectId id)
    {
        repository.Delete(id);
    }

    public OpenAiChatModel? GetOpenAiChat(ObjectId id)
    {
        return repository.FindByID(id);
    }

    public List<OpenAiChatModel> ListOpenAiChat(string userid)
    {
        // Records with a null UserId are shared and appear in every user's list.
        return repository.Find(p => p.UserId == userid || p.UserId == null).ToList();
    }
    public async Task<string> CompletionJson(string token, OpenaiData openaiData)
    {
        // Unknown model names keep the gateway root; for example "deepseek" becomes AiGateway +
        // "/api/v1/deepseek", and both "gpt5" and "GPT-5 mini" map to the gpt5 path.
        var url = "https://ai-gateway.example/";
        if (openaiData.model == "llama")
        {
            url = "https://ai-gateway.example/api/v1/llama";
        }
        if (openaiData.model=="grok")
        {
            url = "https://ai-gateway.example/api/v1/grok";
        }
        if (openaiData.model == "gemini")
        {
            url = "https://ai-gateway.example/api/v1/gemini";
        }
        if (openaiData.model == "deepseek")
        {
            url = "https://ai-gateway.example/api/v1/deepseek";
        }
        if (openaiData.model == "qwen-max")
        {
            url = "https://ai-gateway.example/api/v1/qwen-max";
        }
        if (openaiData.model == "openai")
        {
            url = "https://ai-gateway.example/api/v1/openai";
        }
        if (openaiData.model == "gpt5" || openaiData.model == "GPT-5 mini")
        {
            url = "https://ai-gateway.example/api/v1/gpt5";
        }
        if (openaiData.model == "DeepL")
        {
            url = "https://ai-gateway.example/api/v1/deepl";
        }
        if (openaiData.model == "google")
        {
            url = "https://ai-gateway.example/api/v1/google";
        }
        if (openaiData.model == "有道")
        {
            url = "https://ai-gateway.example/api/v1/youdao";
        }
        url = url.Replace("https://ai-gateway.example", AiGateway);
        var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Forces a non-streaming reply by changing the caller's object before it is serialized.
        openaiData.stream = false;
        var json = JsonConvert.SerializeObject(openaiData);
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");

        using var response = await _httpClient.SendAsync(req);

        // A failing status becomes an HttpRequestException carrying the status code, reason phrase
        // and response body.
        if (!response.IsSuccessStatusCode)
        {
            var errorContent = await response.Content.ReadAsStringAsync();
            throw new HttpRequestException($"Request failed: {(int)response.StatusCode} {response.ReasonPhrase}\n{errorContent}");
        }

        JObject data = JObject.Parse(await response.Content.ReadAsStringAsync());
        // Defaults to the chat-completions shape; gemini and the DeepL, google and 有道 engines read
        // their own fields, and a missing field gives an empty string.
        string content = data["choices"]?[0]?["message"]?["content"]?.ToString() ?? string.Empty;
        if (openaiData.model == "gemini")
        {
           content = data["candidates"]?[0]?["content"]?["parts"]?[0]?["text"].ToString() ?? string.Empty;
        }
        else if (openaiData.model == "DeepL" || openaiData.model == "google" || openaiData.model == "有道")
        {
            content = data["textTarget"]?.ToString() ?? string.Empty;
        }

        return content; // 调用方一次性拿到完整答案
    }

    public async IAsyncEnumerable<string> Completion(string url, string token, OpenaiData openaiData)
    {
        using var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = CertUtil.CreateValidationCallback()
        };

        using var httpClient = new HttpClient(handler);

        // No timeout, since a streamed answer stays open for as long as the server keeps sending.
        httpClient.Timeout = Timeout.InfiniteTimeSpan;

        var apiUrl = url + "/api/OpenAi";

        // 创建请求
        var request = new HttpRequestMessage(HttpMethod.Post, apiUrl);
        request.Headers.Add("Accept", "text/event-stream");
        request.Headers.Add("Authorization", "Bearer "+token);


        var json = JsonConvert.SerializeObject(openaiData);
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");

        // ResponseHeadersRead returns once headers arrive so the body can be read incrementally; a
        // failing status ends the sequence with no items.
        using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode)
        {
            yield break;
        }

        using var stream = await response.Content.ReadAsStreamAsync();
        using var reader = new StreamReader(stream);

        StringBuilder buffer = new StringBuilder();

        while (await reader.ReadLineAsync() is { } line)
        {
            if (line.StartsWith("data:"))
            {
                // 去掉 "data: " 前缀
                var dataPart = line.Substring(Math.Min(6, line.Length));

                // The sentinel ends reading even if more lines follow.
                if (dataPart == "[DONE]")
                {
                    break;
                }

                // 转义替换后输出
                var cleanedData = dataPart.Replace("\\n", "\n");
                // Example: "data: Hello", then "data: \n world" with a literal backslash-n, then a
                // blank line, yields the single string "Hello", a newline and " world".
                buffer.Append(cleanedData);
            }
            else if (!string.IsNullOrWhiteSpace(line)) // 处理多行拼接
            {
                var cleanedData = line.Replace("\\n", "\n");
                buffer.Append(cleanedData);
            }
            else
            {
                // 空行表示这一次 SSE 包结束，需要 yield result
                if (buffer.Length > 0)
                {
                    yield return buffer.ToString();
                    buffer.Clear();
                }
            }
        }
    }
}
