using TransApp.Core;
using TransApp.Core.Models;
using TransApp.Core.Service;
using TransApp.Core.Service.impl;
using Xunit;

namespace TransApp.Tests.Core;

// AI 对话与翻译：经本机替身服务器（网关地址由 TRANSAPP_AI_GATEWAY 指定）
public class OpenAiServiceTests
{
    public OpenAiServiceTests() => TestHost.Ensure();

    private static OpenaiData Translate(string model) => new OpenaiData { model = model, langTarget = "English", text = "你好", appType = "WhatsApp" };

    [Theory]
    [InlineData("GPT-5 mini")]
    [InlineData("gemini")]
    [InlineData("DeepL")]
    public async Task CompletionJson_EachResponseShape(string model)
    {
        IOpenAiService service = new OpenAiService();
        Assert.Equal("[English] 你好", await service.CompletionJson("token", Translate(model)));
    }

    [Fact]
    public async Task CompletionJson_NoToken_Throws()
    {
        await Assert.ThrowsAsync<HttpRequestException>(() => new OpenAiService().CompletionJson("", Translate("google")));
    }

    [Fact]
    public async Task Completion_StreamsReplyBuiltFromPrompt()
    {
        var data = new OpenaiData { model = "GPT-5 mini" };
        data.messages.Add(new message { role = "system", content = "你是助手" });
        data.messages.Add(new message { role = "user", content = "how are you\ntoday" });
        var chunks = new List<string>();
        await foreach (var chunk in new OpenAiService().Completion(TestHost.ServerUrl, "token", data))
            chunks.Add(chunk);
        Assert.True(chunks.Count > 1);
        Assert.Equal("回复：how are you\ntoday", string.Concat(chunks));

        // 线路拒绝时什么也不产出
        Assert.Empty(await new OpenAiService().Completion(TestHost.ServerUrl, "", data).ToListAsync());
    }

    [Fact]
    public void Agents_AddListDelete()
    {
        IOpenAiService service = new OpenAiService();
        var user = Guid.NewGuid().ToString();
        var mine = new OpenAiChatModel { UserId = user, Name = "客服", Prompts = "p" };
        service.AddOpenAiChat(mine);
        Assert.Equal("客服", Assert.Single(service.ListOpenAiChat(user), p => p.UserId == user).Name);
        service.DeleteOpenAiChat(new LiteDB.ObjectId(mine.GetID()));
        Assert.Null(service.GetOpenAiChat(mine.ID));
    }

    [Fact]
    public async Task AudioToText_SilenceIsEmpty_SpeechGivesText()
    {
        byte[] Wav(short level)
        {
            var pcm = Enumerable.Repeat(level, 16000).SelectMany(BitConverter.GetBytes).ToArray();
            var head = new byte[44];
            System.Text.Encoding.ASCII.GetBytes("RIFF").CopyTo(head, 0);
            BitConverter.GetBytes(16000).CopyTo(head, 24);
            return head.Concat(pcm).ToArray();
        }
        Assert.Equal("", await TranslateHelper.AudioToText1("token", Wav(0)));
        Assert.Contains("1.0", await TranslateHelper.AudioToText1("token", Wav(3000)));
        await Assert.ThrowsAsync<HttpRequestException>(() => TranslateHelper.AudioToText1("token", new byte[3]));
    }

    [Fact]
    public void ContainsChinese()
    {
        Assert.True(TranslateHelper.ContainsChinese("hi 你好"));
        Assert.False(TranslateHelper.ContainsChinese("hello"));
        Assert.False(TranslateHelper.ContainsChinese(null));
    }
}
