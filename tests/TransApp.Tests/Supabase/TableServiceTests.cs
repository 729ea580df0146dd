using Supabase.Postgrest.Exceptions;
using TransApp.SupabaseClient.Models;
using TransApp.SupabaseClient.Service;
using TransApp.SupabaseClient.Service.impl;
using Xunit;

namespace TransApp.Tests.SupabaseTests;

[Collection("Supabase")]
public class TableServiceTests
{
    public TableServiceTests() => TestHost.Ensure();

    [Fact]
    public async Task UserProfiles_QuotaAndClientInfo()
    {
        var session = await Sb.NewUserAsync();
        var id = session.User.Id;
        var profiles = Sb.Get<IUserProfilesService>();
        await profiles.Insert(new UserProfilesModel { Id = id, userName = session.User.Email, fullName = "Main", email = session.User.Email, available_characters = 8000, available_token = 20000 });

        Assert.True(await profiles.updateUserProfilesChar(5000, id));
        await profiles.UserProfilesModelByIdAsync(id, 100, 10);
        await profiles.UpdateClientInfo(id, "1.2.6", "Linux", "127.0.0.1");
        var p = await profiles.UserProfilesModelById(id);
        Assert.Equal((4900, 100, 19990, 10), (p.available_characters, p.used_characters, p.available_token, p.used_token));
        Assert.Equal(("1.2.6", "Linux", "127.0.0.1", "Main"), (p.app_version, p.operating_system, p.registration_ip, p.fullName));

        await profiles.Insert(new UserProfilesModel { Id = Guid.NewGuid().ToString(), userName = "sub", parent = id, Client_isOnline = 0 });
        Assert.Equal("sub", Assert.Single(await profiles.UserProfilesByParentId(id)).userName);
        Assert.Equal(1, await profiles.OnlineUser(id));
    }

    [Fact]
    public async Task QuickReplies_ListLabelsInsertUpdateDelete()
    {
        var uid = (await Sb.NewUserAsync()).User.Id;
        var replies = Sb.Get<IQuickReplyService>();
        var hello = await replies.Insert(new QuickReplyModel { name = "hello", label = "greet", content = "Hi!", type = "text" });
        await replies.Insert(new QuickReplyModel { name = "bye", label = "greet", content = "Bye!" });
        await replies.Insert(new QuickReplyModel { name = "price", label = "sales", content = "$1" });
        var shared = await replies.Insert(new QuickReplyModel { name = "hello all", label = "greet", is_public = true });
        Assert.Equal(uid, hello.user_id.ToString());

        Assert.Equal(2, (await replies.GetQuickReplyList(uid, false, "greet", null)).Count);
        Assert.Equal(hello.id, Assert.Single(await replies.GetQuickReplyList(uid, false, null, "ell")).id);
        Assert.Contains(await replies.GetQuickReplyList(uid, true, null, "hello"), r => r.id == shared.id);
        Assert.Equal(new[] { "greet", "sales" }, (await replies.GetQuickReplyLable(uid, false)).Select(r => r.label).Distinct().OrderBy(l => l));

        hello.content = "Hello!";
        Assert.True(await replies.UpdateQuickReply(hello));
        Assert.Contains(await replies.GetQuickReplyList(), r => r.id == hello.id && r.content == "Hello!");
        Assert.True(await replies.DeleteQuickReply(hello.id));
        Assert.DoesNotContain(await replies.GetQuickReplyList(), r => r.id == hello.id);
    }

    [Fact]
    public async Task Payments_StatusUpdateReachesRealtimeListener()
    {
        var uid = (await Sb.NewUserAsync()).User.Id;
        var payments = Sb.Get<IPayMentsService>();
        var tradeNo = Guid.NewGuid().ToString("N");
        var paid = new TaskCompletionSource<PayMentsModel>();
        await payments.updateLisent((sender, change) =>
        {
            var m = change.Model<PayMentsModel>();
            if (m.out_trade_no == tradeNo && m.payment_status == 1) paid.TrySetResult(m);
        });

        var order = await payments.Insert(new PayMentsModel { payment_method = "wxPay", amount = 9.9m, product_id = 1, out_trade_no = tradeNo });
        Assert.Equal((uid, 0), (order.UserId, order.payment_status));
        Assert.True(order.Id > 0);
        await payments.updatePayStatus(tradeNo);
        var model = await paid.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal((order.Id, 9.9m), (model.Id, model.amount));
    }

    [Fact]
    public async Task SubscriptionPlan_LatestOfTypeForUser()
    {
        var uid = (await Sb.NewUserAsync()).User.Id;
        var plans = Sb.Get<ISubscriptionPlansService>();
        await plans.Insert(new SubscriptionPlansModel { type = 0, plan_name = "基础套餐", created_at = DateTime.UtcNow.AddDays(-30) });
        await plans.Insert(new SubscriptionPlansModel { type = 0, plan_name = "高级套餐" });
        await plans.Insert(new SubscriptionPlansModel { type = 1, plan_name = "AI套餐", created_at = DateTime.UtcNow.AddDays(1) });
        Assert.Equal("高级套餐", (await plans.SubscriptionPlansModelById(uid, 0)).plan_name);
        Assert.Null(await plans.SubscriptionPlansModelById(Guid.NewGuid().ToString(), 0));
    }

    [Fact]
    public async Task ProductPrices_ListAndById()
    {
        var name = "包月套餐 " + Guid.NewGuid();
        var added = (await Sb.Client.From<ProductPricesModel>().Insert(new ProductPricesModel { ProductName = name, price_num = 99m, character_count_num = 1000000 })).Model;
        var prices = Sb.Get<IProductPricesService>();
        Assert.Contains(await prices.productPricesModels(), p => p.ProductName == name);
        Assert.Equal(99m, (await prices.productPricesModelById(added.Id)).price_num);
    }

    [Fact]
    public async Task PromotionNotices_And_AppVersions_NewestFirst()
    {
        var tag = Guid.NewGuid().ToString();
        var notices = Sb.Client.From<PromotionNoticeModel>();
        await notices.Insert(new PromotionNoticeModel { title_zh = "旧" + tag, created_at = DateTime.UtcNow.AddDays(-2) });
        await notices.Insert(new PromotionNoticeModel { title_zh = "新" + tag, created_at = DateTime.UtcNow.AddDays(-1) });
        var titles = (await Sb.Get<IPromotionNoticeService>().PromotionNoticeList()).Select(n => n.title_zh).Where(t => t?.EndsWith(tag) == true);
        Assert.Equal(new[] { "新" + tag, "旧" + tag }, titles);

        var versions = Sb.Client.From<AppVersionModel>();
        await versions.Insert(new AppVersionModel { Version = "1.2.5-" + tag, CreatedTime = DateTime.UtcNow.AddDays(-9) });
        await versions.Insert(new AppVersionModel { Version = "1.2.6-" + tag, CreatedTime = DateTime.UtcNow.AddDays(-8) });
        var list = (await Sb.Get<IAppVersionService>().AppVersionModelList()).Select(v => v.Version).Where(v => v.EndsWith(tag));
        Assert.Equal(new[] { "1.2.6-" + tag, "1.2.5-" + tag }, list);
    }

    [Fact]
    public async Task ChatHistory_TodayUseSumsCharsAndTokens()
    {
        var uid = (await Sb.NewUserAsync()).User.Id;
        var history = Sb.Get<IChatHistoryService>();
        history.AddChatHistory(new ChatHistoryModel { user_id = uid, OriginalText = "你好世界", OriginalTextCharCount = 4, OriginalTextTokens = 3, AppType = "WhatsApp" });
        history.AddChatHistory(new ChatHistoryModel { user_id = uid, OriginalText = "hello", OriginalTextCharCount = 5, OriginalTextTokens = 2, AppType = "Line" });
        history.AddChatHistory(new ChatHistoryModel { user_id = uid, OriginalTextCharCount = 50, CreatedAt = DateTime.UtcNow.AddDays(-2) });
        history.AddChatHistory(new ChatHistoryModel { user_id = Guid.NewGuid().ToString(), OriginalTextCharCount = 7 });
        Assert.Equal(9, Assert.Single(await history.todayUse(uid, "char")).total);
        Assert.Equal(5, Assert.Single(await history.todayUse(uid, "token")).total);
    }

    [Fact]
    public async Task Insert_WithTakenPrimaryKey_Fails()
    {
        var id = Guid.NewGuid().ToString();
        var profiles = Sb.Client.From<UserProfilesModel>();
        await profiles.Insert(new UserProfilesModel { Id = id });
        var ex = await Assert.ThrowsAsync<PostgrestException>(() => profiles.Insert(new UserProfilesModel { Id = id }));
        Assert.Contains("23505", ex.Message);
    }
}
