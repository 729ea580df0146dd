/*
 * Checks the LiteDB-backed AI translation service, set up through TestHost.Ensure, in two ways. A
 * saved setting must read back, and trimming must keep only the newest 100 items for a key.
 */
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
    public void AITrans_SettingsAndItems_KeepLatest100()
    {
        IAITransServices service = new AITransServices();
        // A random app id keeps rows left by other runs in the same database out of the counts.
        var app = NewId();
        var setting = service.GetAITrans(app, "bob");
        setting.AITranslateSend = true;
        service.UpdateAITrans(setting);
        Assert.True(service.GetAITrans(app, "bob").AITranslateSend);

        for (int i = 0; i < 105; i++)
        {
            // Items are keyed by app + user joined together. Of the 105 items added, m0–m4 are the
            // five oldest and must be gone after the trim, while m104 stays.
            service.AddAITransItem(new AITransItemModel { ID = ObjectId.NewObjectId(), AITransID = app + "bob", role = "user", content = "m" + i });
        }
        service.KeepLatest100Items(app + "bob");

        var items = service.GetAITransItems(app, "bob").ToList();
        Assert.Equal(100, items.Count);
        Assert.DoesNotContain(items, p => p.content == "m4");
        Assert.Contains(items, p => p.content == "m104");
    }
}
