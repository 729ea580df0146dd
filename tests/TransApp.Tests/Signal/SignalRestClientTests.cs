using System.Net;
using System.Net.Sockets;
using System.Text;
using SignalCpf.Core.Options;
using SignalCpf.Net.Http;
using SignalCpf.Storage;
using Xunit;

namespace TransApp.Tests.Signal;

public class SignalRestClientTests
{
    [Fact]
    public async Task StorageService_NoManifestIsNull_AndAWriteConflictIsA409ApiError()
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var seen = new List<string>();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                var path = ctx.Request.Url!.AbsolutePath;
                lock (seen) seen.Add($"{ctx.Request.HttpMethod} {path} {ctx.Request.Headers["Authorization"]}");
                var (status, body) = path switch
                {
                    "/v1/storage/auth" => (200, "{\"username\":\"u1\",\"password\":\"p1\"}"),
                    "/v1/storage/manifest" => (204, ""),
                    _ => (409, "conflict"),
                };
                ctx.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(body);
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });

        var url = $"http://127.0.0.1:{port}";
        var account = new AccountCredentials { Aci = "aci-1", DeviceId = 2, Password = "pw" };
        using var rest = new SignalRestClient(new SignalServerOptions { ApiBaseUrl = url, StorageUrl = url }, () => account);

        var auth = await rest.GetStorageAuthAsync();
        Assert.Equal(("u1", "p1"), (auth.Username, auth.Password));
        Assert.Null(await rest.GetStorageManifestBytesAsync(auth, 0));
        var ex = await Assert.ThrowsAsync<SignalApiException>(() => rest.WriteStorageAsync(auth, [1, 2, 3]));
        Assert.Equal(409, ex.StatusCode);
        Assert.Equal("Signal API 409: conflict", ex.Message);

        string Basic(string s) => "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        Assert.Equal(
            [$"GET /v1/storage/auth {Basic("aci-1.2:pw")}", $"GET /v1/storage/manifest {Basic("u1:p1")}", $"PUT /v1/storage {Basic("u1:p1")}"],
            seen);
        listener.Stop();
    }

    private static int FreePort()
    {
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }
}
