using Supabase.Gotrue.Constants;
using Supabase.Postgrest.Constants;
using TransApp.SupabaseClient.Models;
using TransApp.SupabaseClient.Service;
using Xunit;

namespace TransApp.Tests.SupabaseTests;

[Collection("Supabase")]
public class AuthServiceTests
{
    private readonly IAuthService auth;

    public AuthServiceTests()
    {
        TestHost.Ensure();
        auth = Sb.Get<IAuthService>();
    }

    [Fact]
    public async Task SignUp_VerifyOtp_SignIn()
    {
        var email = Sb.NewEmail("local.app");
        var session = await Sb.NewUserAsync(email, "secret1");
        Assert.Equal(email, session.User.Email);
        Assert.Equal(session.User.Id, Sb.Client.Auth.CurrentUser.Id);

        // 不带 @ 的名字按 名字@local.app 登录（子账户）
        var signedIn = await auth.SignIn(email.Split('@')[0], "secret1");
        Assert.Equal(session.User.Id, signedIn.User.Id);
        Assert.NotEqual(session.AccessToken, signedIn.AccessToken);

        // 免密登录：新验证码换会话
        Assert.True(await auth.SignInWithOtp(email));
        var otpSession = await auth.EmailVerifyOTP(email, Sb.Otp(email));
        Assert.Equal(session.User.Id, otpSession.User.Id);
    }

    [Fact]
    public async Task RefreshSession_KeepsValidToken()
    {
        var session = await Sb.NewUserAsync();
        var same = await auth.RefreshSession(session.AccessToken, session.RefreshToken);
        Assert.Equal(session.AccessToken, same.AccessToken);
        Assert.Equal(session.User.Email, (await auth.GetUser(same.AccessToken)).Email);
        Assert.True(same.ExpiresAt() > DateTime.UtcNow.AddMinutes(50));
    }

    [Fact]
    public async Task ExpiredToken_IsRejected_AndRefreshedOnce()
    {
        Environment.SetEnvironmentVariable("SUPABASE_JWT_EXPIRY", "1");
        try
        {
            var session = await Sb.NewUserAsync();
            AuthState? state = null;
            Sb.Client.Auth.AddStateChangedListener((sender, s) => state = s);
            await Task.Delay(1200);
            var ex = await Assert.ThrowsAnyAsync<Exception>(() => auth.GetUser(session.AccessToken));
            Assert.Contains("expired", ex.Message);

            var renewed = await auth.RefreshSession(session.AccessToken, session.RefreshToken);
            Assert.NotEqual(session.AccessToken, renewed.AccessToken);
            Assert.Equal(AuthState.TokenRefreshed, state);
            Assert.Equal(session.User.Id, (await auth.GetUser(renewed.AccessToken)).Id);
            // 刷新令牌只能用一次
            await Assert.ThrowsAnyAsync<Exception>(() => auth.RefreshSession(session.AccessToken, session.RefreshToken));
        }
        finally
        {
            Environment.SetEnvironmentVariable("SUPABASE_JWT_EXPIRY", null);
        }
    }

    [Fact]
    public async Task ResetPassword_ThenChangePassword()
    {
        var email = Sb.NewEmail();
        await Sb.NewUserAsync(email, "oldpass1");
        Assert.True(await auth.ResetPasswordForEmail(email));
        await auth.EmailVerifyOTP(email, Sb.Otp(email));
        Sb.Get<IUserProfilesService>().ChangePassword("newpass1");

        await Assert.ThrowsAnyAsync<Exception>(() => auth.SignIn(email, "oldpass1"));
        Assert.Equal(email, (await auth.SignIn(email, "newpass1")).User.Email);
    }

    [Fact]
    public async Task SignIn_RejectsWrongPasswordAndUnknownUser()
    {
        var email = Sb.NewEmail();
        await Sb.NewUserAsync(email, "secret1");
        var wrong = await Assert.ThrowsAnyAsync<Exception>(() => auth.SignIn(email, "secret2"));
        var unknown = await Assert.ThrowsAnyAsync<Exception>(() => auth.SignIn(Sb.NewEmail(), "secret1"));
        Assert.Contains("Invalid login credentials", wrong.Message);
        Assert.Contains("Invalid login credentials", unknown.Message);
    }

    [Fact]
    public async Task SignUp_UnconfirmedCannotSignIn_AndOtpMustMatch()
    {
        var email = Sb.NewEmail();
        await auth.EmailSignUp(email, "secret1");
        Assert.Contains("Email not confirmed", (await Assert.ThrowsAnyAsync<Exception>(() => auth.SignIn(email, "secret1"))).Message);

        var code = Sb.Otp(email);
        var bad = code == "000000" ? "111111" : "000000";
        Assert.Contains("otp_expired", (await Assert.ThrowsAnyAsync<Exception>(() => auth.EmailVerifyOTP(email, bad))).Message);
        await auth.EmailVerifyOTP(email, code);
        // 用过的验证码作废；已确认的邮箱不能再注册
        Assert.Contains("otp_expired", (await Assert.ThrowsAnyAsync<Exception>(() => auth.EmailVerifyOTP(email, code))).Message);
        Assert.Contains("user_already_exists", (await Assert.ThrowsAnyAsync<Exception>(() => auth.EmailSignUp(email, "secret1"))).Message);
        Assert.Contains("422", (await Assert.ThrowsAnyAsync<Exception>(() => auth.EmailSignUp(Sb.NewEmail(), "123"))).Message);
        Assert.Contains("invalid format", (await Assert.ThrowsAnyAsync<Exception>(() => auth.EmailSignUp("not-an-email", "secret1"))).Message);
    }

    [Fact]
    public async Task GetRouteList_ReadsRouteTable()
    {
        var name = "线路" + Guid.NewGuid().ToString("N");
        await Sb.Client.From<TransRouteModel>().Insert(new() { RouteName = name, RouteUrl = "http://127.0.0.1:5000" });
        var route = Assert.Single(await auth.GetRouteList(), r => r.RouteName == name);
        Assert.Equal("http://127.0.0.1:5000", route.RouteUrl);
    }

    [Fact]
    public async Task WriteToDB_LogsExceptionWithUser()
    {
        var session = await Sb.NewUserAsync();
        var message = "boom " + Guid.NewGuid();
        auth.WriteToDB(new InvalidOperationException(message));
        var row = await Sb.Client.From<UserExceptionModel>()
            .Filter("message", Operator.Equals, message).Single();
        Assert.Equal(session.User.Id, row.user_id);
        Assert.Equal(session.User.Email, row.user_name);
        Assert.Equal("Web", row.app_version);
        Assert.True(row.created_at > DateTime.UtcNow.AddMinutes(-1));
    }
}
