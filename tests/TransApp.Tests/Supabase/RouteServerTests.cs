using TransApp.Core;
using TransApp.Core.Service.impl;
using TransApp.SupabaseClient.Service;
using Xunit;

namespace TransApp.Tests.SupabaseTests;

// 线路服务器替身：登记为线路、测速、实时连接
[Collection("Supabase")]
public class RouteServerTests
{
    public RouteServerTests() => TestHost.Ensure();

    [Fact]
    public async Task RouteList_HoldsTheServer_AndPingTimesIt()
    {
        var routes = await Sb.Get<IAuthService>().GetRouteList();
        Assert.Contains(routes, r => r.RouteUrl == TestHost.ServerUrl);
        Assert.True(await new AccessTokenService().Ping(TestHost.ServerUrl) >= 0);
        Assert.Equal(-1, await new AccessTokenService().Ping("http://127.0.0.1:1"));
    }

    [Fact]
    public async Task Realtime_ConnectsWithValidToken_Only()
    {
        var session = await Sb.NewUserAsync();
        var ws = TestHost.ServerUrl.Replace("http", "ws") + "/realtime?token=";
        var client = new WebSocketClient();
        bool connected = false, disconnected = false;
        client.Connected += (s, e) => connected = true;
        client.Disconnected += (s, e) => disconnected = true;

        await client.ConnectAsync(ws + "bad");
        Assert.True(disconnected);
        Assert.False(client.IsConnected);

        await client.ConnectAsync(ws + session.AccessToken);
        Assert.True(connected);
        Assert.True(client.IsConnected);
        await client.CloseAsync();
        Assert.False(client.IsConnected);
    }
}
