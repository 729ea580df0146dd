using SignalCpf.Core.Util;
using SignalCpf.Net.Http;
using Xunit;

namespace TransApp.Tests.Signal;

public class SignalApiExceptionTests
{
    [Fact]
    public void RegistrationLock_ReadsTheLockAndItsTimeFromTheApiError()
    {
        var locked = new SignalApiException(423, "{\"timeRemaining\":7200000,\"svr2Credentials\":null}");

        Assert.Equal("Signal API 423: {\"timeRemaining\":7200000,\"svr2Credentials\":null}", locked.Message);
        Assert.True(RegistrationLock.LooksLike(new InvalidOperationException("register failed", locked)));
        Assert.EndsWith("锁定期大约还剩 2 小时。", RegistrationLock.UserMessage(locked));
        Assert.False(RegistrationLock.LooksLike(new SignalApiException(403, "{}")));
    }
}
