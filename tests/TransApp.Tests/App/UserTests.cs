/*
 * Covers account flows through the real windows. These include the login page with saved accounts,
 * auto-login, OTP sign-in, password reset and theme, password changes, the home view's quota and
 * notices, and the user center's history, quick replies and sub-accounts. A last test covers
 * single-instance activation. Each test makes its own user with the interface forced to zh-CN,
 * because controls are found by their Chinese text, and Dispose puts the earlier culture back.
 * Backend rows are seeded and checked directly through the Supabase client. Clicks that raise a
 * blocking message box are queued with ClickLater, and the test then reads and closes that box
 * with Msg or Confirm.
 */
using CPF;
using CPF.Controls;
using CPF.Input;
using CPF.Threading;
using TransApp.Controls;
using TransApp.Core.Service.impl;
using TransApp.SupabaseClient.Models;
using TransApp.Utils;
using TransApp.View;
using TransApp.ViewModel;
using Xunit;

namespace TransApp.Tests.AppTests;

// 账户：登录页的各项、修改密码与退出、首页、用户中心（快捷回复、子账户）、单实例
public class UserTests : IDisposable
{
    // 测试结束后界面语言还原（别的测试按启动时的语言）
    string culture;
    /// <summary>
    /// culture is set only once NewUser runs, so tests that never call it leave the language alone.
    /// </summary>
    public void Dispose() { if (culture != null) AppHost.Ui(() => Globals.Instance.GlobalCultureName = culture); }

    /// <summary>
    /// Resolved from the app's container each time, for seeding and checking rows directly.
    /// </summary>
    static Supabase.Client Db => TransApp.Core.Utils.IocUtil.Instance.Resolve<Supabase.Client>();

    // 处理器里弹出同步提示框的点击：放进 UI 队列，不在这里等
    static void ClickLater(UIElement b) => Dispatcher.MainThread.BeginInvoke(() => b.RaiseEvent(new RoutedEventArgs(b), nameof(Button.Click)));

    // 按中文界面找控件（启动时的界面语言取自系统）
    MainWindow NewUser(out string email)
    {
        // 先让程序启动：启动时界面语言还没定才载入各语言的译文，不能抢在它前面设语言
        _ = AppHost.Login;
        // ??= keeps the first culture seen, so calling NewUser twice in one test still restores
        // the original.
        AppHost.Ui(() => { culture ??= Globals.Instance.GlobalCultureName; Globals.Instance.GlobalCultureName = "zh-CN"; });
        return AppHost.NewUser(out email);
    }

    /// <summary>
    /// Raises MouseDown on the UI thread; saved-account items, the user-center entry and text links
    /// are driven this way instead of by Click.
    /// </summary>
    static void MouseDown(UIElement e) => AppHost.Ui(() => e.RaiseEvent(new MouseButtonEventArgs(e), nameof(UIElement.MouseDown)));

    /// <summary>
    /// Matches on exact string Content, so a Button whose content is not a string is never found.
    /// </summary>
    static Button Btn(UIElement root, string content) => AppHost.WaitFor(() => root.Find<Button>().FirstOrDefault(b => b.Content as string == content));

    /// <summary>
    /// Skips closed windows, so a dialog type opened a second time is found afresh.
    /// </summary>
    static T Shown<T>() where T : Window => AppHost.WaitFor(() => Window.Windows.OfType<T>().FirstOrDefault(w => !w.IsClosed));

    // 依次填写窗口里的文本框（null 跳过）
    static void Type(UIElement root, params string[] texts) => AppHost.Ui(() =>
    {
        // Boxes are taken in tree order and texts map to them by position; more texts than boxes
        // throws. For example, the four texts in the quick-reply test fill boxes 0, 1 and 3 and
        // leave box 2 as it was.
        var boxes = root.Find<TextBox>().ToList();
        for (int i = 0; i < texts.Length; i++)
            if (texts[i] != null) boxes[i].Text = texts[i];
    });

    /// <summary>
    /// Trimmed so the exact comparisons below ignore surrounding whitespace.
    /// </summary>
    static string Msg() => AppHost.CloseMessageBox().Trim();

    // 确认框按“确定”
    static string Confirm()
    {
        var box = Shown<Controls.MessageBox.MessageBoxImpl>();
        // The text is read before pressing OK, since the click closes the box.
        var text = Dispatcher.MainThread.Invoke(() => box.Find<TextBlock>().First(t => t.Name == "text").Text);
        AppHost.Click(Btn(box, "确定"));
        return text;
    }

    static MainWindow SignIn(string email, string password)
    {
        AppHost.ClickSignIn(email, password);
        return Shown<MainWindow>();
    }

    static UserCenter OpenUserCenter(MainWindow main)
    {
        var border = AppHost.WaitFor(() => main.Find<Border>().FirstOrDefault(b => b.ToolTip as string == "用户中心"));
        // The entry is a bordered icon found by tooltip, but MouseDown is raised on its parent.
        MouseDown(border.Parent);
        return AppHost.WaitFor(() => main.Find<UserCenter>().FirstOrDefault());
    }

    static void ChangePassword(UIElement from, string password)
    {
        // ToolTip is checked first and Content is used when there is none, so both the home icon
        // button and the user-center text button match.
        ClickLater(AppHost.WaitFor(() => from.Find<Button>().FirstOrDefault(b => (b.ToolTip ?? b.Content) as string == "修改密码")));
        var window = Shown<ChangePasswordWindow>();
        // New password and confirmation are typed the same.
        Type(window, password, password);
        ClickLater(Btn(window, "确 定"));
        Assert.Equal("密码修改成功。", Msg());
        // Waiting for the dialog to close keeps the next step from finding the old window.
        AppHost.WaitFor(() => window.IsClosed ? window : null);
    }

    [Fact]
    public void Login_RememberAutoLogin_SavedAccounts_OtpSignIn_Reset_Theme()
    {
        NewUser(out var email);
        // 系统设置里存的是日间模式
        var settings = TransApp.Core.Utils.IocUtil.Instance.Resolve<TransApp.Core.Service.ISystemSettingService>();
        // DayMode is saved for this user before logging out, so the next sign-in must pick it up.
        var setting = settings.GetSystemSetting(CurrentUserUtil.Instance.CurrentUser.userId);
        setting.DayMode = true;
        settings.UpdateSystemSetting(setting);
        AppHost.LogOut();
        var login = AppHost.Login;
        var welcome = AppHost.Welcome;
        Assert.Equal(Visibility.Visible, Dispatcher.MainThread.Invoke(() => login.Visibility));

        // 登录页的夜间模式：图标跟着变；登录后的主窗体按存下的设置
        var theme = AppHost.WaitFor(() => login.Find<FaButton>().FirstOrDefault(b => b.Text == (char)0xf186 + ""));
        AppHost.Click(theme);
        Assert.Equal((char)0xf185 + "", Dispatcher.MainThread.Invoke(() => theme.Text));

        // 已有账号用验证码登录：注册页发送验证码（邮箱已注册时改为验证码登录），填入验证码后回到登录页
        AppHost.SignUp(email, "secret1");
        // After OTP sign-in the login page is back with the email filled in.
        Assert.Equal(email, Dispatcher.MainThread.Invoke(() => AppHost.Named<ElTextBox>(welcome, "userName").Text));

        // 记住密码 + 自动登录
        AppHost.Ui(() =>
        {
            AppHost.Named<CheckBox>(welcome, "rememberPassword").IsChecked = true;
            AppHost.Named<CheckBox>(welcome, "autoLogin").IsChecked = true;
        });
        var main = SignIn(email, "secret1");
        // 已存过令牌的账号再登录：当前用户带的是这次登录的令牌
        var session = TransApp.Core.Utils.IocUtil.Instance.Resolve<Supabase.Client>().Auth.CurrentSession;
        // Tokens are compared as a pair, so a stored token left over for this account would fail.
        Assert.Equal((session.AccessToken, session.RefreshToken), (CurrentUserUtil.Instance.CurrentUser.AccessToken, CurrentUserUtil.Instance.CurrentUser.RefreshToken));
        // true here reflects the DayMode saved earlier, not the login page's toggle.
        Assert.True(Dispatcher.MainThread.Invoke(() => ((MainWindowVM)main.DataContext).LightOrDark));
        AppHost.Click(theme);
        AppHost.LogOut();

        // 下次启动：新的 WelcomeVM 带出上次的账号和密码，Login.OnInitialized 的自动登录成功
        var stored = new AccessTokenService().GetAccessTokenModel(email);
        // Both flags were written to local token storage at sign-in.
        Assert.True(stored.RememberPassword && stored.AutoLogin);
        // Built on the UI thread as a fresh start would; its constructor loads the last account
        // and password.
        var vm = Dispatcher.MainThread.Invoke(() => new WelcomeVM());
        Assert.Equal((email, "secret1"), Dispatcher.MainThread.Invoke(() => (vm.UserName, vm.Password)));
        // Clearing the current user means a true result and the user name can come only from
        // auto-login.
        CurrentUserUtil.Instance.CurrentUser = null;
        // Invoke hands back the task, and Result blocks this thread until the login finishes.
        Assert.True(Dispatcher.MainThread.Invoke(vm.AutoLoginAsync).Result);
        Assert.Equal(email, CurrentUserUtil.Instance.CurrentUser.UserName);

        // 已保存的账号：选中带出账号，× 删除（列表与本地存储）
        var list = AppHost.Named<ListBox>(welcome, "savedUsers");
        var item = AppHost.WaitFor(() => list.ItemElements.FirstOrDefault(e => ((WelcomeItemVM)e.DataContext).UserName == email));
        // Both fields are emptied so that selecting the item has to refill them.
        AppHost.Ui(() => AppHost.Named<ElTextBox>(welcome, "userName").Text = AppHost.Named<ElTextBox>(welcome, "password").Text = "");
        MouseDown(item);
        Assert.Equal((email, "secret1"), Dispatcher.MainThread.Invoke(() => (AppHost.Named<ElTextBox>(welcome, "userName").Text, AppHost.Named<ElTextBox>(welcome, "password").Text)));
        // The remove mark is a TextBlock inside the item, and deleting must clear both the list
        // and the stored token.
        MouseDown(AppHost.Named<TextBlock>(item, "remove"));
        Assert.DoesNotContain(Dispatcher.MainThread.Invoke(() => ((WelcomeVM)login.DataContext).UserNameList.ToList()), i => i.UserName == email);
        Assert.Null(new AccessTokenService().GetAccessTokenModel(email));

        // 找回密码：邮件（替身写出的一次性验证码）已发送
        var otp = Path.Combine(TestHost.Dir, "supabase", "otp", email + ".txt");
        // Deleted first, so its existence afterwards proves this reset wrote a new code.
        File.Delete(otp);
        AppHost.Ui(() =>
        {
            welcome.Page = "reset";
            AppHost.Named<ElTextBox>(welcome, "forGetUserName").Text = email;
        });
        AppHost.Click(AppHost.Named<ElButton>(welcome, "reset"));
        Assert.Contains("重置密码的邮件已发送", Msg());
        Assert.True(File.Exists(otp));
        AppHost.Ui(() =>
        {
            welcome.Page = "signIn";
            // The sign-in page and unchecked boxes are restored on the shared login window.
            AppHost.Named<CheckBox>(welcome, "rememberPassword").IsChecked = AppHost.Named<CheckBox>(welcome, "autoLogin").IsChecked = false;
        });
    }

    [Fact]
    public void ChangePassword_FromHomeAndUserCenter_LogOutReturnsToLogin()
    {
        var main = NewUser(out var email);
        var home = AppHost.WaitFor(() => main.Find<HomeView>().FirstOrDefault());
        // Changed from the home view. Logging out must then close the main window and show the
        // login again.
        ChangePassword(home, "second2");
        AppHost.Click(AppHost.WaitFor(() => home.Find<ElButton>().FirstOrDefault(b => b.ToolTip as string == "退出登录")));
        AppHost.WaitFor(() => main.IsClosed && AppHost.Login.Visibility == Visibility.Visible ? main : null);

        // Signing in with the new password proves the first change took effect.
        main = SignIn(email, "second2");
        var center = OpenUserCenter(main);
        ChangePassword(center, "third3");
        AppHost.Click(Btn(center, "退出登录"));
        AppHost.WaitFor(() => main.IsClosed ? main : null);
        // The final sign-in uses the password set from the user center.
        SignIn(email, "third3");
    }

    [Fact]
    public void ChangePassword_EmptyShortOrMismatched_IsRefused()
    {
        var main = NewUser(out _);
        var home = AppHost.WaitFor(() => main.Find<HomeView>().FirstOrDefault());
        ClickLater(AppHost.WaitFor(() => home.Find<Button>().FirstOrDefault(b => b.ToolTip as string == "修改密码")));
        var window = Shown<ChangePasswordWindow>();
        // Covers an empty password, three characters (below six) and a mismatched confirmation,
        // each with its own message. The same dialog is reused because it stays open.
        foreach (var (pwd, confirm, message) in new[] { ("", "", "请输入新密码！"), ("abc", "abc", "密码应至少包含6个字符！"), ("abcdef", "abcdeg", "两次输入的密码不一致！") })
        {
            Type(window, pwd, confirm);
            ClickLater(Btn(window, "确 定"));
            Assert.Equal(message, Msg());
        }
        // No refusal closes the dialog, so it is closed explicitly.
        Assert.False(window.IsClosed);
        AppHost.Ui(window.Close);
    }

    [Fact]
    public void HomeView_QuotaTodayUseNotices_LowQuotaWarningOpensPurchase_AppSwitch()
    {
        NewUser(out var email);
        var userId = CurrentUserUtil.Instance.CurrentUser.userId;
        // Sets the profile to 500 characters, under the 1000 mark that triggers the warning
        // checked below.
        Db.From<UserProfilesModel>().Where(p => p.Id == userId).Set(p => p.available_characters, 500).Update().Wait();
        // A chat-history row counting 42 characters, which the home view must show as usage.
        Db.From<ChatHistoryModel>().Insert(new ChatHistoryModel { user_id = userId, OriginalText = "hello", OriginalTextCharCount = 42 }).Wait();
        // A random suffix lets this notice be found among others already published.
        var title = "公告 " + Guid.NewGuid().ToString("N")[..6];
        Db.From<PromotionNoticeModel>().Insert(new PromotionNoticeModel { Id = Guid.NewGuid().ToString(), title_zh = title, content_zh = "内容", is_published = true }).Wait();
        // Logging out and back in makes the home view load the seeded rows.
        AppHost.LogOut();
        var main = SignIn(email, "secret1");
        var home = AppHost.WaitFor(() => main.Find<HomeView>().FirstOrDefault());

        AppHost.WaitFor(() => home.Find<TextBox>().FirstOrDefault(t => t.Text == "500"));
        AppHost.WaitFor(() => home.Find<TextBox>().FirstOrDefault(t => t.Text == "42"));
        // Items may be null before a list loads, so they fall back to an empty sequence.
        AppHost.WaitFor(() => home.Find<ListBox>().SelectMany(l => l.Items?.OfType<HomeListVM>() ?? []).FirstOrDefault(d => d.Title == title));

        // 可用量不足 1000：提示与“产品购买”链接（打开购买页）
        var notify = AppHost.WaitFor(() => Popup.Popups.LastOrDefault(p => p.Find<TextBlock>().Any(t => t.Text == "产品购买")));
        Assert.Contains("字符翻译可用量为：500", Dispatcher.MainThread.Invoke(() => string.Join("|", notify.Find<TextBlock>().Select(t => t.Text))));
        MouseDown(AppHost.WaitFor(() => notify.Find<TextBlock>().FirstOrDefault(t => t.Text == "产品购买")));
        // The purchase page opens in a window titled CEF Popup, whose browser URL is then checked.
        var page = AppHost.WaitFor(() => Window.Windows.FirstOrDefault(w => w.Title == "CEF Popup"));
        Assert.Equal("https://www.shop.example/user/price", Dispatcher.MainThread.Invoke(() => page.Find<MyWebBrowser>().Single().Url));
        AppHost.Ui(page.Close);

        // 应用卡片的开关：关掉后保存为不启用
        var card = AppHost.WaitFor(() => home.Find<ElSwitch>().FirstOrDefault(s => s.IsChecked == true));
        var app = Dispatcher.MainThread.Invoke(() => ((AppItemVM)card.DataContext).AppName);
        AppHost.Ui(() => card.IsChecked = false);
        Assert.False(CurrentAppUtil.AppListItem().First(a => a.AppName == app).IsUsed);
    }

    [Fact]
    public void UserCenter_Profile_History_QuickReplies()
    {
        var main = NewUser(out var email);
        var center = OpenUserCenter(main);
        // Taken from the first panel bound to UserCenterVM, which holds the query results and the
        // quick-reply list.
        var vm = Dispatcher.MainThread.Invoke(() => center.Find<Panel>().First(p => p.DataContext is UserCenterVM).DataContext as UserCenterVM);
        // 个人信息：主账号、登录账户与额度
        var texts = Dispatcher.MainThread.Invoke(() => center.Find<TextBlock>().Select(t => t.Text).ToList());
        Assert.Contains("主账号", texts);
        Assert.Contains("登录账户：" + email, texts);
        // A new main account shows its 8000-character quota.
        Assert.Contains("8000个", texts);

        // 翻译历史：按应用名查询，只看成功的
        var app = "app" + Guid.NewGuid().ToString("N")[..6];
        foreach (var ok in new[] { true, false })
            new TranslateService().AddTranslateHistory(new() { ID = Guid.NewGuid().ToString(), AppName = app, Message = "hi", TranslatedText = "你好", Succeeded = ok, CreatedAt = DateTime.Now });
        AppHost.Ui(() =>
        {
            var label = center.Find<TextBlock>().First(t => t.Text == "应用名称：");
            // The app-name box is the TextBox sharing the label's parent.
            label.Parent.GetChildren().OfType<TextBox>().First().Text = app;
        });
        AppHost.Click(Btn(center, "查询"));
        Assert.Equal(2, vm.TranslateHistoryItems.Count);
        AppHost.Ui(() => center.Find<CheckBox>().First(c => c.Content as string == "失败").IsChecked = false);
        AppHost.Click(Btn(center, "查询"));
        // With the failure filter off, only the success row remains.
        Assert.Equal("成功", Assert.Single(vm.TranslateHistoryItems).Succeeded);

        // 快捷回复：新建、编辑、删除
        ClickLater(Btn(center, "新增"));
        var edit = Shown<QuickReplyEditWindow>();
        // The third box is skipped and the fourth holds the reply text.
        Type(edit, "问候", "常用", null, "您好");
        ClickLater(Btn(edit, "确 定"));
        Assert.Equal("快捷回复保存成功。", Msg());
        var row = AppHost.WaitFor(() => center.Find<UserQuickReplyOperationCellTemplate>().FirstOrDefault());
        ClickLater(Btn(row, "编辑"));
        edit = Shown<QuickReplyEditWindow>();
        // Only the content changes; the name must stay "问候".
        Type(edit, null, null, null, "您好，在吗");
        ClickLater(Btn(edit, "确 定"));
        Assert.Equal("快捷回复保存成功。", Msg());
        AppHost.WaitFor(() => vm.QuickReplyItems.FirstOrDefault(q => q.content == "您好，在吗" && q.name == "问候"));
        // Editing must not add a second reply.
        Assert.Single(vm.QuickReplyItems);

        row = AppHost.WaitFor(() => center.Find<UserQuickReplyOperationCellTemplate>().FirstOrDefault());
        ClickLater(Btn(row, "删除"));
        // The confirmation names the reply being deleted.
        Assert.Contains("问候", Confirm());
        Assert.Equal("快捷回复删除成功。", Msg());
        AppHost.WaitFor(() => vm.QuickReplyItems.Count == 0 ? vm : null);
    }

    [Fact]
    public void UserCenter_SubAccounts_CreateBatchResetAllocateDelete()
    {
        var main = NewUser(out _);
        var center = OpenUserCenter(main);
        var vm = Dispatcher.MainThread.Invoke(() => center.Find<Panel>().First(p => p.DataContext is UserCenterVM).DataContext as UserCenterVM);
        // A unique name, so creation never meets an existing account.
        var name = "s" + Guid.NewGuid().ToString("N")[..8];

        ClickLater(Btn(center, "新建子账号"));
        var create = Shown<CreateSubAccountWindow>();
        Type(create, name, "subpass1");
        ClickLater(Btn(create, "确 定"));
        Assert.Contains(name, Msg());

        ClickLater(Btn(center, "批量创建"));
        var batch = Shown<BatchCreateSubAccountWindow>();
        Type(batch, "2", name + "b");
        ClickLater(Btn(batch, "开始创建"));
        // Two accounts are requested, and the message must report two successes and no failures.
        Assert.Equal("创建完成：成功 2，失败 0。", Msg());
        // The query button is found next to the create button, in the same parent.
        AppHost.Click(Btn(Btn(center, "新建子账号").Parent, "查询"));
        // One single account plus two batch accounts make three rows.
        AppHost.WaitFor(() => vm.UserProfiles?.Count == 3 ? vm : null);

        // Looks the row up again on each call by the sub-account's userName, so a rebuilt list
        // still resolves.
        UserSubAccountOperationCellTemplate Row() => AppHost.WaitFor(() => center.Find<UserSubAccountOperationCellTemplate>().FirstOrDefault(c => (c.Cell.DataContext as UserProfilesModel)?.userName == name));

        // 重置密码：子账户用新密码（名称即可）登录
        ClickLater(Btn(Row(), "重置密码"));
        var reset = Shown<ResetSubAccountPasswordWindow>();
        Type(reset, "subpass2", "subpass2");
        ClickLater(Btn(reset, "确 定"));
        Assert.Equal("密码修改成功。", Msg());
        // A separate client signs in as the sub-account by name alone, proving the reset password
        // works.
        var session = new TransApp.SupabaseClient.Service.impl.AuthService(new Supabase.Client("", "")).SignIn(name, "subpass2").Result;
        Assert.NotNull(session.AccessToken);

        // 资源分配：从主账户移到子账户
        ClickLater(Btn(Row(), "资源管理"));
        var manage = Shown<SubAccountResourceManageWindow>();
        Type(manage, "3000", "500");
        ClickLater(Btn(manage, "确 定"));
        Assert.Equal("资源分配成功。", Msg());
        var sub = Db.From<UserProfilesModel>().Where(p => p.userName == name).Single().Result;
        var parent = Db.From<UserProfilesModel>().Where(p => p.Id == sub.parent).Single().Result;
        // Starting from 8000 characters and, as these figures imply, 20000 tokens on the main
        // account: 8000 - 3000 = 5000 and 20000 - 500 = 19500.
        Assert.Equal((3000, 500, 5000, 19500), (sub.available_characters, sub.available_token, parent.available_characters, parent.available_token));
        AppHost.WaitFor(() => vm.UserProfiles.FirstOrDefault(p => p.userName == name && p.available_characters == 3000));

        // 删除：确认后子账户和它的登录都没有了
        ClickLater(Btn(Row(), "删除"));
        Assert.Contains(name, Confirm());
        Assert.Equal("删除成功", Msg());
        AppHost.WaitFor(() => vm.UserProfiles.Count == 2 ? vm : null);
        // Sign-in must now fail because the login was deleted with the profile.
        Assert.ThrowsAny<Exception>(() => new TransApp.SupabaseClient.Service.impl.AuthService(new Supabase.Client("", "")).SignIn(name, "subpass2").Wait());
    }

    [Fact]
    public void SubAccounts_EmptyName_TakenName_AllocationBeyondQuota_AreRefused()
    {
        var main = NewUser(out _);
        var center = OpenUserCenter(main);
        var vm = Dispatcher.MainThread.Invoke(() => center.Find<Panel>().First(p => p.DataContext is UserCenterVM).DataContext as UserCenterVM);
        var name = "t" + Guid.NewGuid().ToString("N")[..8];
        ClickLater(Btn(center, "新建子账号"));
        var create = Shown<CreateSubAccountWindow>();
        // OK with an empty name is refused.
        ClickLater(Btn(create, "确 定"));
        Assert.Equal("请输入子账户名称。", Msg());
        Type(create, name, "subpass1");
        ClickLater(Btn(create, "确 定"));
        // The success message is only dismissed; this account is reused below.
        Msg();

        // 服务端拒绝：名称已被占用
        ClickLater(Btn(center, "新建子账号"));
        create = Shown<CreateSubAccountWindow>();
        Type(create, name, "subpass1");
        ClickLater(Btn(create, "确 定"));
        Assert.Equal("该名称已被占用，请更换名称。", Msg());
        AppHost.Ui(create.Close);

        // 超过主账户可用量：窗口先拦下；窗口里的可用量过时（已分出去）时服务端拒绝
        var row = AppHost.WaitFor(() => center.Find<UserSubAccountOperationCellTemplate>().FirstOrDefault());
        // The main account holds 8000 characters. 9000 is stopped by the window, and 6000
        // succeeds, leaving 2000. A second 6000 still passes the window but is refused by the
        // server.
        foreach (var (chars, message) in new[] { ("9000", "分配字符不能超过主账户当前可用字符。"), ("6000", "资源分配成功。"), ("6000", "资源分配失败，请稍后再试。") })
        {
            ClickLater(Btn(row, "资源管理"));
            var manage = Shown<SubAccountResourceManageWindow>();
            Type(manage, chars, "0");
            ClickLater(Btn(manage, "确 定"));
            Assert.Equal(message, Msg());
            AppHost.Ui(manage.Close);
            // Found again after each close because the list may be rebuilt.
            row = AppHost.WaitFor(() => center.Find<UserSubAccountOperationCellTemplate>().FirstOrDefault());
        }
        var sub = Db.From<UserProfilesModel>().Where(p => p.userName == name).Single().Result;
        // Only the one successful allocation landed.
        Assert.Equal(6000, sub.available_characters);
    }

    [Fact]
    public void SecondStart_ActivatesTheFirstInstance()
    {
        var main = NewUser(out _);
        // Minimized and hidden so activation has to restore both window state and visibility.
        AppHost.Ui(() => { main.WindowState = WindowState.Minimized; main.Hide(); });
        // 第二次启动（AppBuilder.SingleInstance）：连上以进程名命名的管道，写 ACTIVATE
        using (var pipe = new System.IO.Pipes.NamedPipeClientStream(".", System.Diagnostics.Process.GetCurrentProcess().ProcessName, System.IO.Pipes.PipeDirection.Out))
        {
            // Waits up to 5000 ms for the running instance's pipe server.
            pipe.Connect(5000);
            using var writer = new StreamWriter(pipe);
            // The writer is disposed at the end of the block, before the pipe, which flushes this
            // line.
            writer.WriteLine("ACTIVATE");
        }
        // The first instance must come back visible and in Normal state.
        AppHost.WaitFor(() => main.Visibility == Visibility.Visible && main.WindowState == WindowState.Normal ? main : null);
    }
}
