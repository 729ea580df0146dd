using CPF;
using CPF.Controls;
using CPF.Threading;

namespace TransApp.Tests.AppTests;

// 程序从 Program.Main 启动（UI 线程上运行 Application.Run），测试在 UI 线程上操作控件
internal static class AppHost
{
    private static readonly Lazy<View.Login> login = new(() =>
    {
        Environment.SetEnvironmentVariable("TRANSAPP_ROOT", Path.Combine(TestHost.Dir, "root"));
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(TestHost.Dir, "tmp")).FullName);
        var main = typeof(WelvoTecApp.OSX.OSXPlatformOptions).Assembly.EntryPoint;
        new Thread(() => main.Invoke(null, new object[] { Array.Empty<string>() })) { IsBackground = true }.Start();
        return (View.Login)WaitFor(() => Window.Windows.OfType<View.Login>().FirstOrDefault());
    });

    public static View.Login Login
    {
        get { TestHost.Ensure(); return login.Value; }
    }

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

    public static void Click(UIElement button) => Ui(() => button.RaiseEvent(new RoutedEventArgs(button), nameof(Button.Click)));

    // 程序弹出的消息框：读出文字并按“确定”
    public static string CloseMessageBox()
    {
        var box = WaitFor(() => Window.Windows.FirstOrDefault(w => w.Name == "MessageBox" || w is Controls.MessageBox.MessageBoxImpl));
        var text = Dispatcher.MainThread.Invoke(() => string.Join("\n", box.Find<TextBlock>().Select(t => t.Text)));
        Ui(box.Close);
        return text;
    }
}
