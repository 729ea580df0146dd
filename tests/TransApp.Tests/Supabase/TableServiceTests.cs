/*
 * Checks that the subscription-plan lookup returns the newest plan of a given type for a user, and
 * null for an unknown user id.
 */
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
    public async Task SubscriptionPlan_LatestOfTypeForUser()
    {
        // The plans are inserted while this new user is signed in.
        var uid = (await Sb.NewUserAsync()).User.Id;
        var plans = Sb.Get<ISubscriptionPlansService>();
        await plans.Insert(new SubscriptionPlansModel { type = 0, plan_name = "基础套餐", created_at = DateTime.UtcNow.AddDays(-30) });
        await plans.Insert(new SubscriptionPlansModel { type = 0, plan_name = "高级套餐" });
        await plans.Insert(new SubscriptionPlansModel { type = 1, plan_name = "AI套餐", created_at = DateTime.UtcNow.AddDays(1) });
        // Of the two type-0 plans, the one created now is newer than the one from 30 days ago; the
        // plan dated tomorrow is type 1, so it is left out.
        Assert.Equal("高级套餐", (await plans.SubscriptionPlansModelById(uid, 0)).plan_name);
        // A random Guid belongs to no user, so no plan is found.
        Assert.Null(await plans.SubscriptionPlansModelById(Guid.NewGuid().ToString(), 0));
    }
}
