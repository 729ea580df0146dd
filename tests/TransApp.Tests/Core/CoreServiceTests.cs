using LiteDB;
using TransApp.Core.Models;
using TransApp.Core.Service;
using TransApp.Core.Service.impl;
using Xunit;

namespace TransApp.Tests.Core;

// TransApp.Core 的 LiteDB 服务：按程序的方式创建，库在临时文件上
public class CoreServiceTests
{
    private static string NewId() => Guid.NewGuid().ToString("N");

    public CoreServiceTests() => TestHost.Ensure();

    [Fact]
    public void TranslateSettings_GlobalDefault_PerContact_Delete()
    {
        ITranslateService service = new TranslateService();
        var app = NewId();

        var global = service.GetGlobelTranslateSetting(app);
        Assert.True(global.TranslateSend);
        Assert.Equal("#67C23A", global.FontColor);
        global.LangTarget = "English";
        service.UpdateTranslateSetting(global);

        // 没有个人设置时，联系人沿用全局设置
        Assert.False(service.ExistingUserSetting(app, "alice"));
        Assert.Equal("English", service.GetTranslateSetting(app, "alice").LangTarget);

        var personal = service.AddTranslateSetting(app, "alice");
        personal.LangTarget = "Japanese";
        service.UpdateTranslateSetting(personal);
        Assert.True(service.ExistingUserSetting(app, "alice"));
        Assert.Equal("Japanese", service.GetTranslateSetting(app, "alice").LangTarget);
        Assert.Equal("English", service.GetGlobelTranslateSetting(app).LangTarget);
        Assert.Equal(2, service.GetUserTranslateSetting(app).Count);

        service.DeleteTranslateSetting(app, "alice");
        Assert.False(service.ExistingUserSetting(app, "alice"));
        Assert.Equal("English", service.GetTranslateSetting(app, "alice").LangTarget);
    }

    [Fact]
    public void TranslateHistory_AddFindByHash_QueryByOutcome()
    {
        ITranslateService service = new TranslateService();
        var app = NewId();
        var ok = new TranslateHistoryListModel { ID = NewId(), AppId = app, AppName = app + "-wa", MessageHash = "h1", Message = "你好" };
        var failed = new TranslateHistoryListModel { ID = NewId(), AppId = app, AppName = app + "-wa", MessageHash = "h2", Succeeded = false };
        service.AddTranslateHistory(ok);
        service.AddTranslateHistory(failed);

        ok.TranslatedText = "hello";
        service.UpdateTranslateHistory(ok);
        Assert.Equal("hello", service.GetTranslateHistory(app, "h1").TranslatedText);
        Assert.Null(service.GetTranslateHistory(NewId(), "h1"));

        Assert.Equal(2, service.QueryTranslateHistory(app, true, true).Count);
        Assert.Equal("h1", Assert.Single(service.QueryTranslateHistory(app, true, false)).MessageHash);
        Assert.Equal("h2", Assert.Single(service.QueryTranslateHistory(app, false, true)).MessageHash);
    }

    [Fact]
    public void AITrans_SettingsAndItems_KeepLatest100()
    {
        IAITransServices service = new AITransServices();
        var app = NewId();
        var setting = service.GetAITrans(app, "bob");
        setting.AITranslateSend = true;
        service.UpdateAITrans(setting);
        Assert.True(service.GetAITrans(app, "bob").AITranslateSend);

        for (int i = 0; i < 105; i++)
        {
            service.AddAITransItem(new AITransItemModel { ID = ObjectId.NewObjectId(), AITransID = app + "bob", role = "user", content = "m" + i });
        }
        service.KeepLatest100Items(app + "bob");

        var items = service.GetAITransItems(app, "bob").ToList();
        Assert.Equal(100, items.Count);
        Assert.DoesNotContain(items, p => p.content == "m4");
        Assert.Contains(items, p => p.content == "m104");
    }

    [Fact]
    public void ChatList_OrderAndExists()
    {
        IChatListService service = new ChatListService();
        var user = NewId();
        string a = NewId(), b = NewId();
        service.AddChat(new ChatListModel { ID = a, UserId = user, AppType = "WhatsApp", AppOrder = 2 });
        service.AddChat(new ChatListModel { ID = b, UserId = user, AppType = "Telegram", AppOrder = 1 });
        Assert.Equal(new[] { b, a }, service.ListChat(user).Where(p => p.UserId == user).Select(p => p.ID));

        var chat = service.GetChat(a);
        chat.AppOrder = 0;
        chat.CurrentUser = "me";
        service.UpdateList(new List<ChatListModel> { chat });
        Assert.Equal(a, service.ListChat(user).First(p => p.UserId == user).ID);

        Assert.True(service.ExistsChat(b));
        service.RemoveChat(b);
        Assert.False(service.ExistsChat(b));
    }

    [Fact]
    public void SavedLogins_LatestFirst_Delete()
    {
        IAccessTokenService service = new AccessTokenService();
        var name = NewId() + "@mail.test";
        var older = new AccessTokenModel { ID = NewId(), UserName = name + ".old", LastUpdateTime = DateTime.Now.AddDays(-1) };
        var newer = new AccessTokenModel { ID = NewId(), UserName = name, RememberPassword = true, Password = "pw", LastUpdateTime = DateTime.Now.AddDays(1) };
        service.AddAccessToken(older);
        service.AddAccessToken(newer);

        Assert.Equal(newer.ID, service.GetUuidByLastUpdateTime());
        Assert.Equal("pw", service.GetAccessTokenModel(name).Password);
        newer.AutoLogin = true;
        service.UpdateAccessToken(newer);
        Assert.True(service.accessTokenModel(newer.ID).AutoLogin);

        service.DeleteAccessToken(newer);
        Assert.Null(service.GetAccessTokenModel(name));
        Assert.Contains(service.GetAccessTokenModelList(), p => p.ID == older.ID);
    }

    [Fact]
    public void SystemSettings_AddUpdate()
    {
        ISystemSettingService service = new SystemSettingService();
        var user = NewId();
        Assert.Null(service.GetSystemSetting(user));
        service.AddSystemSetting(new SystemSettingModel { ID = user, UserId = user, DayMode = true });
        var setting = service.GetSystemSetting(user);
        setting.GlobalCultureName = "ja-JP";
        service.UpdateSystemSetting(setting);
        Assert.Equal("ja-JP", service.GetSystemSetting(user).GlobalCultureName);
        Assert.True(service.GetSystemSetting(user).DayMode);
    }

    [Fact]
    public void Proxy_PerUserAndApp()
    {
        ISystemProxyService service = new SystemProxyService();
        var user = NewId();
        service.AddSystemProxy(new SystemProxyModel { UserId = user, AppID = "app1", Host = "127.0.0.1", Port = 1080, ProxyProtocol = "socks5" });
        service.AddSystemProxy(new SystemProxyModel { UserId = user, AppID = "app2", Host = "localhost", Port = 8080, ProxyProtocol = "http" });

        var proxy = service.GetSystemProxy(user, "app2");
        Assert.Equal(8080, proxy.Port);
        proxy.UseProxy = true;
        service.UpdateSystemProxy(proxy);
        Assert.True(service.GetSystemProxy(user, "app2").UseProxy);
        Assert.False(service.GetSystemProxy(user, "app1").UseProxy);
        Assert.Null(service.GetSystemProxy(NewId(), "app1"));
        Assert.Equal(user, service.GetSystemProxyByUserId(user).UserId);
    }

    [Fact]
    public void AutoReply_RulesSaved()
    {
        IAutoReplyService service = new AutoReplyService();
        var model = service.GetAutoReply();
        model.UseAutoReply = true;
        model.Datas = new List<AutoReplyItemModel>
        {
            new AutoReplyItemModel { Index = 1, Notes = "价格", Datas = { new AutoReplyItemInfoModel { Index = 1, KeyWord = "price", AllEquals = true } } }
        };
        service.Update(model);

        var saved = service.GetAutoReply();
        Assert.True(saved.UseAutoReply);
        Assert.Equal("price", saved.Datas.Single().Datas.Single().KeyWord);
    }
}
