using CPF.Controls;
using TransApp.Controls;
using Xunit;

namespace TransApp.Tests.AppTests;

// 启动：Login 出现；注册（验证码）；密码错误留在 Login；正确登录打开 MainWindow，首页有额度
public class StartTests
{
    [Fact]
    public void Start_SignUpWithOtp_SignIn_OpensMainWindowWithQuota()
    {
        var login = AppHost.Login;
        var welcome = AppHost.WaitFor(() => login.Find<View.Welcome>().FirstOrDefault());
        var email = $"u{Guid.NewGuid():N}@test.example";

        // 注册：获取验证码（写在替身存储的 otp 文件里），填入后注册
        AppHost.Ui(() =>
        {
            welcome.Page = "signUp";
            AppHost.Named<ElTextBox>(welcome, "resUserName").Text = email;
            AppHost.Named<ElTextBox>(welcome, "resPassword").Text = "secret1";
            AppHost.Named<ElTextBox>(welcome, "resPassword2").Text = "secret1";
            AppHost.Named<CheckBox>(welcome, "resAgree").IsChecked = true;
        });
        AppHost.Click(AppHost.Named<ElButton>(welcome, "sendCode"));
        AppHost.CloseMessageBox();
        var otp = File.ReadAllText(Path.Combine(TestHost.Dir, "supabase", "otp", email + ".txt"));
        AppHost.Ui(() => AppHost.Named<ElTextBox>(welcome, "resCode").Text = otp);
        AppHost.Click(AppHost.Named<ElButton>(welcome, "signUp"));
        AppHost.WaitFor(() => welcome.Page == "signIn" ? welcome : null);

        // 密码错误：提示用户名或密码错误，仍在登录窗口
        AppHost.Ui(() => AppHost.Named<ElTextBox>(welcome, "password").Text = "wrong-password");
        AppHost.Click(AppHost.Named<ElButton>(welcome, "signIn"));
        Assert.Contains("用户名或密码错误", AppHost.CloseMessageBox());
        Assert.DoesNotContain(Window.Windows, w => w is View.MainWindow);
        AppHost.Ui(() => AppHost.Named<ElTextBox>(welcome, "password").Text = "secret1");

        AppHost.Click(AppHost.Named<ElButton>(welcome, "signIn"));
        var main = AppHost.WaitFor(() => Window.Windows.OfType<View.MainWindow>().FirstOrDefault());
        // 首页显示新用户的字符额度
        var home = AppHost.WaitFor(() => main.Find<View.HomeView>().FirstOrDefault());
        AppHost.WaitFor(() => home.Find<TextBox>().FirstOrDefault(t => t.Text == "8000"));
    }
}
