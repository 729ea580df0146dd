/*
 * UI tests drive the running app through its main window as a user would: they add, edit, reorder,
 * sleep, wake, hide and delete accounts, and build and reshape groups. They then log out and back
 * in to check that the state was stored. Every test starts from a fresh user created by
 * AppHost.NewUser. Actions that open a modal window are queued with Post so the test thread stays
 * free to find and operate that window. Other UI work goes through AppHost.Ui or On on the UI
 * thread. Waits are written as conditions passed to AppHost.WaitFor that return "" once met and
 * null until then.
 */
using CPF;
using CPF.Controls;
using CPF.Input;
using CPF.Threading;
using TransApp.Controls;
using TransApp.Core.Service;
using TransApp.Core.Utils;
using TransApp.Utils;
using TransApp.View;
using TransApp.ViewModel;
using Xunit;

namespace TransApp.Tests.AppTests;

// 账户：添加、编辑、排序、休眠与一键唤醒、显示隐藏、删除；分组；重启（重新登录）后仍在
public class AccountTests
{
    // 会弹出模态窗口的操作放到 UI 队列里，测试线程接着操作弹出的窗口
    private static void Post(Action action) => Dispatcher.MainThread.BeginInvoke(action);

    /// <summary>
    /// Runs read synchronously on the UI dispatcher and hands back its result, so assertions read
    /// control state on the thread that owns it.
    /// </summary>
    private static T On<T>(Func<T> read) => Dispatcher.MainThread.Invoke(read);

    /// <summary>
    /// Raises the MouseDown routed event directly on the element with synthetic arguments instead
    /// of real pointer input. The tests use this to select or open list items and grid rows.
    /// </summary>
    private static void MouseDown(UIElement e) => AppHost.Ui(() => e.RaiseEvent(new MouseButtonEventArgs(e), nameof(UIElement.MouseDown)));

    /// <summary>
    /// Several buttons have no name or text to find them by, so they are located by their tooltip
    /// text, waiting until a matching element of type T exists.
    /// </summary>
    private static T Tip<T>(UIElement root, string tip) where T : UIElement =>
        AppHost.WaitFor(() => root.Find<T>().FirstOrDefault(b => b.ToolTip?.ToString() == tip));

    // 点应用栏上的一项（应用或分组）；账户列表置顶时先点“列表置于左侧”
    private static void Pick(MainWindow main, string name)
    {
        // App and group entries in the bar both carry an AppItemVM, and they are matched by its
        // AppName. That is why Pick also accepts group names such as "g2" or
        // CurrentAppUtil.Ungrouped.
        MouseDown(AppHost.WaitFor(() => main.Find<IconListBoxItemTemplate>().FirstOrDefault(i => (i.DataContext as AppItemVM)?.AppName == name)));
        if (CurrentUserUtil.Instance.LandscapeMode) return;
        // The switch is a Border whose TextBlock text contains CRLF line breaks. It is triggered
        // by raising MouseUp rather than MouseDown.
        var left = AppHost.WaitFor(() => main.appCenterView.Find<Border>().FirstOrDefault(b => (b.Child as TextBlock)?.Text == "列表\r\n置于\r\n左侧"));
        AppHost.Ui(() => left.RaiseEvent(new MouseButtonEventArgs(left), nameof(UIElement.MouseUp)));
    }

    // 左侧账户列表的一项
    private static AppListItem Item(MainWindow main, string name) =>
        AppHost.WaitFor(() => main.appCenterView.Find<AppListItem>().FirstOrDefault(x => x is not AppListItemTop && x.IsInitialized && (x.DataContext as BaseApp)?.AppName == name));

    /// <summary>
    /// Returns the AppNames of the account list in visual order, joined with commas and skipping
    /// AppListItemTop entries. An empty list gives "", and tests compare the result with strings
    /// such as "wa-1,wa-2" to check order.
    /// </summary>
    private static string Names(MainWindow main) => On(() =>
        string.Join(",", main.appCenterView.Find<AppListItem>().Where(x => x is not AppListItemTop).Select(x => ((BaseApp)x.DataContext).AppName)));

    /// <summary>
    /// Finds the context-menu entry of the named account by its header text and clicks it.
    /// </summary>
    private static void Menu(MainWindow main, string name, string header) =>
        AppHost.Click(On(() => Item(main, name).ContextMenu.Items.OfType<MenuItem>().First(m => (string)m.Header == header)));

    // 账户中心“添加账户”→ 添加窗口：选应用、填备注、添加
    private static BaseApp Add(MainWindow main, string type, string name)
    {
        var center = main.appCenterView;
        // The existing IDs are recorded first, so after adding, the new account can be told apart
        // as the one ID missing from this snapshot.
        var ids = AppHost.WaitFor(() => center.AppList.Select(a => a.ID).ToList());
        AppHost.Click(AppHost.WaitFor(() => center.Find<ElButton>().FirstOrDefault(b => (string)b.ToolTip == "添加" && b.IsInitialized)));
        var win = AppHost.WaitFor(() => Window.Windows.OfType<AddChatWindow>().FirstOrDefault());
        AppHost.Ui(() =>
        {
            var select = win.Find<ElSelect>().First();
            // When the app selector is disabled, the type argument has no effect and the window
            // keeps its own selection.
            if (select.IsEnabled) select.SelectedValue = type;
            // The first text box of the add window holds the account's remark, which becomes its
            // displayed name.
            win.Find<ElTextBox>().First().Text = name;
        });
        AppHost.Click(win.Find<ElButton>().First());
        // A blank remark still produces an account, as the third test shows: Add(main, "WhatsApp",
        // " ") yields an item named "WhatsApp".
        return AppHost.WaitFor(() => center.AppList.FirstOrDefault(a => !ids.Contains(a.ID)));
    }

    private static MainWindow Restart(string email)
    {
        // Logging out and signing in again with the same email discards in-memory state, so
        // whatever the tests see afterwards must have been read back from storage.
        AppHost.LogOut();
        AppHost.ClickSignIn(email, "secret1");
        return AppHost.WaitFor(() => Window.Windows.OfType<MainWindow>().FirstOrDefault());
    }

    [Fact]
    public void Accounts_AddEditReorderSleepWakeHideRemove_SurviveRestart()
    {
        // The email is kept so that Restart can sign in as the same user later.
        var main = AppHost.NewUser(out var email);
        var userId = CurrentUserUtil.Instance.CurrentUser.userId;
        Pick(main, "WhatsApp");
        var one = Add(main, "WhatsApp", "wa-1");
        Add(main, "WhatsApp", "wa-2");
        AppHost.WaitFor(() => Names(main) == "wa-1,wa-2" ? "" : null);
        // 点列表里的账户打开它
        MouseDown(Item(main, "wa-2"));
        // Both the name and the visibility of CurrentApp are read in one call on the UI thread, so
        // they describe the same instant.
        Assert.Equal(("wa-2", Visibility.Visible), On(() => (main.appCenterView.CurrentApp.AppName, main.appCenterView.CurrentApp.Visibility)));

        // 编辑：备注与浏览器版本、系统、UA
        Post(() => Tip<FaButton>(Item(main, "wa-1"), "编辑").RaiseEvent(new RoutedEventArgs(null), nameof(Button.Click)));
        var edit = AppHost.WaitFor(() => Window.Windows.OfType<EditChatWindow>().FirstOrDefault());
        AppHost.Ui(() =>
        {
            string[] values = { "wa-one", "120.0", "macOS 14", "UA/1" };
            var boxes = edit.Find<ElTextBox>().ToList();
            // The loop relies on the edit window's first four text boxes being, in order: remark,
            // browser version, operating system and user agent.
            for (int i = 0; i < 4; i++) boxes[i].Text = values[i];
        });
        AppHost.Click(edit.Find<ElButton>().First());
        // CloseMessageBox returns the text of the message box it closed, which confirms that the
        // edit was saved.
        Assert.Equal("修改成功。", AppHost.CloseMessageBox());
        AppHost.Ui(edit.Close);
        AppHost.WaitFor(() => Names(main) == "wa-one,wa-2" ? "" : null);
        // The browser settings are checked in SystemProxyService by user ID and account ID, not in
        // the UI, to prove they were actually stored.
        var proxy = new SystemProxyService().GetSystemProxy(userId, one.ID);
        Assert.Equal(("120.0", "macOS 14", "UA/1"), (proxy.version, proxy.UserOperatingSystem, proxy.userAgent));

        // 右键上移、下移，拖动交换
        Menu(main, "wa-2", "上移");
        AppHost.WaitFor(() => Names(main) == "wa-2,wa-one" ? "" : null);
        Menu(main, "wa-2", "下移");
        AppHost.WaitFor(() => Names(main) == "wa-one,wa-2" ? "" : null);
        MouseDown(Item(main, "wa-2"));
        var target = Item(main, "wa-one");
        // Pressing wa-2 and then raising Drop on wa-one with DragDrop.Current swaps the two,
        // turning "wa-one,wa-2" into "wa-2,wa-one".
        AppHost.Ui(() => target.RaiseEvent(new DragEventArgs(target, DragDrop.Current), nameof(UIElement.Drop)));
        AppHost.WaitFor(() => Names(main) == "wa-2,wa-one" ? "" : null);

        // 休眠：换成新的未加载的账户页；一键唤醒把它加载
        Menu(main, "wa-one", "休眠");
        // The replacement page has the same ID as the original, so a != one is needed to pick the
        // new object rather than the original one.
        var slept = AppHost.WaitFor(() => main.appCenterView.AppList.FirstOrDefault(a => a.ID == one.ID && a != one));
        Assert.False(On(() => slept.IsInitialized));
        MouseDown(Tip<Border>(main, T.L("MainWindow", "一键唤醒")));
        var wake = AppHost.WaitFor(() => Window.Windows.OfType<AppWakeWindow>().FirstOrDefault());
        AppHost.Click(AppHost.Named<Button>(wake, "btnOneKeyWake"));
        // Completion is detected through the status text, and only after that is the progress
        // label checked for exactly "100%".
        AppHost.WaitFor(() => AppHost.Named<TextBlock>(wake, "statusText").Text == "唤醒完成" ? "" : null);
        Assert.Equal("100%", On(() => AppHost.Named<TextBlock>(wake, "progressPercent").Text));
        Assert.True(On(() => slept.IsInitialized));
        AppHost.Click(AppHost.Named<Button>(wake, "btnCancel"));
        // Cancel must also remove the wake window from Window.Windows, not merely hide it.
        Assert.DoesNotContain(wake, On(() => Window.Windows.ToList()));
        // 休眠正打开的账户：新的账户页接替它并显示
        var open = On(() => main.appCenterView.CurrentApp);
        Assert.Equal("wa-2", open.AppName);
        Menu(main, "wa-2", "休眠");
        // The new page has the same name, so a != open singles out the replacement for "wa-2".
        var fresh = AppHost.WaitFor(() => main.appCenterView.AppList.FirstOrDefault(a => a.AppName == "wa-2" && a != open));
        Assert.Equal((fresh, Visibility.Visible), On(() => (main.appCenterView.CurrentApp, fresh.Visibility)));

        // 显示/隐藏账户列表：收起后“添加账户”只剩图标
        var toggle = Tip<FaButton>(main.appCenterView, "显示/隐藏");
        var add = Tip<ElButton>(main.appCenterView, "添加");
        AppHost.Click(toggle);
        // When the list is collapsed, the add button's Content becomes the empty string. Expanding
        // it restores the localized label.
        Assert.Equal("", On(() => add.Content));
        AppHost.Click(toggle);
        Assert.Equal(T.L("MainWindow", "添加账户"), On(() => add.Content));

        // 隐藏应用：主页开关关掉 Telegram，应用栏不再有它
        var sw = AppHost.WaitFor(() => main.Find<HomeView>().First().Find<ElSwitch>().FirstOrDefault(s => (s.DataContext as AppItemVM)?.AppName == "Telegram"));
        // Each app on the home view has its own ElSwitch bound to an AppItemVM. Turning one off
        // removes that app from CurrentAppUtil.AppList, which is what Bar reads.
        AppHost.Ui(() => sw.IsChecked = false);
        // Commas are added on both sides so that only a whole entry named Telegram matches, not
        // part of a longer name.
        Assert.DoesNotContain(",Telegram,", "," + Bar() + ",");

        // 删除 wa-2（确认“是”）：列表与账户页都去掉
        var two = On(() => main.appCenterView.AppList.First(a => a.AppName == "wa-2"));
        Post(() => Tip<FaButton>(Item(main, "wa-2"), "删除").RaiseEvent(new RoutedEventArgs(null), nameof(Button.Click)));
        var box = AppHost.WaitFor(() => Window.Windows.OfType<Controls.MessageBox.MessageBoxImpl>().FirstOrDefault());
        AppHost.Click(AppHost.WaitFor(() => box.Find<ElButton>().FirstOrDefault(b => (string)b.Content == "是")));
        AppHost.WaitFor(() => Names(main) == "wa-one" ? "" : null);
        Assert.Null(On(() => two.Parent));

        // 重新登录：账户、名称与隐藏的应用从 LiteDB 读回
        main = Restart(email);
        // The hidden Telegram app must still be missing from the bar after signing in again.
        Assert.DoesNotContain(",Telegram,", "," + Bar() + ",");
        Pick(main, "WhatsApp");
        AppHost.WaitFor(() => Names(main) == "wa-one" ? "" : null);
        // wa-one is the only account left, so after picking WhatsApp it is the current account,
        // with the same ID as when it was first added.
        Assert.Equal(one.ID, On(() => main.appCenterView.CurrentApp.ID));
    }

    /// <summary>
    /// Returns the bar's entries from CurrentAppUtil.AppList. In grouped view these are the group
    /// names followed by CurrentAppUtil.Ungrouped.
    /// </summary>
    private static string Bar() => On(() => string.Join(",", CurrentAppUtil.Instance.AppList.Select(a => a.AppName)));

    /// <summary>
    /// Returns the AppNames of the rows in the named grid of the group window, in display order.
    /// </summary>
    private static string Rows(EditGroupWindow win, string grid) => On(() =>
        string.Join(",", AppHost.Named<DataGrid>(win, grid).Find<DataGridRow>().Select(r => ((BaseAppVM)r.DataContext).AppName)));

    /// <summary>
    /// Button captions are localized, so the expected text is translated with T.L for the given
    /// view before it is matched.
    /// </summary>
    private static void ClickText(UIElement root, string view, string text) =>
        AppHost.Click(AppHost.WaitFor(() => root.Find<Button>().FirstOrDefault(b => (b.Content as string) == T.L(view, text))));

    // 编辑分组窗口里选中一行再按箭头
    private static void Move(EditGroupWindow win, string grid, string app, string arrow)
    {
        // A row must be selected with MouseDown before the arrow is pressed: "-->" moves it into
        // the selected group and "<--" moves it out.
        MouseDown(AppHost.WaitFor(() => AppHost.Named<DataGrid>(win, grid).Find<DataGridRow>().FirstOrDefault(r => ((BaseAppVM)r.DataContext).AppName == app)));
        ClickText(win, "EditGroupWindow", arrow);
    }

    private static EditGroupWindow OpenGroups(MainWindow main)
    {
        // Post is needed because the edit-groups window is modal, and OpenGroups waits for that
        // window to appear.
        Post(() => Tip<FaButton>(main, T.L("MainWindow", "编辑分组")).RaiseEvent(new RoutedEventArgs(null), nameof(Button.Click)));
        return AppHost.WaitFor(() => Window.Windows.OfType<EditGroupWindow>().FirstOrDefault());
    }

    // 分组列表里的一项（可拖动的方块）
    private static Border Group(EditGroupWindow win, string name) => AppHost.WaitFor(() =>
        win.Find<GroupListBoxItemTemplate>().FirstOrDefault(g => ((AppItemVM)g.DataContext).AppName == name)?.Find<Border>().FirstOrDefault(b => b.AllowDrop));

    private static void NameGroup(EditGroupWindow win, string name, string button)
    {
        // The first text box of the group window is the group name. It is followed by a click on
        // "新建分组" to create or "重命名" to rename the selected group.
        AppHost.Ui(() => win.Find<ElTextBox>().First().Text = name);
        ClickText(win, "EditGroupWindow", button);
    }

    [Fact]
    public void Groups_AddRenameMoveDelete_GroupedViewShowsTheirApps()
    {
        var main = AppHost.NewUser(out var email);
        Pick(main, "WhatsApp");
        Add(main, "WhatsApp", "wa-a");
        Add(main, "WhatsApp", "wa-b");

        var win = OpenGroups(main);
        // This switch turns on the grouped view. From here on, Bar lists the groups followed by
        // the ungrouped entry.
        AppHost.Ui(() => win.Find<ElSwitch>().First().IsChecked = true);
        // With no groups yet, the bar holds only the ungrouped entry.
        Assert.Equal(CurrentAppUtil.Ungrouped, Bar());
        NameGroup(win, "g1", "新建分组");
        Assert.Equal("g1," + CurrentAppUtil.Ungrouped, Bar());
        Move(win, "dataGridNotInGroup", "wa-a", "-->");
        Move(win, "dataGridNotInGroup", "wa-b", "-->");
        Assert.Equal("wa-a,wa-b", Rows(win, "dataGridInGroup"));
        // 组内下移（操作列）
        var row = AppHost.WaitFor(() => AppHost.Named<DataGrid>(win, "dataGridInGroup").Find<DataGridRow>().First());
        // The down button in the operation column of the first row (wa-a) moves it below wa-b.
        ClickText(row, "EditGroupAppOperationCellTemplate", "下移");
        Assert.Equal("wa-b,wa-a", Rows(win, "dataGridInGroup"));
        // Renaming applies to the selected group, the only one so far, so g1 becomes g2.
        NameGroup(win, "g2", "重命名");
        Assert.Equal("g2," + CurrentAppUtil.Ungrouped, Bar());
        Move(win, "dataGridInGroup", "wa-a", "<--");
        Assert.Equal("wa-b", Rows(win, "dataGridInGroup"));
        // 新建 tmp、拖到 g2 前、放入 wa-a、删除 tmp：wa-a 回到未分组
        NameGroup(win, "tmp", "新建分组");
        MouseDown(Group(win, "tmp"));
        var g2 = Group(win, "g2");
        AppHost.Ui(() => g2.RaiseEvent(new DragEventArgs(g2, DragDrop.Current), nameof(UIElement.Drop)));
        // Dropping tmp onto g2 places tmp before g2 in the bar.
        Assert.Equal("tmp,g2," + CurrentAppUtil.Ungrouped, Bar());
        Move(win, "dataGridNotInGroup", "wa-a", "-->");
        ClickText(win, "EditGroupWindow", "删除分组");
        // Deleting the selected group tmp drops it from the bar, and its member wa-a returns to
        // the ungrouped grid.
        Assert.Equal("g2," + CurrentAppUtil.Ungrouped, Bar());
        Assert.Equal("wa-a", Rows(win, "dataGridNotInGroup"));
        AppHost.Ui(win.Close);

        // 分组视图：g2 只有 wa-b，未分组有 wa-a；在 g2 里添加的账户归入 g2
        Pick(main, "g2");
        AppHost.WaitFor(() => Names(main) == "wa-b" ? "" : null);
        Add(main, "Telegram", "tg-g");
        AppHost.WaitFor(() => Names(main) == "wa-b,tg-g" ? "" : null);
        Pick(main, CurrentAppUtil.Ungrouped);
        AppHost.WaitFor(() => Names(main) == "wa-a" ? "" : null);
        Add(main, "Line", "ln-u");
        AppHost.WaitFor(() => Names(main) == "wa-a,ln-u" ? "" : null);

        // 重新登录后分组与组内账户仍在；关回应用视图
        main = Restart(email);
        win = OpenGroups(main);
        AppHost.Ui(() => win.Find<ElSwitch>().First().IsChecked = true);
        Assert.Equal("wa-b,tg-g", Rows(win, "dataGridInGroup"));
        Assert.Equal("wa-a,ln-u", Rows(win, "dataGridNotInGroup"));
        // Turning the switch off again restores the per-app bar, which then starts with WhatsApp.
        AppHost.Ui(() => win.Find<ElSwitch>().First().IsChecked = false);
        AppHost.Ui(win.Close);
        Assert.StartsWith("WhatsApp,", Bar());
    }

    [Fact]
    public void Accounts_BlankNameTakesAppType_CancelledDeleteKeeps_OtherUserSeesNone()
    {
        var main = AppHost.NewUser(out _);
        Pick(main, "WhatsApp");
        // The remark is a single space. The wait that follows shows the account is listed under
        // its app type, "WhatsApp".
        var app = Add(main, "WhatsApp", " ");
        AppHost.WaitFor(() => Names(main) == "WhatsApp" ? "" : null);

        Post(() => Tip<FaButton>(Item(main, "WhatsApp"), "删除").RaiseEvent(new RoutedEventArgs(null), nameof(Button.Click)));
        var box = AppHost.WaitFor(() => Window.Windows.OfType<Controls.MessageBox.MessageBoxImpl>().FirstOrDefault());
        // Answering "否" must leave the account both in the list and in IChatListService, which is
        // looked up by the account's ID.
        AppHost.Click(AppHost.WaitFor(() => box.Find<ElButton>().FirstOrDefault(b => (string)b.Content == "否")));
        Assert.Equal("WhatsApp", Names(main));
        Assert.NotNull(IocUtil.Instance.Resolve<IChatListService>().GetChat(app.ID));

        // 账户按用户分开
        main = AppHost.NewUser(out _);
        Pick(main, "WhatsApp");
        // A second user gets an empty chat list from the service and an empty account list in the
        // UI, because accounts are stored per user.
        Assert.Empty(IocUtil.Instance.Resolve<IChatListService>().ListChat(CurrentUserUtil.Instance.CurrentUser.userId));
        Assert.Equal("", Names(main));
    }

    [Fact]
    public void Groups_EmptyOrDuplicateNameIsIgnored()
    {
        var main = AppHost.NewUser(out _);
        var win = OpenGroups(main);
        var vm = (EditGroupWindowVM)win.DataContext;
        // Trace: the empty name is ignored, g is created, the second g is ignored as a duplicate,
        // and h is created and selected. Renaming h to the existing g is also ignored, so the
        // groups stay "g,h" and h stays selected.
        NameGroup(win, "", "新建分组");
        NameGroup(win, "g", "新建分组");
        NameGroup(win, "g", "新建分组");
        NameGroup(win, "h", "新建分组");
        NameGroup(win, "g", "重命名");
        Assert.Equal("g,h", On(() => string.Join(",", vm.GroupNames.Select(g => g.AppName))));
        Assert.Equal("h", On(() => vm.SelectedGroupName));
        AppHost.Ui(win.Close);
    }
}
