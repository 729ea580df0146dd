/*
 * Checks the customer centre, system settings, home shortcuts and purchase flow of a newly
 * registered user. Data is seeded through the resolved services or the Supabase client, views are
 * opened from the main window, then the view models, the stored rows and the shown controls are
 * compared. Clicks that open a modal box are queued by CellButton and then answered with Confirm
 * or AppHost.CloseMessageBox, and CellButton, ClickButton and Stored are also used by PanelTests.
 */
using CPF;
using CPF.Controls;
using CPF.Charts;
using CPF.Input;
using TransApp.Controls;
using CPF.Threading;
using TransApp;
using TransApp.Core;
using TransApp.Core.Service;
using TransApp.Core.Utils;
using TransApp.Utils;
using TransApp.SupabaseClient.Models;
using TransApp.SupabaseClient.Service;
using TransApp.ViewModel;
using Xunit;

namespace TransApp.Tests.AppTests;

// 客户中心、系统设置、购买：从主窗口的按钮打开，操作控件，读显示与存储
public class SettingsTests
{
    // 客户中心：列表、翻页、查询、编辑、共享、添加备注、解除、删除、统计图数据
    [Fact]
    public void CustomerCenter_ListPageSearchEditShareRemarkReleaseDelete()
    {
        var main = AppHost.NewUser(out _);
        var service = IocUtil.Instance.Resolve<ICusTomerService>();
        // Fifteen customers; only number 7 has a country starting with "Jap", and all were created
        // at noon today.
        for (int i = 1; i <= 15; i++)
            service.Insert(new CustomerModel { Name = "客户" + i, PhoneNumber = "100" + i, country = i == 7 ? "Japan" : "China", application = "WhatsApp", created_at = DateTime.Today.AddHours(12) }).Wait();
        var view = Open<View.CustomerCenter>(main, "客户中心");
        var vm = (CustomerCenterVM)AppHost.WaitFor(() => view.Find<DataGrid>().FirstOrDefault()?.CommandContext);
        // The first page holds 13 rows, so the second page has the other 2.
        var grid = AppHost.WaitFor(() => view.Find<DataGrid>().FirstOrDefault(g => g.ItemElements.Count == 13));
        var pager = AppHost.Named<TextBlock>(view, "total");
        Assert.Equal("共15条", pager.Text);
        // 统计图：今日 WhatsApp 一条线，12:00 这一点 15 个客户（图从 1:00 画起，不用 0 点）
        Assert.Contains(15.0, AppHost.WaitFor(() => vm.Data).Cast<ChartLineData>().Single(l => l.Name == "WhatsApp ").Data.Select(Convert.ToDouble));

        AppHost.Click(AppHost.Named<Button>(view, "next"));
        AppHost.WaitFor(() => grid.ItemElements.Count == 2 ? grid : null);
        // Partial country text: "Jap" matches only customer 7.
        AppHost.Ui(() => Country(view).Text = "Jap");
        ClickButton(view, "查询");
        var row = AppHost.WaitFor(() => grid.ItemElements.Count == 1 ? grid.ItemElements[0] : null);
        var customer = (CusTomerModelVM)row.DataContext;
        Assert.Equal("客户7", customer.Name);

        // 编辑：改电话，保存
        CellButton(row, "编辑");
        var edit = AppHost.WaitFor(() => Window.Windows.OfType<View.EditCusTomer>().FirstOrDefault());
        AppHost.Ui(() => edit.Find<TextBox>().First(t => t.Text == "1007").Text = "555");
        ClickButton(edit, "保存");
        Assert.Contains("修改成功", AppHost.CloseMessageBox());
        // Stored reads the row again from the database, so this checks the saved value, not the
        // grid.
        Assert.Equal("555", Stored(customer.Id).PhoneNumber);
        // 共享：确认后存为共享联系人
        CellButton(row, "共享");
        // Sharing asks for confirmation, then reports success in a second box.
        Confirm();
        Assert.Contains("设置成功", AppHost.CloseMessageBox());
        AppHost.WaitFor(() => Stored(customer.Id).isShare == 1 ? "" : null);
        // 共享联系人页：添加备注、解除共享
        var tabs = On(() => view.Find<TabControl>().First());
        AppHost.Ui(() => tabs.SelectedIndex = 2);
        // The third grid belongs to the shared-contacts tab selected just above.
        var shared = On(() => view.Find<DataGrid>().ElementAt(2));
        // The shared tab has its own row object, so a row whose context differs from the first
        // grid's customer is awaited.
        row = AppHost.WaitFor(() => shared.ItemElements.Count == 1 && shared.ItemElements[0].DataContext != customer ? shared.ItemElements[0] : null);
        CellButton(row, "添加备注");
        var remark = AppHost.WaitFor(() => Window.Windows.OfType<View.EditCusTomerRemake>().FirstOrDefault());
        AppHost.Ui(() => remark.Find<TextBox>().Single().Text = "老客户");
        ClickButton(remark, "保存");
        Assert.Contains("修改成功", AppHost.CloseMessageBox());
        Assert.Equal("老客户", Stored(customer.Id).remake);
        CellButton(row, "解除");
        Confirm();
        Assert.Contains("解除成功", AppHost.CloseMessageBox());
        Assert.Equal(0, Stored(customer.Id).isShare);
        AppHost.WaitFor(() => shared.ItemElements.Count == 0 ? "" : null);
        // 我的联系人：删除
        AppHost.Ui(() => { Country(view).Text = ""; tabs.SelectedIndex = 0; });
        row = AppHost.WaitFor(() => grid.ItemElements.Count == 13 ? grid.ItemElements[0] : null);
        var first = (CusTomerModelVM)row.DataContext;
        CellButton(row, "删除");
        Confirm();
        // Stored returns null once the row is deleted.
        AppHost.WaitFor(() => Stored(first.Id) == null ? "" : null);
        // The pager drops from 15 to 14.
        AppHost.WaitFor(() => pager.Text == "共14条" ? "" : null);
    }

    // 系统设置：套餐线路、布局与日夜、应用顺序与开关、全局代理保存与测试、缓存、检查更新、桌面快捷方式、语言
    [Fact]
    public void SystemSettings_FromMainWindow()
    {
        var main = AppHost.NewUser(out _);
        var userId = CurrentUserUtil.Instance.CurrentUser.userId;
        // A plan row of type 0 for this user unlocks the longer route list checked below; without
        // it only two routes appear.
        Supabase().From<SubscriptionPlansModel>().Insert(new SubscriptionPlansModel { UserId = userId, type = 0, plan_name = "高级套餐", created_at = DateTime.Now }).Wait();
        // 一个账户自己的代理
        var proxies = IocUtil.Instance.Resolve<ISystemProxyService>();
        // A per-account proxy that the global proxy must leave unchanged.
        proxies.AddSystemProxy(new TransApp.Core.Models.SystemProxyModel { UserId = userId, AppID = "app1", UseProxy = true, ProxyProtocol = "SOCKS5", Host = "127.0.0.9", Port = 1080 });
        // A cache folder with one 2048-byte file under the app's LocalStorage, shown as "2 KB";
        // clearing must delete the folder.
        var cache = Directory.CreateDirectory(Path.Combine(AppBuilder.Root, "LocalStorage", Guid.NewGuid().ToString("N"), "Network")).Parent.FullName;
        File.WriteAllBytes(Path.Combine(cache, "Network", "f"), new byte[2048]);
        var view = Open<View.SystemSettingCenter>(main, "系统设置");
        var vm = (SystemSettingCenterVM)AppHost.WaitFor(() => view.Find<Panel>().FirstOrDefault(p => p.DataContext is SystemSettingCenterVM)?.DataContext);
        // The AI routes load asynchronously; waiting for one known entry shows the plan lookup has
        // completed.
        AppHost.WaitFor(() => vm.AiRoutes.Any(r => r.Value == "deepseek") ? vm : null);
        Assert.Equal(new[] { "自动", "有道", "百度", "腾讯", "微软", "Google", "DeepL" }, vm.Routes.Select(r => r.Value));
        AppHost.WaitFor(() => Text(view, "2 KB"));

        // 布局与日夜：存入系统设置
        AppHost.Ui(() => Caption<RadioButton>(view, "应用列表置于顶部").IsChecked = true);
        AppHost.Ui(() => Caption<RadioButton>(view, "夜间模式").IsChecked = true);
        var setting = IocUtil.Instance.Resolve<ISystemSettingService>().GetSystemSetting(userId);
        Assert.False(setting.LandscapeMode);
        Assert.False(setting.DayMode);
        Assert.False(((MainWindowVM)main.DataContext).LightOrDark);
        Assert.Contains("res://TransApp/View/MainWindow.dark.css", On(() => main.StyleSheets.Keys.ToList()));

        // 应用顺序（拖第三个到第一个）与显示开关
        var apps = AppHost.Named<WrapPanel>(view, "appListPanel");
        var cards = Dispatcher.MainThread.Invoke(() => apps.Children.ToList());
        var names = On(() => cards.Select(c => ((AppItemVM)c.DataContext).AppName).ToList());
        // Pressing the third card and dropping on the first moves it to the front of the saved
        // order.
        AppHost.Ui(() => Press(cards[2]));
        AppHost.Ui(() => cards[0].RaiseEvent(new DragEventArgs(cards[0], DragDrop.Current), nameof(UIElement.Drop)));
        // The switch of the second card hides that app, saved as IsUsed false.
        AppHost.Ui(() => cards[1].Find<ElSwitch>().Single().IsChecked = false);
        var saved = CurrentAppUtil.AppListItem(false);
        Assert.Equal(names[2], saved[0].AppName);
        Assert.False(saved.Single(a => a.AppName == names[1]).IsUsed);

        // 全局代理：填写即保存（账户自己的代理不动）；测试经代理问本机 IP
        Assert.Null(vm.Host);
        AppHost.Ui(() =>
        {
            view.Find<ElSwitch>().First(s => s.DataContext == vm).IsChecked = true;
            view.Find<ElSelect>().Single(s => s.Placeholder == "请选择代理协议").SelectedValue = "HTTP";
            view.Find<ElTextBox>().Single(t => t.Placeholder == "请输入主机").Text = "127.0.0.1";
            view.Find<NumericUpDown>().Single().Value = new Uri(TestHost.ServerUrl).Port;
        });
        // The global proxy is stored under the "globel" app ID, apart from the account's own
        // entry.
        var proxy = proxies.GetSystemProxy(userId, "globel");
        Assert.Equal(("SOCKS5", "127.0.0.9"), (proxies.GetSystemProxy(userId, "app1").ProxyProtocol, proxies.GetSystemProxy(userId, "app1").Host));
        Assert.True(proxy.UseProxy);
        Assert.Equal(("HTTP", "127.0.0.1", new Uri(TestHost.ServerUrl).Port), (proxy.ProxyProtocol, proxy.Host, proxy.Port));
        AppHost.Ui(() => Press(Caption<ElButton>(view, "测试代理")));
        Assert.Contains("测试代理成功", AppHost.CloseMessageBox());
        // Proxy test result is the IP seen through the proxy, here the loopback address.
        Assert.Equal("127.0.0.1", vm.ProxyIP);

        // 缓存清理
        AppHost.Ui(() => Press(Caption<TextBlock>(view, "立即清理")));
        Assert.Contains(global::T.L("SystemSettingCenter", "清理缓存完成"), AppHost.CloseMessageBox());
        // The whole cache folder goes, and the size label falls to "0 Bytes".
        Assert.False(Directory.Exists(cache));
        AppHost.WaitFor(() => Text(view, "0 Bytes"));

        // 检查更新：未经安装包安装的程序不能自动升级
        AppHost.Ui(() => Press(Caption<TextBlock>(view, "检查更新")));
        Assert.Contains(global::T.L("SystemSettingCenter", "当前程序不是通过安装包安装，无法自动升级。"), AppHost.CloseMessageBox());
        // 桌面快捷方式：由 macOS 平台选项提供
        Assert.IsType<WelvoTecApp.OSX.OSXPlatformOptions>(AppBuilder.AddToDeskTop.Target);
        AppHost.Ui(() => Press(Caption<TextBlock>(view, "创建桌面快捷方式")));
        Assert.Contains(global::T.L("SystemSettingCenter", "桌面快捷方式创建完成"), AppHost.CloseMessageBox());

        // 语言：选日语，存入设置，重新打开的设置页文字为日语
        var culture = Globals.Instance.GlobalCultureName;
        try
        {
            // 后台线程上的绑定可能同时改写语言：选中后在同一 UI 调用里读出译文，不一致时换一种再选回来
            AppHost.WaitFor(() =>
            {
                // Selecting en-US then ja-JP in one UI call forces a change even if ja-JP was
                // already set, and the captions are read before anything else can switch the
                // language.
                var select = view.Find<ElSelect>().Single(s => s.DisplayMemberPath == "Key");
                select.SelectedValue = "en-US";
                select.SelectedValue = "ja-JP";
                var captions = (Globals.Instance.GlobalCultureName, global::T.L("SystemSettingCenter", "系统语言"), global::T.L("SystemSettingCenter", "夜间模式"));
                return captions == ("ja-JP", "言語", "ダークモード") ? "" : null;
            });
            // The choice is also saved in the user's settings.
            Assert.Equal("ja-JP", IocUtil.Instance.Resolve<ISystemSettingService>().GetSystemSetting(userId).GlobalCultureName);
        }
        finally { AppHost.Ui(() => Globals.Instance.GlobalCultureName = culture); }
    }

    // 编辑客户：电话只能是数字，否则提示且不保存
    [Fact]
    public void EditCustomer_PhoneMustBeDigits()
    {
        var main = AppHost.NewUser(out _);
        // Insert returns the new row, whose Id is used to read it back later.
        var id = IocUtil.Instance.Resolve<ICusTomerService>().Insert(new CustomerModel { Name = "甲", PhoneNumber = "123", created_at = DateTime.Now }).Result.Id;
        var view = Open<View.CustomerCenter>(main, "客户中心");
        var row = AppHost.WaitFor(() => view.Find<DataGrid>().First().ItemElements.FirstOrDefault());
        CellButton(row, "编辑");
        var edit = AppHost.WaitFor(() => Window.Windows.OfType<View.EditCusTomer>().FirstOrDefault());
        // "12a" has a letter, so saving must be refused.
        AppHost.Ui(() => edit.Find<TextBox>().First(t => t.Text == "123").Text = "12a");
        ClickButton(edit, "保存");
        Assert.Contains("请检查电话号码是否正确", AppHost.CloseMessageBox());
        // The stored phone is still the original.
        Assert.Equal("123", Stored(id).PhoneNumber);
        AppHost.Ui(edit.Close);
    }

    // 无套餐只有基本线路；代理测试：协议为空、代理不通时提示错误
    [Fact]
    public void SystemSettings_NoPlanRoutes_ProxyErrors()
    {
        var main = AppHost.NewUser(out _);
        var view = Open<View.SystemSettingCenter>(main, "系统设置");
        var vm = (SystemSettingCenterVM)AppHost.WaitFor(() => view.Find<Panel>().FirstOrDefault(p => p.DataContext is SystemSettingCenterVM)?.DataContext);
        AppHost.WaitFor(() => vm.AiRoutes.Any(r => r.Value == "deepseek") ? vm : null);
        // With no plan only two routes are offered.
        Assert.Equal(new[] { "自动", "有道" }, vm.Routes.Select(r => r.Value));

        var test = On(() => Caption<ElButton>(view, "测试代理"));
        // Without a protocol the test stops with an error before any connection.
        AppHost.Ui(() => Press(test));
        Assert.Contains("代理协议不能为空", AppHost.CloseMessageBox());
        // Binding to port 0 and stopping at once yields a loopback port with no listener.
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        var port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        AppHost.Ui(() =>
        {
            view.Find<ElSelect>().Single(s => s.Placeholder == "请选择代理协议").SelectedValue = "HTTP";
            view.Find<ElTextBox>().Single(t => t.Placeholder == "请输入主机").Text = "127.0.0.1";
            view.Find<NumericUpDown>().Single().Value = port;
        });
        AppHost.Ui(() => Press(test));
        Assert.Contains("测试代理错误", AppHost.CloseMessageBox());
        // A failed test leaves ProxyIP unset.
        Assert.Null(vm.ProxyIP);
    }

    // 主页快捷入口：应用设置、翻译设置、代理设置、产品购买
    // 购买：价格来自后台；每单写入订单行，窗口等待自己的支付状态；计费方（测试）改为已付后那一单的窗口显示支付完成
    [Fact]
    public void HomeFastTrack_ProductPay_EachOrderWaitsForItsPaidStatus()
    {
        var main = AppHost.NewUser(out _);
        var vm = (MainWindowVM)main.DataContext;
        // GUID fragment makes the product names unique among published prices.
        var name = "专业版" + Guid.NewGuid().ToString("N")[..6];
        foreach (var (product, price) in new[] { (name, 99), (name + "B", 199) })
            Supabase().From<ProductPricesModel>().Insert(new ProductPricesModel { ProductName = product, Price = "¥" + price, price_num = price, CharacterCount = "100万字符", character_count_num = 1000000, is_publish = 1 }).Wait();
        var home = AppHost.WaitFor(() => main.Find<View.HomeView>().FirstOrDefault());
        // Shortcut buttons are matched by their MainWindow translation and clicked with
        // PerformClick.
        void Track(string entry) => AppHost.Ui(() => home.Find<Button>().First(b => b.Content as string == global::T.L("MainWindow", entry)).PerformClick());
        Track("应用设置");
        AppHost.WaitFor(() => main.Find<View.SystemSettingCenter>().FirstOrDefault());
        Track("翻译设置");
        Assert.Equal((enumRightView.TranslationSettings, Visibility.Visible), (vm.RightViewType, vm.RightViewVisibility));
        Track("代理设置");
        Assert.Equal(enumRightView.ProxySettings, vm.RightViewType);
        Track("产品购买");
        var view = AppHost.WaitFor(() => main.Find<View.ProductPay>().FirstOrDefault());
        // The product card is the grandparent of the TextBlock showing its name.
        var card = AppHost.WaitFor(() => view.Find<TextBlock>().FirstOrDefault(t => t.Text == name)?.Parent?.Parent);
        Assert.Contains(On(() => card.Find<TextBlock>().ToList()), t => t.Text == "¥99");
        ClickButton(card, "购买");
        var pay = AppHost.WaitFor(() => Window.Windows.FirstOrDefault(w => w.Title == "支付方式"));
        ClickButton(AppHost.WaitFor(() => view.Find<TextBlock>().FirstOrDefault(t => t.Text == name + "B")?.Parent?.Parent), "购买");
        // The second payment window is a window with the same title other than the first.
        var other = AppHost.WaitFor(() => Window.Windows.FirstOrDefault(w => w.Title == "支付方式" && w != pay));

        // Waits until both orders for this user are stored, one per purchase.
        var orders = AppHost.WaitFor(() => Supabase().From<PayMentsModel>().Where(p => p.UserId == CurrentUserUtil.Instance.CurrentUser.userId).Get().Result.Models is { Count: 2 } m ? m : null);
        var order = orders.Single(o => o.product_name == name);
        // The order for the 99 product is stored with amount 99 and status 0, unpaid.
        Assert.Equal((99m, 0), (order.amount, order.payment_status));
        Assert.Equal(Visibility.Visible, Shown(pay, "支付界面"));
        Assert.Equal(Visibility.Collapsed, Shown(pay, "支付完成"));
        // After a short wait the window must still show the payment step.
        Thread.Sleep(300);
        Assert.Equal(Visibility.Collapsed, Shown(pay, "支付完成"));

        // 计费方确认付款：更新订单状态，实时通知到这一单的窗口；另一单仍等待
        Supabase().From<PayMentsModel>().Filter("out_trade_no", global::Supabase.Postgrest.Constants.Operator.Equals, order.out_trade_no).Set(p => p.payment_status, 1).Update().Wait();
        AppHost.WaitFor(() => Shown(pay, "支付完成") == Visibility.Visible ? "" : null);
        Assert.Equal(Visibility.Collapsed, Shown(pay, "支付界面"));
        Assert.Equal((Visibility.Visible, Visibility.Collapsed), (Shown(other, "支付界面"), Shown(other, "支付完成")));
        AppHost.Ui(pay.Close);
        AppHost.Ui(other.Close);
    }

    /// <summary>
    /// The panel is the TextBlock's parent; Single throws unless exactly one TextBlock has the
    /// text.
    /// </summary>
    private static Visibility Shown(UIElement window, string text) =>
        Dispatcher.MainThread.Invoke(() => window.Find<TextBlock>().Single(t => t.Text == text).Parent.Visibility);

    // 主窗口标题栏的图标按钮（按提示文字找，文字随语言翻译）
    internal static V Open<V>(View.MainWindow main, string tip, V old = null) where V : UIElement
    {
        // Tooltips are matched raw or after translating both sides, so a translated tooltip still
        // matches the Chinese key.
        var border = AppHost.WaitFor(() => main.Find<Border>().FirstOrDefault(b => b.ToolTip is string t && (t == tip || global::T.L("MainWindow", t) == global::T.L("MainWindow", tip))));
        AppHost.Ui(() => Press(border));
        // Passing old makes the call wait for a different instance than one already shown.
        return AppHost.WaitFor(() => main.Find<V>().FirstOrDefault(v => v != old));
    }

    private static X On<X>(Func<X> get) => Dispatcher.MainThread.Invoke(get);

    internal static void ClickButton(UIElement root, string content) =>
        AppHost.Ui(() => root.Find<Button>().First(b => b.Content as string == content).PerformClick());

    /// <summary>
    /// Has no dispatcher call of its own; callers run it inside WaitFor or Ui.
    /// </summary>
    private static UIElement Text(UIElement view, string text) => view.Find<TextBlock>().FirstOrDefault(t => t.Text == text);

    /// <summary>
    /// Compares TextBlock text, or the string content of any other control, with the
    /// SystemSettingCenter translation of text.
    /// </summary>
    private static E Caption<E>(UIElement view, string text) where E : UIElement =>
        view.Find<E>().First(e => (e is TextBlock t ? t.Text : (e as ContentControl)?.Content as string) == global::T.L("SystemSettingCenter", text));

    private static void Press(UIElement e) => e.RaiseEvent(new MouseButtonEventArgs(e), nameof(UIElement.MouseDown));

    private static ElTextBox Country(UIElement view) => view.Find<ElTextBox>().First(t => t.Placeholder == "请输入国家");

    /// <summary>
    /// Single plus Result blocks the caller until the query ends; a deleted row reads as null.
    /// </summary>
    internal static CustomerModel Stored(int id) =>
        Supabase().From<CustomerModel>().Where(c => c.Id == id).Single().Result;

    private static Supabase.Client Supabase() => IocUtil.Instance.Resolve<Supabase.Client>();

    // 单元格里的按钮：点击（消息框会在点击中模态打开，所以排队点击）
    internal static void CellButton(UIElement row, string content)
    {
        var button = AppHost.WaitFor(() => row.Find<Button>().FirstOrDefault(b => b.Content as string == content));
        // Queued because the click may open a modal box that the test must then close.
        Dispatcher.MainThread.BeginInvoke(() => button.RaiseEvent(new RoutedEventArgs(button), nameof(Button.Click)));
    }

    // 询问框按“确定”
    private static void Confirm()
    {
        var box = AppHost.WaitFor(() => Window.Windows.OfType<Controls.MessageBox.MessageBoxImpl>().FirstOrDefault());
        // Unlike PanelTests.Confirm, this one picks the button by its "确定" text.
        ClickButton(box, "确定");
    }
}
