/*
 * Drives the app from launch through sign-up and sign-in. A wrong password must leave only the
 * login window open, while the right one opens the main window, whose home view shows the new
 * account's 8000-character quota.
 */
using CPF.Controls;
using Xunit;

namespace TransApp.Tests.AppTests;

// 启动：Login 出现；注册（验证码）；密码错误留在 Login；正确登录打开 MainWindow，首页有额度
public class StartTests
{
    [Fact]
    public void Start_SignUpWithOtp_SignIn_OpensMainWindowWithQuota()
    {
        Assert.Contains(AppHost.Login, Window.Windows);
        // Logs out so that the sign-up and both sign-in attempts below run from a logged-out
        // state.
        AppHost.LogOut();
        var email = $"u{Guid.NewGuid():N}@test.example";
        AppHost.SignUp(email, "secret1");

        // 密码错误：提示用户名或密码错误，仍在登录窗口
        AppHost.ClickSignIn(email, "wrong-password");
        Assert.Contains("用户名或密码错误", AppHost.CloseMessageBox());
        // The check is that no MainWindow exists at all, not only that the login window is still
        // listed.
        Assert.DoesNotContain(Window.Windows, w => w is View.MainWindow);

        AppHost.ClickSignIn(email, "secret1");
        var main = AppHost.WaitFor(() => Window.Windows.OfType<View.MainWindow>().FirstOrDefault());

        // 首页显示新用户的字符额度
        var home = AppHost.WaitFor(() => main.Find<View.HomeView>().FirstOrDefault());
        AppHost.WaitFor(() => home.Find<TextBox>().FirstOrDefault(t => t.Text == "8000"));
    }
}
