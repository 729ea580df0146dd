/*
 * Starts the application once per test run on a background thread and gives tests helpers that act
 * on its UI dispatcher. Each lookup and control change goes through Dispatcher.MainThread, and
 * WaitFor polls a finder there until it returns non-null. NewUser chains the rest: close any main
 * window, sign up with the code read from disk, sign in, then wait for the main window.
 */
using CPF;
using CPF.Controls;
using CPF.Threading;
using TransApp.Controls;

namespace TransApp.Tests.AppTests;

// 程序从 Program.Main 启动（UI 线程上运行 Application.Run），测试在 UI 线程上操作控件
internal static class AppHost
{
    /// <summary>
    /// Lazy, so the environment is set and the entry point invoked only on first access; later
    /// reads return the same login window.
    /// </summary>
    private static readonly Lazy<View.Login> login = new(() =>
    {
        // Set before the entry point runs so the program's data root and temp folder land under
        // the test directory.
        Environment.SetEnvironmentVariable("TRANSAPP_ROOT", Path.Combine(TestHost.Dir, "root"));
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(TestHost.Dir, "tmp")).FullName);
        var main = typeof(WelvoTecApp.OSX.OSXPlatformOptions).Assembly.EntryPoint;
        // Background thread, so the running message loop does not keep the test process alive.
        new Thread(() => main.Invoke(null, new object[] { Array.Empty<string>() })) { IsBackground = true }.Start();
        return WaitFor(() => Window.Windows.OfType<View.Login>().FirstOrDefault());
    });

    public static View.Login Login
    {
        get { TestHost.Ensure(); return login.Value; }
    }

    /// <summary>
    /// Polls every 50 ms; with the default 20 seconds that is about 400 tries before the timeout,
    /// whose message lists the open window types.
    /// </summary>
    public static T WaitFor<T>(Func<T> find, int seconds = 20) where T : class
    {
        for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(50))
        {
            var found = Dispatcher.MainThread.Invoke(find);
            if (found != null) return found;
        }
        throw new TimeoutException("not shown; windows: " + Dispatcher.MainThread.Invoke(() => string.Join(" | ", Window.Windows.Select(w => w.GetType().Name))));
    }

    public static T Named<T>(UIElement root, string name) where T : UIElement =>
        Dispatcher.MainThread.Invoke(() => root.Find<T>().First(e => e.Name == name));

    public static void Ui(Action action) => Dispatcher.MainThread.Invoke(action);

    /// <summary>
    /// Raised inside a blocking Invoke, so a handler that opens a modal box would stall the caller.
    /// </summary>
    public static void Click(UIElement button) => Ui(() => button.RaiseEvent(new RoutedEventArgs(button), nameof(Button.Click)));

    public static View.Welcome Welcome => WaitFor(() => Login.Find<View.Welcome>().FirstOrDefault());

    // 已登录时先关闭主窗口（退出登录，回到 Login）
    public static void LogOut()
    {
        // The window list is copied on the UI thread first, so closing does not alter the sequence
        // being walked.
        foreach (var w in Dispatcher.MainThread.Invoke(() => Window.Windows.OfType<View.MainWindow>().ToList()))
            Ui(w.Close);
    }

    // 在 Welcome 的注册页用邮箱验证码注册（验证码在替身存储的 otp 文件里），完成后回到登录页
    public static void SignUp(string email, string password)
    {
        var welcome = Welcome;
        Ui(() =>
        {
            welcome.Page = "signUp";
            Named<ElTextBox>(welcome, "resUserName").Text = email;
            Named<ElTextBox>(welcome, "resPassword").Text = password;
            Named<ElTextBox>(welcome, "resPassword2").Text = password;
            Named<CheckBox>(welcome, "resAgree").IsChecked = true;
        });
        // Sending the code shows a message box that is dismissed before the per-email code file is
        // read.
        Click(Named<ElButton>(welcome, "sendCode"));
        CloseMessageBox();
        var otp = File.ReadAllText(Path.Combine(TestHost.Dir, "supabase", "otp", email + ".txt"));
        Ui(() => Named<ElTextBox>(welcome, "resCode").Text = otp);
        Click(Named<ElButton>(welcome, "signUp"));
        WaitFor(() => welcome.Page == "signIn" ? welcome : null);
    }

    public static void ClickSignIn(string email, string password)
    {
        var welcome = Welcome;
        Ui(() =>
        {
            Named<ElTextBox>(welcome, "userName").Text = email;
            Named<ElTextBox>(welcome, "password").Text = password;
            Named<CheckBox>(welcome, "agree").IsChecked = true;
        });
        Click(Named<ElButton>(welcome, "signIn"));
    }

    // 新用户：注册、登录，返回打开的主窗口
    public static View.MainWindow NewUser(out string email, string password = "secret1")
    {
        LogOut();
        // The N-format GUID gives 32 hex digits, so every call registers a new address.
        email = $"u{Guid.NewGuid():N}@test.example";
        SignUp(email, password);
        ClickSignIn(email, password);
        return WaitFor(() => Window.Windows.OfType<View.MainWindow>().FirstOrDefault());
    }

    // 程序弹出的消息框：读出文字并按“确定”
    public static string CloseMessageBox()
    {
        var box = WaitFor(() => Window.Windows.FirstOrDefault(w => w.Name == "MessageBox" || w is Controls.MessageBox.MessageBoxImpl));
        var text = Dispatcher.MainThread.Invoke(() => string.Join("\n", box.Find<TextBlock>().Select(t => t.Text)));
        Ui(box.Close);
        return text;
    }
}
