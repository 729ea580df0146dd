using TransApp.SupabaseClient.Models;
using TransApp.SupabaseClient.Service;
using Xunit;

namespace TransApp.Tests.SupabaseTests;

[Collection("Supabase")]
public class CustomerServiceTests
{
    private readonly ICusTomerService customers;

    public CustomerServiceTests()
    {
        TestHost.Ensure();
        customers = Sb.Get<ICusTomerService>();
    }

    [Fact]
    public async Task Customers_InsertUpdateSearchPageCountDelete()
    {
        var uid = (await Sb.NewUserAsync()).User.Id;
        var tag = Guid.NewGuid().ToString("N");
        var ids = new List<int>();
        foreach (var (name, app) in new[] { ("Alice", "WhatsApp"), ("Bob", "WhatsApp"), ("Carol", "Telegram") })
        {
            var c = await customers.Insert(new CustomerModel { Name = $"{name} {tag}", application = app, country = name == "Bob" ? "France" : "China" });
            Assert.Equal(uid, c.UserId);
            ids.Add(c.Id);
        }

        var query = new CustomerModel { Name = tag };
        Assert.Equal(ids.AsEnumerable().Reverse(), (await customers.serachCusTomerList(query, 0, uid)).Select(c => c.Id));
        Assert.Equal($"Bob {tag}", Assert.Single(await customers.serachCusTomerList(new CustomerModel { Name = tag, country = "Fra" }, 0, uid)).Name);
        Assert.Equal(2, (await customers.GetCustomerList(query, 0, uid, 0, 1)).Count);
        Assert.Equal(ids[0], Assert.Single(await customers.GetCustomerList(query, 0, uid, 2, 3)).Id);
        Assert.Equal(3, await customers.GetCustomerCount(query, 0, uid));

        var alice = await customers.GetCustomerModelByName($"Alice {tag}");
        alice.Notes = "VIP";
        customers.Update(alice);
        Assert.Equal("VIP", (await customers.GetCustomerModelByName($"Alice {tag}")).Notes);
        alice.isShare = 1;
        Assert.True(await customers.UpdateCus(alice));
        Assert.Equal(alice.Id, Assert.Single(await customers.serachCusTomerList(query, 2, uid)).Id);

        Assert.True(await customers.DeleteCus(ids[1]));
        Assert.Equal(2, await customers.GetCustomerCount(query, 0, uid));
        Assert.Null(await customers.GetCustomerModelByName($"Bob {tag}"));
    }

    [Fact]
    public async Task Statistics_CountNewCustomersByAppUserAndSubAccount()
    {
        var main = await Sb.NewUserAsync();
        var uid = main.User.Id;
        await customers.Insert(new CustomerModel { Name = "a", application = "WhatsApp" });
        await customers.Insert(new CustomerModel { Name = "b", application = "WhatsApp" });
        await customers.Insert(new CustomerModel { Name = "c", application = "Line" });

        // 子账户（UserProfiles.parent 指向主账号）新增的客户，parentId 由后端填上
        var sub = await Sb.NewUserAsync();
        await Sb.Get<IUserProfilesService>().Insert(new UserProfilesModel { Id = sub.User.Id, userName = "sub1", email = sub.User.Email, parent = uid });
        await customers.Insert(new CustomerModel { Name = "d", application = "Telegram" });
        Assert.Single(await customers.serachCusTomerList(new CustomerModel(), 1, uid));

        var hour = DateTime.Now.Hour;
        var byApp = await customers.selectgroup("today", uid);
        Assert.Equal(2, byApp.Single(g => g.application == "WhatsApp").customer_count);
        Assert.All(byApp, g => Assert.Equal(hour, g.hour_of_day));
        Assert.Equal(3, (await customers.selectUser("this_week", uid)).Sum(g => g.customer_count));
        Assert.Equal((int)DateTime.Today.DayOfWeek, Assert.Single(await customers.selectUser("this_week", uid)).day_of_week);
        Assert.Equal(DateTime.Today.Day, Assert.Single(await customers.selectUser("this_year", uid)).month_of_year);
        Assert.Equal("Telegram", Assert.Single(await customers.selectgroupsub("today", uid)).application);
        Assert.Equal(1, Assert.Single(await customers.selectUsersub("today", uid)).customer_count);
        var perSub = Assert.Single(await customers.selectUsersubCustomerCount("today", uid));
        Assert.Equal(("sub1", 1), (perSub.user_name, perSub.customer_count));
    }
}
