/*
 * UI tests for the right-hand side panels and the AI agent window. Each test makes a new user with
 * AppHost.NewUser, drives controls by setting properties or raising events on the UI thread, then
 * checks what is shown and what the services or the embedded browser recorded. Reads of control
 * state go through On, and changes go through AppHost.Ui. Buttons that open a modal box are
 * clicked with ClickLater, so the test thread is free to close or confirm the box. Panel tests
 * that need a chat page first call OpenApp to add and open a WhatsApp account, then call Side to
 * open the panel.
 */
using CPF;
using CPF.Controls;
using CPF.Documents;
using CPF.Input;
using CPF.Threading;
using TransApp.Controls;
using TransApp.Core.Utils;
using TransApp.SupabaseClient.Models;
using TransApp.SupabaseClient.Service;
using TransApp.SupabaseClient.Service.impl;
using Xunit;

namespace TransApp.Tests.AppTests;

// 右侧面板与 AI 智能体：从主窗口打开，操作控件，读出显示与存储
public class PanelTests
{
    /// <summary>
    /// Waits until Window.Windows holds a window of type T and returns the last such window. The
    /// create dialog is opened several times in one test, so each call looks again rather than
    /// reusing an earlier result.
    /// </summary>
    static T Win<T>() where T : Window => AppHost.WaitFor(() => Window.Windows.OfType<T>().LastOrDefault());

    /// <summary>
    /// Runs f on the dispatcher's main thread and hands its result back to the test thread. Every
    /// read of a control property in these tests goes through this.
    /// </summary>
    static T On<T>(Func<T> f) => Dispatcher.MainThread.Invoke(f);

    // 不等待的点击（会弹出模态框的按钮）
    static void ClickLater(UIElement b) => Dispatcher.MainThread.BeginInvoke(() => b.RaiseEvent(new RoutedEventArgs(b), nameof(Button.Click)));

    [Fact]
    public void AiAgents_CreateChatEditDelete()
    {
        var main = AppHost.NewUser(out _);
        var chat = OpenAgents(main);
        var tabs = AppHost.Named<ChatTabControl>(chat, "chatTabControl");

        // 创建窗口不按“应用”就关掉：不加标签
        var count = On(() => tabs.Items.Count);
        // The tab count taken just before opening the dialog is the baseline. Closing the dialog
        // without 应用 must leave that count unchanged.
        AppHost.Click(Btn(chat, "创建智能体"));
        var cancelled = Win<View.OpenAiChatCreate>();
        AppHost.Ui(() => { cancelled.Find<ElSelect>().First().SelectedValue = "DeepSeek"; cancelled.Close(); });
        // A fixed sleep is used here because the expected state is the current one. A WaitFor
        // would pass at once, before a wrongly added tab had time to appear.
        Thread.Sleep(200);
        Assert.Equal(count, On(() => tabs.Items.Count));

        // 创建智能体：选模型、填名称与提示词，应用
        AppHost.Click(Btn(chat, "创建智能体"));
        var create = Win<View.OpenAiChatCreate>();
        AppHost.Ui(() =>
        {
            create.Find<ElSelect>().First().SelectedValue = "DeepSeek";
            create.Find<ElTextBox>().First(t => t.Placeholder == "请输入名称").Text = "我的助手";
            // Find<TextBox> also returns controls derived from TextBox, so the exact-type check
            // picks the plain TextBox that holds the prompt.
            create.Find<TextBox>().First(t => t.GetType() == typeof(TextBox)).Text = "你是助手";
        });
        AppHost.Click(Btn(create, "应用"));
        var tab = AppHost.WaitFor(() => tabs.Items.Cast<ChatTabItem>().FirstOrDefault(t => (string)t.Header == "我的助手"));
        var page = (View.ChatPageChatGPT)On(() => tab.Content);
        Assert.Equal("你是助手", On(() => page.Prompts));

        // 对话：流式回答逐块写入聊天内容
        AppHost.Ui(() => { tabs.SelectedItem = tab; AppHost.Named<TextBox>(page, "msgInput").Text = "你好"; });
        AppHost.Click(AppHost.Named<Button>(page, "send"));
        var content = AppHost.Named<TextBox>(page, "chatContent");
        // The answer is the second child block of the third top-level block in the chat document.
        // The answer streams in chunks, so the wait ends only once that text ends with the sent
        // message, and only then is it compared as a whole.
        var answer = AppHost.WaitFor(() => content.Document.Children.Count == 3 && ((Block)((Block)content.Document.Children[2]).Children[1]).Text is var t && t.EndsWith("你好") ? t : null);
        Assert.Equal("[我的助手] 你好", answer);

        // 编辑：改名后标签标题跟着变；导出为 json，再用导入新建一个
        var menu = On(() => page.Find<ElButton>().First(b => b.ContextMenu != null).ContextMenu.Items.Cast<MenuItem>().ToList());
        AppHost.Click(menu[0]);
        var edit = Win<View.OpenAiChatCreate>();
        AppHost.Ui(() => edit.Find<ElTextBox>().First(t => t.Placeholder == "请输入名称").Text = "新助手");
        var file = Path.Combine(TestHost.Dir, "agent.json");
        // NextResult sets the path that the next save dialog returns, so export writes to a known
        // file without any user input.
        SaveFileDialog.NextResult = file;
        AppHost.Click(Btn(edit, "导出"));
        AppHost.Click(Btn(edit, "应用"));
        AppHost.WaitFor(() => (string)tab.Header == "新助手" ? tab : null);
        // The exported JSON must hold the prompt as a quoted string.
        Assert.Contains("\"你是助手\"", File.ReadAllText(file));
        AppHost.Click(Btn(chat, "创建智能体"));
        create = Win<View.OpenAiChatCreate>();
        OpenFileDialog.NextResult = new[] { file };
        AppHost.Click(Btn(create, "导入"));
        // Import has finished once the dialog's view model shows the imported model. Waiting for
        // that makes 应用 run only after the imported values are in place.
        AppHost.WaitFor(() => create.DataContext is ViewModel.OpenAiChatCreateVM { Model: "DeepSeek" } vm ? vm : null);
        AppHost.Click(Btn(create, "应用"));
        // Two tabs named 新助手 are expected: the renamed original, and the copy imported from the
        // file. The file was exported after the name box already said 新助手.
        AppHost.WaitFor(() => tabs.Items.Cast<ChatTabItem>().Count(t => (string)t.Header == "新助手") == 2 ? tab : null);

        // 删除（确认后）：标签去掉，重新打开窗口只剩导入的那个
        ClickLater(menu[1]);
        // Delete asks for confirmation in a modal box. That is why the menu item was clicked
        // through ClickLater, and the box is confirmed here.
        Confirm();
        AppHost.WaitFor(() => tabs.Items.Contains(tab) ? null : tab);
        AppHost.Ui(chat.Close);
        // Reopening the window loads the agents again. This shows that the deletion was stored,
        // and not only that the open tab was removed.
        chat = OpenAgents(main);
        tabs = AppHost.Named<ChatTabControl>(chat, "chatTabControl");
        Assert.Single(On(() => tabs.Items.Cast<ChatTabItem>().Where(t => (string)t.Header == "新助手").ToList()));
        AppHost.Ui(chat.Close);
    }

    // 内置智能体：名称与提示词锁定，不能导入、删除；密码为空或错误时提示，正确时解锁
    [Fact]
    public void AiAgents_BuiltInPromptLockedUntilPassword()
    {
        var main = AppHost.NewUser(out _);
        // 与启动时种下的内置智能体一样：加密提示词，密码 WelvoTec
        IocUtil.Instance.Resolve<TransApp.Core.Service.IOpenAiService>().AddOpenAiChat(new TransApp.Core.Models.OpenAiChatModel
        { UserId = TransApp.Utils.CurrentUserUtil.Instance.CurrentUser.userId, BuildIn = true, Encrypted = true, Key = "WelvoTec", Name = "内置", Model = "GPT-5 mini", Prompts = "翻译规则" });
        // The built-in agent is added through the service before the window opens, so the window
        // loads it together with the user's other agents.
        var chat = OpenAgents(main);
        var tabs = AppHost.Named<ChatTabControl>(chat, "chatTabControl");
        var page = (View.ChatPageChatGPT)AppHost.WaitFor(() => tabs.Items.Cast<ChatTabItem>().FirstOrDefault(t => (string)t.Header == "内置")?.Content);
        var menu = On(() => page.Find<ElButton>().First(b => b.ContextMenu != null).ContextMenu.Items.Cast<MenuItem>().ToList());
        // For a built-in agent, menu item 1 (delete) is collapsed.
        Assert.Equal(Visibility.Collapsed, On(() => menu[1].Visibility));
        AppHost.Click(menu[0]);
        var edit = Win<View.OpenAiChatCreate>();
        var prompt = On(() => edit.Find<TextBox>().First(t => t.GetType() == typeof(TextBox)));
        // In the locked state the prompt is read-only and masked with '*', the name is read-only,
        // and import is hidden.
        Assert.Equal((true, '*', true, Visibility.Collapsed), On(() => (prompt.IsReadOnly, prompt.PasswordChar, edit.Find<ElTextBox>().First(t => t.Placeholder == "请输入名称").IsReadOnly, Btn(edit, "导入").Visibility)));
        var unlock = Btn(edit, "显示提示词");
        // With the password box empty, the unlock click shows a message box. ClickLater keeps the
        // test free to read and close that box.
        ClickLater(unlock);
        Assert.Contains("请先输入密码", AppHost.CloseMessageBox());
        AppHost.Ui(() => AppHost.Named<ElTextBox>(edit, "Encryptedpwd").Text = "wrong");
        ClickLater(unlock);
        Assert.Contains("密码错误", AppHost.CloseMessageBox());
        // A wrong password also leaves the prompt read-only.
        Assert.True(On(() => prompt.IsReadOnly));
        AppHost.Ui(() => AppHost.Named<ElTextBox>(edit, "Encryptedpwd").Text = "WelvoTec");
        AppHost.Click(unlock);
        // With the right password the prompt becomes editable and unmasked, and shows the stored
        // prompt text. No message box is expected here, so a plain Click is used.
        Assert.Equal((false, '\0'), On(() => (prompt.IsReadOnly, prompt.PasswordChar)));
        Assert.Equal("翻译规则", On(() => prompt.Text));
        AppHost.Ui(edit.Close);
        AppHost.Ui(chat.Close);
    }

    // 标题栏“AI角色”打开智能体窗口
    static View.OpenAiChat OpenAgents(View.MainWindow main)
    {
        // The title-bar button is found by its localized tooltip on a Border. The MouseDown is
        // raised on that Border's parent element.
        AppHost.Ui(() => { var p = main.Find<Border>().First(b => (b.ToolTip as string) == T.L(main, "AI角色")).Parent; p.RaiseEvent(new MouseButtonEventArgs(p), "MouseDown"); });
        return Win<View.OpenAiChat>();
    }

    // 模态确认框：按“确定”
    static void Confirm()
    {
        // The first ElButton in the message box is taken as 确定.
        var box = Win<TransApp.Controls.MessageBox.MessageBoxImpl>();
        AppHost.Click(On(() => box.Find<ElButton>().First()));
    }

    [Fact]
    public void QuickReplies_FilterAndSendIntoApp()
    {
        var main = AppHost.NewUser(out _);
        var app = OpenApp(main);
        var svc = IocUtil.Instance.Resolve<IQuickReplyService>();
        // A random six-character tag is added to every label and name. This lets the test pick out
        // its own rows among templates stored by other tests, and Shown and Labels strip the tag
        // again with [..^6].
        var tag = Guid.NewGuid().ToString("N")[..6];
        foreach (var (label, name, pub) in new[] { ("问候", "早安", false), ("售后", "退款", false), ("问候", "大家好", true) })
            svc.Insert(new QuickReplyModel { label = label + tag, name = name + tag, content = name + "内容" + tag, is_public = pub }).GetAwaiter().GetResult();

        // The side-bar button text has a line break in it, matching the two-line caption. Side
        // localizes the text before comparing it.
        Side(main, "快捷\r\n回复");
        // The IsInitialized check skips a view that is still being built.
        var view = AppHost.WaitFor(() => main.Find<View.QuickReplyView>().FirstOrDefault(v => v.IsInitialized));
        var list = On(() => view.Find<ListBox>().First());
        // Names of the listed items that carry this test's tag, with the tag removed, sorted and
        // joined by commas, for example 早安,退款.
        string Shown() => On(() => string.Join(",", list.ItemElements.Select(e => ((ViewModel.QuickReplyItemVM)e.DataContext).Name).Where(n => n.EndsWith(tag)).Select(n => n[..^6]).OrderBy(n => n)));
        string Labels() => On(() => string.Join(",", view.Find<ElSelect>().First().Items.Cast<string>().Where(l => l.EndsWith(tag)).Select(l => l[..^6]).OrderBy(l => l)));
        // 公用模板（默认），标签是公用模板的
        AppHost.WaitFor(() => Shown() == "大家好" && Labels() == "问候" ? "" : null);
        // 个人模板：标签与标题过滤
        AppHost.Ui(() => view.Find<RadioButton>().First().IsChecked = true);
        // Checking the first RadioButton switches the list to personal templates. Both private
        // templates are shown, and the label list holds their two labels.
        AppHost.WaitFor(() => Shown() == "早安,退款" ? "" : null);
        Assert.Equal("售后,问候", Labels());
        // Selecting the label 售后 leaves only 退款.
        AppHost.Ui(() => view.Find<ElSelect>().First().SelectedValue = "售后" + tag);
        AppHost.WaitFor(() => Shown() == "退款" ? "" : null);
        // Clearing the label and typing 早 filters by title instead, leaving 早安.
        AppHost.Ui(() => { view.Find<ElSelect>().First().SelectedValue = null; view.Find<ElTextBox>().First().Text = "早"; });
        AppHost.WaitFor(() => Shown() == "早安" ? "" : null);

        // 发送：内容粘贴进当前账户的输入框并发出
        AppHost.Click(On(() => list.ItemElements.First().Find<Button>().First(b => b.Name == "send")));
        // ExecutedScripts is read under a lock on the list itself. The send ends with
        // SendWebMessage after the content has been pasted.
        var browser = On(() => app.Find<View.MyWebBrowser>().First());
        AppHost.WaitFor(() => { lock (browser.ExecutedScripts) return browser.ExecutedScripts.Contains("window.TransApp.SendWebMessage();") ? "" : null; });
        // browser.Log records the paste together with its text, which shows which template's
        // content was sent.
        Assert.Contains("paste:早安内容" + tag, browser.Log);
    }

    [Fact]
    public void FanRemarks_CustomerCardRemarksAndCountry()
    {
        var main = AppHost.NewUser(out _);
        var app = OpenApp(main);
        var contact = "粉丝" + Guid.NewGuid().ToString("N")[..6];
        // 页面脚本报告当前联系人
        On(() => app.Find<View.MyWebBrowser>().First()).InvokeJSFunction("TransAppCurrentInfo", contact);
        // The panel is opened after the page has reported the contact, so the view has a current
        // contact to load.
        Side(main, "粉丝\r\n备注");
        var view = AppHost.WaitFor(() => main.Find<View.FanRemarkView>().FirstOrDefault(v => v.IsInitialized));
        var svc = IocUtil.Instance.Resolve<ICusTomerService>();
        CustomerModel Stored() => svc.GetCustomerModelByName(contact).GetAwaiter().GetResult();
        // 客户卡片：第一次打开时建立
        AppHost.WaitFor(() => Stored());
        // Finds an input on the UI thread by its placeholder text.
        ElTextBox Box(string placeholder) => On(() => view.Find<ElTextBox>().First(t => t.Placeholder == placeholder));

        // 电话：保存并由国家码得出国家
        AppHost.Ui(() => Box("请输入电话").Text = "+81 90-1234-5678");
        // The phone number is stored as soon as it is edited; there is no save button for it. The
        // +81 prefix gives 日本, both in storage and in the country box.
        AppHost.WaitFor(() => Stored() is { country: "日本", PhoneNumber: "+81 90-1234-5678" } ? "" : null);
        Assert.Equal("日本", On(() => Box("请输入国家").Text));

        // 备注名与性别（女）：客户中心里的客户卡片按同样的值显示，编辑保存后不变
        AppHost.Ui(() => { Box("请输入备注名").Text = "王姐"; view.Find<RadioButton>().First(r => (string)r.Content == "女").IsChecked = true; });
        // Choosing 女 is stored as gender 1.
        AppHost.WaitFor(() => Stored() is { reamkeName: "王姐", gender: 1 } ? "" : null);
        var center = SettingsTests.Open<View.CustomerCenter>(main, "客户中心");
        var row = AppHost.WaitFor(() => center.Find<DataGrid>().First().ItemElements.FirstOrDefault(r => (r.DataContext as ViewModel.CusTomerModelVM)?.Name == contact));
        var card = (ViewModel.CusTomerModelVM)row.DataContext;
        // The customer-center card shows the same remark name, with IsChecked true and mIsChecked
        // false for this gender.
        Assert.Equal(("王姐", true, false), (card.reamkeName, card.IsChecked, card.mIsChecked));
        SettingsTests.CellButton(row, "编辑");
        var edit = Win<View.EditCusTomer>();
        // The phone box is found by its current text and changed to digits only. The check after
        // saving makes sure an edit there does not reset the gender.
        AppHost.Ui(() => edit.Find<TextBox>().First(t => t.Text == "+81 90-1234-5678").Text = "819012345678");
        SettingsTests.ClickButton(edit, "保存");
        Assert.Contains("修改成功", AppHost.CloseMessageBox());
        Assert.Equal(1, Stored().gender);

        // 备注：添加两条、删除一条、保存
        foreach (var r in new[] { "第一次联系", "已报价" })
        {
            AppHost.Ui(() => Box("请输入内容").Text = r);
            AppHost.Click(Btn(view, "添加备注"));
        }
        var list = On(() => view.Find<ListBox>().First());
        // The FaButton in the first list item removes 第一次联系. Then 保存 stores only 已报价.
        AppHost.Click(On(() => list.ItemElements[0].Find<FaButton>().First()));
        AppHost.Click(Btn(view, "保存"));
        AppHost.WaitFor(() => Stored().remakeDatas is { Count: 1 } d && d[0].Remake == "已报价" ? "" : null);
        Assert.Equal(new[] { "已报价" }, On(() => list.ItemElements.Select(e => e.Find<TextBlock>().First().Text).ToArray()));
    }

    [Fact]
    public void Proxy_SaveTestAndReachBrowser()
    {
        var main = AppHost.NewUser(out _);
        var app = OpenApp(main);
        Side(main, "代理\r\n设置");
        var view = AppHost.WaitFor(() => main.Find<View.ProxySettingsView>().FirstOrDefault(v => v.IsInitialized));
        // The test server's own port is used as an HTTP proxy. Its /ip route answers with the
        // requesting address, so a working proxy test shows 127.0.0.1.
        var port = new Uri(TestHost.ServerUrl).Port;
        // 本机替身服务器当作 HTTP 代理：经它问公网 IP
        AppHost.Ui(() =>
        {
            view.Find<ElSwitch>().First().IsChecked = true;
            view.Find<ElSelect>().First().SelectedValue = "HTTP";
            view.Find<ElTextBox>().First(t => t.Placeholder == "请输入主机").Text = "127.0.0.1";
            view.Find<NumericUpDown>().First().Value = port;
        });
        ClickLater(Btn(view, "测试代理"));
        Assert.Contains("测试代理成功", AppHost.CloseMessageBox());
        // The last TextBlock in the view shows the IP that the proxy test returned.
        Assert.Equal("127.0.0.1", On(() => view.Find<TextBlock>().Last().Text));
        // Proxy settings are stored per user and per app ID.
        var stored = IocUtil.Instance.Resolve<TransApp.Core.Service.ISystemProxyService>().GetSystemProxy(TransApp.Utils.CurrentUserUtil.Instance.CurrentUser.userId, app.ID);
        Assert.Equal(("HTTP", "127.0.0.1", port, true), (stored.ProxyProtocol, stored.Host, stored.Port, stored.UseProxy));
        // 浏览器的代理设置
        Assert.Equal($"HTTP://127.0.0.1:{port}", ProxyServer());

        // 不应答的代理：测试失败
        AppHost.Ui(() => view.Find<NumericUpDown>().First().Value = FreePort());
        ClickLater(Btn(view, "测试代理"));
        Assert.Contains("测试代理失败", AppHost.CloseMessageBox());
    }

    [Fact]
    public void AutoReply_AddEditDeleteSwitchOn_ReplyOnKeyword()
    {
        var main = AppHost.NewUser(out _);
        var app = OpenApp(main);
        Side(main, "自动\r\n回复");
        var view = AppHost.WaitFor(() => main.Find<View.AutoReplyView>().FirstOrDefault(v => v.IsInitialized));
        var svc = IocUtil.Instance.Resolve<TransApp.Core.Service.IAutoReplyService>();
        // 开启（规则是全局的，先关掉）
        AppHost.Ui(() => { view.Find<ElSwitch>().First().IsChecked = false; view.Find<ElSwitch>().First().IsChecked = true; });
        Assert.True(svc.GetAutoReply().UseAutoReply);
        Assert.Contains(On(() => view.Find<TextBlock>().Select(t => t.Text).ToList()), t => t == "已开启");

        // 添加规则与关键词，编辑
        var list = On(() => view.Find<ListBox>().First());
        // The rule count before adding one is the baseline. Deleting the rule at the end must
        // bring the count back to it.
        var before = svc.GetAutoReply().Datas.Count;
        AppHost.Click(Btn(view, "添加自动回复"));
        // The new rule is the last list item once the list has grown by one.
        var rule = AppHost.WaitFor(() => list.ItemElements.Count == before + 1 ? list.ItemElements.Last() : null);
        AppHost.Click(On(() => rule.Find<FaButton>().First(b => (string)b.ToolTip == "添加关键词")));
        var keyword = "价格" + Guid.NewGuid().ToString("N")[..6];
        AppHost.Ui(() =>
        {
            AppHost.Named<ElTextBox>(rule, "notes").Text = "稍后报价";
            AppHost.Named<ElTextBox>(rule, "keyWord").Text = keyword;
            AppHost.Named<ElSwitch>(rule, "allEquals").IsChecked = true;
        });
        // The fields are stored as they are edited. The new rule is the last one, and UseGroup is
        // still false because it has not been switched on.
        var saved = svc.GetAutoReply().Datas.Last();
        Assert.Equal(("稍后报价", false, keyword, true), (saved.Notes, saved.UseGroup, saved.Datas.Single().KeyWord, saved.Datas.Single().AllEquals));

        // 收到的新消息命中关键词：回复内容经页面发到那个聊天；全词匹配要整条相等，群消息要开了群聊
        var browser = On(() => app.Find<View.MyWebBrowser>().First());
        // Passes an incoming message to the page handler GetMessageFromDB and returns the last
        // addAndSendMsgToChat script run. A message that gets no reply leaves an earlier script as
        // the last one, so the negative checks look for the chat name not being in it.
        string Reply(string id, string text, string chat, bool isGroup)
        {
            browser.InvokeJSFunction("GetMessageFromDB", id, text, chat, isGroup, false, false, false);
            lock (browser.ExecutedScripts) return browser.ExecutedScripts.LastOrDefault(s => s.StartsWith("window.TransApp.addAndSendMsgToChat("));
        }
        var id = Guid.NewGuid().ToString("N");
        // The expected script is escaped with JavaScriptEncoder.Default, so the comparison matches
        // the app's own escaping.
        Assert.Equal($"window.TransApp.addAndSendMsgToChat(\"Alice\",\"{System.Text.Encodings.Web.JavaScriptEncoder.Default.Encode("稍后报价")}\");", Reply(id + 1, keyword, "Alice", false));
        // With whole-word match on, a message that only contains the keyword gets no reply.
        Assert.DoesNotContain("Bob", Reply(id + 2, "请问" + keyword, "Bob", false));
        // A group message gets no reply while useGroup is off.
        Assert.DoesNotContain("Team", Reply(id + 3, keyword, "Team", true));
        AppHost.Ui(() => { AppHost.Named<ElSwitch>(rule, "useGroup").IsChecked = true; AppHost.Named<ElSwitch>(rule, "allEquals").IsChecked = false; });
        // With useGroup on and whole-word match off, a group message that contains the keyword
        // gets a reply.
        Assert.Contains("Team", Reply(id + 4, "请问" + keyword, "Team", true));

        // 删除关键词，再删除规则
        AppHost.Click(On(() => rule.Find<FaButton>().First(b => (string)b.ToolTip == "删除关键词")));
        // Deleting the keyword in the UI empties the stored rule's keyword list.
        Assert.Empty(svc.GetAutoReply().Datas.Last().Datas);
        AppHost.Click(On(() => rule.Find<FaButton>().First(b => (string)b.ToolTip == "删除规则")));
        Assert.Equal(before, svc.GetAutoReply().Datas.Count);
    }

    [Fact]
    public void GroupMessages_ImportPickAndTimedSend()
    {
        var main = AppHost.NewUser(out _);
        var app = OpenApp(main);
        Side(main, "群发\r\n消息");
        var view = AppHost.WaitFor(() => main.Find<View.GroupMessageView>().FirstOrDefault(v => v.IsInitialized));
        var vm = (ViewModel.GroupMessageVM)view.DataContext;
        var browser = On(() => app.Find<View.MyWebBrowser>().First());
        // Joins every script the browser has run, read under the list's own lock.
        string Scripts() { lock (browser.ExecutedScripts) return string.Join("\n", browser.ExecutedScripts); }

        // 模板：另存 WhatsApp 与 Telegram 的模板，读出来没有联系人（第一列由用户填写）
        AppHost.Click(AppHost.Named<ElButton>(view, "template"));
        var templates = Win<View.ImportContactsWindow>();
        foreach (var kind in new[] { "WhatsApp", "Telegram" })
        {
            var file = Path.Combine(TestHost.Dir, Guid.NewGuid() + ".xlsx");
            SaveFileDialog.NextResult = file;
            // Each template button is found by the TextBlock inside it that shows the platform
            // name.
            AppHost.Click(On(() => templates.Find<ElButton>().First(b => b.Find<TextBlock>().Any(t => t.Text == kind))));
            // The wait lasts until the file exists and is not empty, so the reader below does not
            // open a file that is still being written.
            AppHost.WaitFor(() => File.Exists(file) && new FileInfo(file).Length > 0 ? file : null);
            Assert.Empty(new TransApp.Core.Service.impl.ContractReader().WhatsAppReader(file));
        }
        AppHost.Ui(templates.Close);

        // Excel 导入：每个格子一个联系人
        OpenFileDialog.NextResult = new[] { Core.ContractReaderTests.WriteXlsx(new object[] { "+8613800000000" }, new object[] { "+8613900000000" }) };
        AppHost.Click(AppHost.Named<ElButton>(view, "importExcel"));
        // Each non-empty cell in the sheet becomes one contact, so two cells give two contacts.
        AppHost.WaitFor(() => vm.ImportContacts.Count == 2 ? "" : null);
        Assert.Equal("+8613800000000", On(() => vm.ImportContacts[0]));
        // 文字导入（中英文逗号）替换之前的
        AppHost.Ui(() => AppHost.Named<ElTextBox>(view, "inputContacts").Text = "alice,bob，carol");
        // The text is split on both the ASCII comma and the full-width comma. The three names then
        // replace the two contacts imported from Excel.
        AppHost.Click(AppHost.Named<ElButton>(view, "importInput"));
        Assert.Equal(new[] { "alice", "bob", "carol" }, On(() => AppHost.Named<ListBox>(view, "importContacts").Items.Cast<string>().ToArray()));
        // 获取账户的联系人：向页面要 allContacts
        AppHost.Click(AppHost.Named<ElButton>(view, "getContacts"));
        AppHost.WaitFor(() => Scripts().Contains("window.TransApp.allContacts();") ? "" : null);
        AppHost.Click(AppHost.Named<ElButton>(view, "selectAll"));
        // Select all moves the three listed contacts into selectedContacts.
        Assert.Equal(3, On(() => AppHost.Named<ListBox>(view, "selectedContacts").Items.Count));

        // 定时发送：内容与间隔来自输入框，逐个交给账户页面
        AppHost.Ui(() =>
        {
            AppHost.Named<ElTextBox>(view, "msgContent").Text = "新品上市";
            // Both send intervals are zero, so the sends follow one another without waiting.
            AppHost.Named<ElTextBox>(view, "startInterval").Text = "0";
            AppHost.Named<ElTextBox>(view, "endInterval").Text = "0";
        });
        AppHost.Click(AppHost.Named<ElButton>(view, "start"));
        // 发送完毕! is the last log line once every selected contact has been handed to the page.
        AppHost.WaitFor(() => vm.Logs.LastOrDefault() == "发送完毕!" ? "" : null);
        foreach (var who in new[] { "alice", "bob", "carol" })
            Assert.Contains($"window.TransApp.addAndSendMsgToChat(\"{who}\",\"{System.Text.Encodings.Web.JavaScriptEncoder.Default.Encode("新品上市")}\");", Scripts());
    }

    [Fact]
    public void Realtime_ConnectionFollowsSessionToken()
    {
        var main = AppHost.NewUser(out _);
        var user = TransApp.Utils.CurrentUserUtil.Instance.CurrentUser;
        // The status TextBlock is found by either of its two localized texts, because the
        // connection may or may not be up yet when the search starts.
        var status = AppHost.WaitFor(() => main.Find<TextBlock>().FirstOrDefault(t => t.Text == T.L(main, "加入安全加密链路，连接成功") || t.Text == T.L(main, "加入安全加密链路失败，连接中...")));
        AppHost.WaitFor(() => Globals.Instance.IsConnected && status.Text == T.L(main, "加入安全加密链路，连接成功") ? "" : null);
        // 令牌无效：服务器拒绝连接
        var token = user.AccessToken;
        // With a token the server cannot verify, the realtime WebSocket is refused. The test waits
        // for the disconnect and the failure text.
        user.AccessToken = "invalid";
        AppHost.WaitFor(() => !Globals.Instance.IsConnected && status.Text == T.L(main, "加入安全加密链路失败，连接中...") ? "" : null);
        // 令牌恢复：重新连上
        user.AccessToken = token;
        AppHost.WaitFor(() => Globals.Instance.IsConnected ? "" : null);
    }

    static string ProxyServer() => (string)((CPF.CefGlue.CefDictionaryValue)CPF.CefGlue.CefRequestContext.GetGlobalContext().Preferences["proxy"].Value).Values["server"];

    static int FreePort()
    {
        // Binding to port 0 makes the OS pick a free loopback port. Stopping the listener frees it
        // again, so nothing is listening there when the test uses it.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // 新用户在应用栏选 WhatsApp，点“添加账户”添加一个，再在账户列表里点开它
    static View.BaseApp OpenApp(View.MainWindow main)
    {
        var center = main.appCenterView;
        // Waits for the WhatsApp icon in the app bar, found through its view model's AppName.
        var wa = AppHost.WaitFor(() => main.Find<IconListBoxItemTemplate>().FirstOrDefault(i => (i.DataContext as ViewModel.AppItemVM)?.AppName == "WhatsApp"));
        AppHost.Ui(() => wa.RaiseEvent(new MouseButtonEventArgs(wa), nameof(UIElement.MouseDown)));
        // The add button is matched by its tooltip 添加 and must already be initialized before it is
        // clicked.
        AppHost.Click(AppHost.WaitFor(() => center.Find<ElButton>().FirstOrDefault(b => b.ToolTip as string == "添加" && b.IsInitialized)));
        // The first ElButton in the add-account window confirms adding the account.
        AppHost.Click(On(() => Win<View.AddChatWindow>().Find<ElButton>().First()));
        var entry = AppHost.WaitFor(() => center.Find<AppListItem>().FirstOrDefault());
        AppHost.Ui(() => entry.RaiseEvent(new MouseButtonEventArgs(entry), nameof(UIElement.MouseDown)));
        // Returns once the app center has made the opened account its current app.
        return AppHost.WaitFor(() => center.CurrentApp);
    }

    // 右侧竖条的按钮
    static void Side(View.MainWindow main, string content) =>
        AppHost.Click(AppHost.WaitFor(() => main.Find<TopIconButton>().FirstOrDefault(b => (b.Content as string) == T.L(main, content))));

    /// <summary>
    /// Matches the first ElButton whose Content is exactly this string; buttons with content that
    /// is not a string never match. Unlike Side, the text is not localized before comparing.
    /// </summary>
    static ElButton Btn(UIElement root, string content) => On(() => root.Find<ElButton>().First(b => (b.Content as string) == content));
}
