/*
 * Runs the whole TransApp UI end to end in one xUnit fact: it logs in a user, adds two Signal
 * accounts through the account center and registers each one, then covers messaging with
 * translation rewriting, settings, polls, disappearing messages, calls, group invites, mentions,
 * account deletion and logout. Every UI read and write goes to the CPF main thread through On or
 * AppHost.Ui. Every wait is a poll through AppHost.WaitFor, which ends once its lambda returns a
 * non-null value; that is why conditions are written as `? "" : null`. Controls are found by the
 * name of their bound source property or by their text, so renaming a view-model property breaks
 * these lookups. Later steps reuse messages, conversations, clients and overlays from earlier
 * ones, so the order of steps matters.
 */
using CPF;
using CPF.Controls;
using CPF.Input;
using CPF.Threading;
using System.Reflection;
using SignalCpf.Controls;
using SignalCpf.Controls.ViewModels;
using SignalCpf.Core.Models;
using TransApp.Controls;
using TransApp.View;
using TransApp.View.App;
using TransApp.ViewModel;
using Xunit;

namespace TransApp.Tests.AppTests;

// Signal 账户：从程序启动、登录 TransApp、加 Signal 账户、在它的页面上注册号码；两个账户互发消息，收到的带 TransApp 的译文行，发出的经发送拦截先翻译
public class SignalTests
{
    /// <summary>
    /// Runs the read synchronously on the main thread and returns its value, so view-model and
    /// element state is never read from the test thread directly.
    /// </summary>
    private static T On<T>(Func<T> read) => Dispatcher.MainThread.Invoke(read);

    /// <summary>
    /// Builds "139" plus a random value from 10000000 up to 99999999 (exclusive), for example
    /// 13912345678, so each run is likely to register a different national number.
    /// </summary>
    private static string NewNumber() => "139" + Random.Shared.Next(10000000, 99999999);

    // 账户中心“添加账户”选 Signal，点列表里的新账户打开它，返回它的 Signal 页面
    private static (BaseApp App, SignalAppMobileView View) AddSignal(MainWindow main, string name)
    {
        var center = main.appCenterView;
        // Takes the Signal entry that is not a group; First throws if the app list has no such
        // entry.
        var signal = Utils.CurrentAppUtil.Instance.AppList.First(a => a.AppType == enumAppType.Signal && !a.IsGroup);
        AppHost.Ui(() => ((MainWindowVM)main.DataContext).CurrentAppType = signal);
        // Takes a snapshot of the existing account IDs before adding, so the new account can be
        // found afterwards as the one whose ID is not in this list.
        var ids = AppHost.WaitFor(() => center.AppList.Select(a => a.ID).ToList());
        AppHost.Click(AppHost.WaitFor(() => center.Find<ElButton>().FirstOrDefault(b => (string)b.ToolTip == "添加" && b.IsInitialized)));
        var win = AppHost.WaitFor(() => Window.Windows.OfType<AddChatWindow>().FirstOrDefault());
        AppHost.Ui(() =>
        {
            var select = win.Find<ElSelect>().First();
            // Only an enabled type selector is changed; a disabled one keeps its current value.
            if (select.IsEnabled) select.SelectedValue = "Signal";
            win.Find<ElTextBox>().First().Text = name;
        });
        // The first ElButton in the dialog is treated as the confirm button.
        AppHost.Click(win.Find<ElButton>().First());
        var app = AppHost.WaitFor(() => center.AppList.FirstOrDefault(a => !ids.Contains(a.ID)));
        // 账户列表置顶时先放回左侧（同账户测试）
        if (!Utils.CurrentUserUtil.Instance.LandscapeMode)
        {
            var left = AppHost.WaitFor(() => center.Find<Border>().FirstOrDefault(x => (x.Child as TextBlock)?.Text == "列表\r\n置于\r\n左侧"));
            AppHost.Ui(() => left.RaiseEvent(new CPF.Input.MouseButtonEventArgs(left), nameof(UIElement.MouseUp)));
        }
        // AppListItemTop rows are skipped, so the row that gets clicked is the regular list item
        // bound to the new account.
        var item = AppHost.WaitFor(() => center.Find<AppListItem>().FirstOrDefault(x => x is not AppListItemTop && x.IsInitialized && x.DataContext == app));
        AppHost.Ui(() => item.RaiseEvent(new CPF.Input.MouseButtonEventArgs(item), nameof(UIElement.MouseDown)));
        // The Signal page is built inside the account's BaseApp, and the helper waits for that
        // build to finish.
        var view = AppHost.WaitFor(() => app.Find<SignalAppMobileView>().FirstOrDefault(v => v.IsInitialized));
        return (app, view);
    }

    private static MainViewModel Vm(SignalAppMobileView view) => On(() => (MainViewModel)view.DataContext);

    /// <summary>
    /// Waits for the first element of type T that has a binding whose source property is `path`.
    /// Lookups therefore follow view-model property names, not element names.
    /// </summary>
    private static T Bound<T>(UIElement root, string path) where T : UIElement =>
        AppHost.WaitFor(() => root.Find<T>().FirstOrDefault(e => e.Bindings.Cast<Binding>().Any(b => b.SourcePropertyName == path)));

    /// <summary>
    /// Matches only buttons whose Content is exactly this string. Buttons whose content is a
    /// TextBlock (such as "+", "⋮" and "📞") are clicked through explicit Content patterns instead.
    /// </summary>
    private static void Press(UIElement root, string content) =>
        AppHost.Click(AppHost.WaitFor(() => root.Find<Button>().FirstOrDefault(b => b.Content as string == content)));

    /// <summary>
    /// Returns the whole StatusText once it contains the expected fragment; this is how validation
    /// messages are checked.
    /// </summary>
    private static string Status(MainViewModel vm, string expected) =>
        AppHost.WaitFor(() => vm.StatusText.Contains(expected) ? vm.StatusText : null);

    // 注册页：国家选德国（+49），号码、下一步、服务器替身写下的验证码、完成
    private static void Register(SignalAppMobileView view, string national)
    {
        // The verification code is looked up for the full number, so with national "15201234567"
        // the code belongs to "+4915201234567".
        var vm = Vm(view);
        AppHost.Click(AppHost.WaitFor(() => view.Find<Button>().FirstOrDefault(b => b.Find<TextBlock>().Any(t => t.Text == "中国 +86"))));
        Press(view, "德国  +49");
        // Waits until the picker has closed and the label shows +49, so the number is typed only
        // after the country has switched.
        AppHost.WaitFor(() => !vm.IsCountryPickerOpen && vm.SelectedCountryLabel == "德国 +49" ? "" : null);
        AppHost.Ui(() => Bound<TextBox>(view, "RegisterNationalNumber").Text = national);
        Press(view, "下一步");
        AppHost.WaitFor(() => vm.IsShowingRegisterVerifyStep ? "" : null);
        var code = Signal.SignalStandIn.Code("+49" + national);
        AppHost.Ui(() => Bound<TextBox>(view, "RegisterVerificationCode").Text = code);
        Press(view, "完成");
        AppHost.WaitFor(() => vm.IsRegistered ? "" : null);
    }

    private static void Send(SignalAppMobileView view, string text)
    {
        AppHost.Ui(() => Bound<TextBox>(view, "ComposeText").Text = text);
        // The send button is found through its HasComposeText binding and is clicked only once it
        // is enabled, which happens after the text above is set.
        AppHost.Click(AppHost.WaitFor(() => view.Find<Button>().FirstOrDefault(b => b.Bindings.Cast<Binding>().Any(x => x.SourcePropertyName == "HasComposeText") && b.IsEnabled)));
    }

    private static SignalCpf.Client.SignalClient Client(MainViewModel vm) =>
        (SignalCpf.Client.SignalClient)typeof(MainViewModel).GetField("_client", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(vm)!;

    // 账户页（宿主）收到的按键
    private static void Key(BaseApp app, Keys key, InputModifiers modifiers = InputModifiers.None) =>
        AppHost.Ui(() => app.RaiseEvent(new KeyEventArgs(app, key, modifiers), nameof(UIElement.KeyDown)));

    // 消息历史文档里各条消息的行内元素（替身不排版，文档里的行内元素不进元素树）
    private static IEnumerable<UIElement> Items(SignalAppMobileView view) => view.Find<TextBox>().SelectMany(t => t.Document.Children.OfType<CPF.Documents.Block>())
        .SelectMany(l => l.Children.OfType<CPF.Documents.InlineUIContainer>()).Select(c => c.UIElement);

    // 一条消息的整条气泡（MessageListItem）：替身不排版，文档里的行内元素不进元素树，放进一个显示着的窗口里它才建出来（绑定、按钮）
    private static MessageListItem Bubble(SignalAppMobileView view, Func<MessageItemViewModel, bool> match)
    {
        // Polls until a bubble whose MessageItemViewModel satisfies `match` shows up in the
        // history documents.
        var item = AppHost.WaitFor(() => Items(view).OfType<MessageListItem>().FirstOrDefault(x => x.DataContext is MessageItemViewModel m && match(m)), 30);
        // Wraps the item in a new shown Window only if it is not yet initialized, so a second call
        // for the same bubble does not re-host it.
        AppHost.Ui(() => { if (!item.IsInitialized) new Window { Children = { item } }.Show(); });
        return item;
    }

    private static string Text(UIElement root, string path) => On(() => Bound<TextBlock>(root, path).Text);

    [Fact]
    public void SignalTabs_RegisterAndTalk_WithTranslation()
    {
        // Reading SignalStandIn.Url makes sure that type has been initialized before any account
        // is created.
        _ = Signal.SignalStandIn.Url;
        // 程序默认的 official profile（地址仍是替身）：群与邀请链接只在 official 类 profile 下开
        Environment.SetEnvironmentVariable("SIGNAL_SERVER_PROFILE", "official");
        // Must be set before NewUser. Each account's data ends up under
        // data/SignalCpf/instances/<account ID> in the test directory, which the database and WAL
        // checks below rely on.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(TestHost.Dir, "data")).FullName);
        var main = AppHost.NewUser(out _);

        // 第一个账户：注册/关联页；空号码与错误的验证码被拒
        var (appA, viewA) = AddSignal(main, "signal-a");
        var a = Vm(viewA);
        // A freshly added account opens on the phone step of registration, not on the chat.
        Assert.True(On(() => a.IsShowingRegisterPhoneStep && !a.IsShowingChat));
        Press(viewA, "下一步");
        Status(a, "请输入手机号码");
        var numberA = NewNumber();
        AppHost.Ui(() => Bound<TextBox>(viewA, "RegisterNationalNumber").Text = numberA);
        Press(viewA, "下一步");
        AppHost.WaitFor(() => a.IsShowingRegisterVerifyStep ? "" : null);
        // "000000" is not the code for this number, so pressing 完成 leaves IsRegistered false.
        AppHost.Ui(() => Bound<TextBox>(viewA, "RegisterVerificationCode").Text = "000000");
        Press(viewA, "完成");
        Status(a, "验证码不正确");
        Assert.False(On(() => a.IsRegistered));
        // Account A stays on the default country, so its code is looked up for "+86" plus the
        // national number.
        var code = Signal.SignalStandIn.Code("+86" + numberA);
        AppHost.Ui(() => Bound<TextBox>(viewA, "RegisterVerificationCode").Text = code);
        Press(viewA, "完成");
        AppHost.WaitFor(() => a.IsShowingChat ? "" : null);
        // The registered user reports its number in full form, with the +86 prefix.
        Assert.True(On(() => a.TryGetCurrentUser(out var user) && user.Number == "+86" + numberA));
        // 两人写第一条消息之前都起了名字
        Client(a).UpdateOwnProfileAsync("Anna Berg", "").GetAwaiter().GetResult();

        // 第二个账户：第二个标签页，自己的实例文件夹
        var (appB, viewB) = AddSignal(main, "signal-b");
        var b = Vm(viewB);
        // B gets "1520" plus seven random digits and is registered under +49 by Register.
        var numberB = "1520" + Random.Shared.Next(1000000, 9999999);
        Register(viewB, numberB);
        var avatar = Path.Combine(TestHost.Dir, "bruno.png");
        // Writes a blank 8×8 PNG that serves as B's avatar file.
        using (var png = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(8, 8)) SixLabors.ImageSharp.ImageExtensions.SaveAsPng(png, avatar);
        Client(b).UpdateOwnProfileAsync("Bruno Kahl", "", avatar).GetAwaiter().GetResult();
        var dataDir = Path.Combine(TestHost.Dir, "data", "SignalCpf", "instances");
        // Each account keeps its own signalcpf.db in a folder named after its app ID.
        Assert.True(File.Exists(Path.Combine(dataDir, appA.ID, "signalcpf.db")) && File.Exists(Path.Combine(dataDir, appB.ID, "signalcpf.db")));

        // A（+86）找 B（+49）：Ctrl+N 打开新会话浮层，粘贴的 UUID 在浮层里被拒；“+49 …”与 B 的 signal.me 链接都打开 B 的会话，Esc 回到列表
        var bAci = On(() => { b.TryGetCurrentUser(out var user); return user.ServiceId; });
        var newChatA = Bound<UIElement>(viewA, "IsNewChatOpen");
        // Three inputs in turn: the raw ServiceId, which must be rejected; "+49 " plus the number,
        // with a space; and a signal.me link.
        foreach (var text in new[] { bAci, "+49 " + numberB, "https://signal.me/#p/+49" + numberB })
        {
            Key(appA, Keys.N, InputModifiers.Control);
            AppHost.WaitFor(() => newChatA.Visibility == Visibility.Visible ? "" : null);
            AppHost.Ui(() => Bound<TextBox>(newChatA, "NewChatNumber").Text = text);
            Press(newChatA, "开始聊天");
            if (text == bAci)
            {
                // The error is shown inside the overlay, and `continue` skips the Escape because
                // no conversation was opened.
                AppHost.WaitFor(() => newChatA.Find<TextBlock>().FirstOrDefault(t => t.Text == "无法识别的手机号码"));
                continue;
            }
            // A successful lookup selects B's conversation and collapses the overlay.
            AppHost.WaitFor(() => a.SelectedConversation?.Id == bAci && newChatA.Visibility == Visibility.Collapsed ? "" : null, 30);
            // Escape clears the selection, so the next input starts again from the list.
            Key(appA, Keys.Escape);
            Assert.Null(On(() => a.SelectedConversation));
        }

        // B 在列表顶栏点“+”：空号码在浮层里被拒；填 A 的号码（带 +86：B 的区号是 +49）点“开始聊天”，A 的会话打开
        Assert.True(On(() => a.TryGetCurrentUser(out var user) && user.ServiceId.Length > 0));
        var aAci = On(() => { a.TryGetCurrentUser(out var user); return user.ServiceId; });
        AppHost.Click(AppHost.WaitFor(() => viewB.Find<Button>().FirstOrDefault(x => x.Content is TextBlock { Text: "+" })));
        var newChat = Bound<UIElement>(viewB, "IsNewChatOpen");
        // Checked without a wait: the overlay is already visible right after the click.
        Assert.Equal(Visibility.Visible, On(() => newChat.Visibility));
        Press(newChat, "开始聊天");
        AppHost.WaitFor(() => newChat.Find<TextBlock>().FirstOrDefault(t => t.Text == "请输入手机号码"));
        AppHost.Ui(() => Bound<TextBox>(newChat, "NewChatNumber").Text = "+86 " + numberA);
        Press(newChat, "开始聊天");
        AppHost.WaitFor(() => b.SelectedConversation?.Id == aAci && newChat.Visibility == Visibility.Collapsed ? "" : null, 30);
        Assert.Contains(On(() => b.FilteredConversations), c => c.Id == aAci);

        // B 给 A 发（新会话）：撰写框输入、点发送；TransApp 的发送拦截先把正文译成发送语言
        Send(viewB, "你好");
        // Waits for B's first outgoing message to leave Pending without ending up Failed.
        var sent = AppHost.WaitFor(() => b.Messages.FirstOrDefault(m => m.IsOutgoing && m.Status != MessageStatus.Pending && m.Status != MessageStatus.Failed), 60);
        // The send interception has added one bracketed segment before the original text, so the
        // stored body has the form "[…] 你好".
        Assert.Matches(@"^\[.*\] 你好$", sent.Body);

        // A：会话列表里出现 B，点开，线程里是 B 发来的正文，下面是 TransApp 线路的译文行
        // 已读：B 再发一条，A 的列表里这个会话有两条未读
        Send(viewB, "在吗");
        // A has not opened this conversation yet, so both of B's messages count as unread.
        AppHost.WaitFor(() => a.Conversations.FirstOrDefault(c => c.Id == bAci)?.UnreadCount == 2 ? "" : null, 30);
        var clientA = Client(a);
        // Turns EnterSendsMessage off through a `with` copy of the current settings before A
        // starts typing, so the Enter / Ctrl+Enter check below depends on it.
        clientA.UpdateSettingsAsync(clientA.GetSettingsAsync().GetAwaiter().GetResult() with { EnterSendsMessage = false }).GetAwaiter().GetResult();
        var row = AppHost.WaitFor(() => viewA.Find<ConversationListItem>().FirstOrDefault(r => r.IsInitialized && (r.DataContext as ConversationItemViewModel)?.Id == bAci));
        AppHost.Ui(() => row.RaiseEvent(new CPF.Input.MouseButtonEventArgs(row), nameof(UIElement.MouseDown)));
        // The incoming message is matched on B's already rewritten body, not on "你好".
        var got = AppHost.WaitFor(() => a.Messages.FirstOrDefault(m => !m.IsOutgoing && m.Body == sent.Body));
        // Waits past the "翻译中" placeholder. The final line holds two bracketed segments: one from
        // B's send interception and one from A's translation.
        var line = AppHost.WaitFor(() => got.HasProcessedLine && got.ProcessedLine != "翻译中" ? got.ProcessedLine : null, 30);
        Assert.Matches(@"^译文：\[.*\] \[.*\] 你好$", line);
        // 今天的消息在“今天”这一行下面
        AppHost.WaitFor(() => viewA.Find<TextBox>().SelectMany(t => t.Document.Children.OfType<CPF.Documents.Block>()).FirstOrDefault(l => l.Text == "今天"));
        // A 点开后 B 的两条都成已读
        AppHost.WaitFor(() => b.Messages.Count(m => m.IsOutgoing) == 2 && b.Messages.All(m => !m.IsOutgoing || m.Status == MessageStatus.Read) ? "" : null, 30);

        // A 回复（账户设置 EnterSendsMessage 已关）：撰写框里 Enter 不发送，Ctrl+Enter 发送；发送拦截改写正文，B 收到的是改写后的
        var composeA = Bound<TextBox>(viewA, "ComposeText");
        // Focus must be inside the compose box, otherwise the host-level Enter below is not
        // handled as compose input.
        AppHost.Ui(() => { composeA.Text = "谢谢"; composeA.IsKeyboardFocusWithin = true; });
        Key(appA, Keys.Enter);
        // A plain Enter left the text in place, so nothing was sent.
        Assert.Equal("谢谢", On(() => a.ComposeText));
        Key(appA, Keys.Enter, InputModifiers.Control);
        // This is A's only outgoing message so far, so the first non-pending one is the reply.
        var reply = AppHost.WaitFor(() => a.Messages.FirstOrDefault(m => m.IsOutgoing && m.Status != MessageStatus.Pending));
        Assert.Matches(@"^\[.*\] 谢谢$", reply.Body);
        var replyAtB = AppHost.WaitFor(() => b.Messages.FirstOrDefault(m => !m.IsOutgoing && m.Body == reply.Body), 30);
        // 打开着的线程里收到的消息不算未读
        AppHost.WaitFor(() => b.SelectedConversation is { UnreadCount: 0 } c && c.Preview.Contains("谢谢") ? "" : null, 30);

        // Ctrl+Shift+M 静音打开的会话；“⋮”：A 的会话设置里取消静音，限时消息设为 1 天（B 的会话设置也显示 1 天），屏蔽再解除
        UIElement Settings(SignalAppMobileView view)
        {
            // Opens the "⋮" chat settings and returns the overlay, so the Press calls that follow
            // stay within it.
            AppHost.Click(AppHost.WaitFor(() => view.Find<Button>().FirstOrDefault(x => x.Content is TextBlock { Text: "⋮" })));
            var overlay = Bound<UIElement>(view, "IsChatSettingsOpen");
            AppHost.WaitFor(() => overlay.Visibility == Visibility.Visible ? "" : null);
            return overlay;
        }
        Key(appA, Keys.M, InputModifiers.Control | InputModifiers.Shift);
        AppHost.WaitFor(() => a.SelectedConversation!.IsMuted ? "" : null);
        var settingsA = Settings(viewA);
        Press(settingsA, "取消静音通知");
        AppHost.WaitFor(() => !a.SelectedConversation!.IsMuted && settingsA.Find<Button>().Any(x => x.Content as string == "静音通知") ? "" : null);
        // The 1-day timer set by A also shows up in B's settings further below, so the change
        // reaches the peer.
        Press(settingsA, "1 天");
        AppHost.WaitFor(() => settingsA.Find<TextBlock>().FirstOrDefault(t => t.Text == "限时消息：1 天"));
        Press(settingsA, "屏蔽");
        // Press polls for its button, so this waits until "屏蔽" has turned into "解除屏蔽".
        Press(settingsA, "解除屏蔽");
        AppHost.WaitFor(() => !a.SelectedConversation!.IsBlocked && settingsA.Find<Button>().Any(x => x.Content as string == "屏蔽") ? "" : null);
        Press(settingsA, "完成");
        var settingsB = Settings(viewB);
        AppHost.WaitFor(() => settingsB.Find<TextBlock>().FirstOrDefault(t => t.Text == "限时消息：1 天"), 30);
        Press(settingsB, "完成");
        Assert.False(On(() => a.IsChatSettingsOpen || b.IsChatSettingsOpen));

        // “…”：A 在自己的回复旁点“…”（替身不排版，文档里的行内元素不进元素树：取它的 DataContext 做按下时做的事），
        // 菜单里“编辑”把正文放进撰写框，改后发送，B 看到改过的；再“…”→“删除”，B 看到已删除
        void Menu(SignalAppMobileView view, string id)
        {
            // Polls the inline elements until the bubble for this message ID exists, then asks its
            // view model for the menu.
            var actions = AppHost.WaitFor(() => Items(view).FirstOrDefault(h => (h?.DataContext as MessageItemViewModel)?.Id == id));
            AppHost.Ui(() => ((IMessageItemActions)actions.DataContext).RequestContextMenu());
        }
        var menu = Bound<UIElement>(viewA, "IsMessageMenuOpen");
        Menu(viewA, reply.Id);
        // For a text message the menu opens with "保存" hidden.
        Assert.Equal((Visibility.Visible, Visibility.Collapsed), On(() => (menu.Visibility, menu.Find<Button>().First(x => x.Content as string == "保存").Visibility)));
        Press(menu, "编辑");
        // Edit copies the stored body, prefix included, into the compose box and closes the menu.
        AppHost.WaitFor(() => a.ComposeText == reply.Body && menu.Visibility == Visibility.Collapsed ? "" : null);
        Send(viewA, "不客气");
        // B's existing message object is updated in place: the new text is rewritten again by the
        // interception and labelled as edited.
        AppHost.WaitFor(() => replyAtB.Body.EndsWith("] 不客气") && replyAtB.MetaLabel.Contains("已编辑") ? "" : null, 30);
        Menu(viewA, reply.Id);
        Press(menu, "删除");
        // On A's side the reply is either gone or marked deleted; both pass.
        AppHost.WaitFor(() => replyAtB.IsDeleted && a.Messages.All(m => m.Id != reply.Id || m.IsDeleted) ? "" : null, 30);
        // “复制”：B 发来的投票复制出问题，已删除的消息什么也不复制
        var clientB = Client(b);
        // B's client sends a poll straight into the conversation with A, bypassing the UI.
        clientB.SendPollCreateAsync(aAci, aAci, "午饭？", ["面", "饭"], false).GetAwaiter().GetResult();
        Menu(viewA, AppHost.WaitFor(() => a.Messages.FirstOrDefault(m => m.HasPoll), 30).Id);
        Press(menu, "复制");
        Assert.Equal("午饭？", On(() => Clipboard.GetData(DataFormat.Text)));
        // The clipboard is cleared so that the null read below proves that copying the deleted
        // message put nothing there.
        Clipboard.Clear();
        Menu(viewB, replyAtB.Id);
        Press(Bound<UIElement>(viewB, "IsMessageMenuOpen"), "复制");
        Assert.Null(On(() => Clipboard.GetData(DataFormat.Text)));
        // 投票：A 的气泡里是选项和票数；A 点第二项，B 的气泡里它有一票和票条；A 再点一次撤回
        var pollA = Bubble(viewA, m => m.HasPoll);
        var (optionA, optionB) = (Bound<TextBlock>(pollA, "PollOption1"), Bound<TextBlock>(Bubble(viewB, m => m.HasPoll), "PollOption1"));
        // Option labels are the option text, two spaces and the vote count.
        Assert.Equal(("面  0", "饭  0"), (Text(pollA, "PollOption0"), On(() => optionA.Text)));
        // Votes for the second option from A's bubble; clicking it again further below retracts
        // the vote.
        AppHost.Click(Bound<Button>(pollA, "ShowPollOption1"));
        var barB = Bound<Border>(Bubble(viewB, m => m.HasPoll), "PollBar1");
        // On B's side the vote count, a visible bar and a bar width above zero all have to appear.
        AppHost.WaitFor(() => optionB.Text == "饭  1" && barB.Visibility == Visibility.Visible && barB.Width.Value > 0 ? "" : null, 30);
        AppHost.WaitFor(() => optionA.Text == "饭  1" ? "" : null, 30);
        AppHost.Click(Bound<Button>(pollA, "ShowPollOption1"));
        AppHost.WaitFor(() => optionB.Text == "饭  0" && barB.Visibility == Visibility.Collapsed ? "" : null, 30);

        // 限时消息：A 把会话设成 10 秒，A 发一条、B 回一条，到时两边打开着的线程里都没有了
        AppHost.Ui(() => a.SetChatExpireTimerCommand.Execute(10));
        AppHost.WaitFor(() => b.SelectedConversation?.ExpireTimerSeconds == 10 ? "" : null, 30);
        Send(viewA, "限时");
        AppHost.WaitFor(() => b.Messages.FirstOrDefault(m => m.Body.EndsWith("限时")), 30);
        Send(viewB, "收到");
        AppHost.WaitFor(() => a.Messages.FirstOrDefault(m => m.Body.EndsWith("收到")), 30);
        // Both messages must disappear from both open threads.
        AppHost.WaitFor(() => a.Messages.Concat(b.Messages).All(m => !m.Body.EndsWith("限时") && !m.Body.EndsWith("收到")) ? "" : null, 30);
        // Resets the timer to 0 so that later messages in this conversation do not expire.
        AppHost.Ui(() => a.SetChatExpireTimerCommand.Execute(0));
        AppHost.WaitFor(() => b.SelectedConversation?.ExpireTimerSeconds == 0 ? "" : null, 30);

        // 通话：A 在线程顶栏点电话，B 的通话浮层显示来电，B 点接听，两边都在通话中；B 静音，A 挂断后两边的浮层收起
        AppHost.Click(AppHost.WaitFor(() => viewA.Find<Button>().FirstOrDefault(x => x.Content is TextBlock { Text: "📞" })));
        AppHost.WaitFor(() => b.IsCallIncoming ? "" : null, 30);
        Assert.Equal(Visibility.Visible, On(() => Bound<UIElement>(viewB, "IsCallOverlayVisible").Visibility));
        Assert.Equal("来电：语音通话", On(() => b.CallStatusLabel));
        Assert.True(On(() => a.IsInCall && a.IsCallOverlayVisible));
        Press(viewB, "接听");
        // 响铃先报给界面，引擎随后才收下 offer：按得太早时状态栏提示，仍在响铃，再按一次
        AppHost.WaitFor(() =>
        {
            if (b.IsCallIncoming && b.StatusText.Contains("RingRTC"))
            {
                // Clearing StatusText means a retry only happens after a fresh RingRTC hint
                // appears while the call is still ringing.
                b.StatusText = string.Empty;
                var accept = viewB.Find<Button>().First(x => x.Content as string == "接听");
                accept.RaiseEvent(new RoutedEventArgs(accept), nameof(Button.Click));
            }
            return b.IsInCall ? "" : null;
        }, 30);
        // Both sides must reach Connected in their own CallSession, not just show the overlay.
        AppHost.WaitFor(() => a.CallSession?.Phase == DirectCallPhase.Connected && b.CallSession?.Phase == DirectCallPhase.Connected ? "" : null, 60);
        Assert.Equal(("通话中", "通话中"), On(() => (a.CallStatusLabel, b.CallStatusLabel)));
        Press(viewB, "静音");
        AppHost.WaitFor(() => b.IsCallMuted && viewB.Find<Button>().Any(x => x.Content as string == "取消静音") ? "" : null);
        Press(viewA, "挂断");
        AppHost.WaitFor(() => !a.IsCallOverlayVisible && !b.IsCallOverlayVisible ? "" : null, 30);
        Assert.Equal(Visibility.Collapsed, On(() => Bound<UIElement>(viewB, "IsCallOverlayVisible").Visibility));
        // Hanging up also clears B's mute state.
        Assert.False(On(() => b.IsCallMuted));
        // 通话记录：A 在会话列表顶栏打开，列表里是这通拨出的语音通话
        AppHost.Click(AppHost.WaitFor(() => viewA.Find<Button>().FirstOrDefault(x => x.Content is TextBlock { Text: "🕒" })));
        var call = AppHost.WaitFor(() => viewA.Find<CallHistoryListItem>().Select(r => r.DataContext as CallHistoryItemViewModel).FirstOrDefault(r => r is not null), 30);
        Assert.Equal("拨出 · 语音通话", call.Preview);
        Press(viewA, "关闭");
        Assert.False(On(() => a.IsCallHistoryOpen));

        // 群邀请链接：A 建群、开邀请链接，发到和 B 的会话里；B 点消息里的链接，加入这个群，群会话列出并打开
        var group = clientA.CreateGroupConversationAsync("周末", []).GetAwaiter().GetResult();
        clientA.SetGroupInviteLinkAsync(group.Id, true, false).GetAwaiter().GetResult();
        var invite = clientA.GetGroupDetailsAsync(group.Id).GetAwaiter().GetResult().InviteLinkUrl!;
        Send(viewA, invite);
        var link = AppHost.WaitFor(() => Items(viewB).FirstOrDefault(x => x is MessageListItem && (x.DataContext as MessageItemViewModel)?.BodyLinkUrl == invite), 30);
        AppHost.Ui(() => ((IMessageItemActions)link.DataContext).OpenBodyLink()); // 链接按钮按下时做的事
        AppHost.WaitFor(() => b.SelectedConversation?.Id == group.Id && b.Conversations.Any(c => c.Id == group.Id) ? "" : null, 30);

        // 群里 B 打 "@Anna Berg …"：A 打开群，B 的气泡以 B 的名字开头、正文里是名字、下面有 A 的提及条；B 点自己气泡里的提及条，打开和 A 的会话
        Assert.True(SpinWait.SpinUntil(() => clientB.ListConversationMembersAsync(group.Id).GetAwaiter().GetResult().Any(m => m.ServiceId == aAci), 30000));
        Send(viewB, "@Anna Berg bis morgen");
        var groupRow = AppHost.WaitFor(() => viewA.Find<ConversationListItem>().FirstOrDefault(r => r.IsInitialized && (r.DataContext as ConversationItemViewModel)?.Id == group.Id), 30);
        AppHost.Ui(() => groupRow.RaiseEvent(new CPF.Input.MouseButtonEventArgs(groupRow), nameof(UIElement.MouseDown)));
        var mention = AppHost.WaitFor(() => a.Messages.FirstOrDefault(m => m.Body.EndsWith(" @Anna Berg bis morgen")), 30);
        // In A's group thread the rendered block starts with the sender's name, a line break and
        // then the body.
        AppHost.WaitFor(() => viewA.Find<TextBox>().SelectMany(t => t.Document.Children.OfType<CPF.Documents.Block>()).SelectMany(l => l.Children.OfType<CPF.Documents.InlineBlock>())
            .FirstOrDefault(x => x.Text.StartsWith("Bruno Kahl\n" + mention.Body)));
        Assert.Equal("@Anna Berg", Text(Bubble(viewA, m => m == mention), "MentionChip0Label"));
        // A 回复 B 的这条：引用块写着 B 的名字；B 在回复的气泡上点 ♡，A 的气泡写着是谁
        Menu(viewA, mention.Id);
        Press(menu, "回复");
        Send(viewA, "gern");
        var quoted = AppHost.WaitFor(() => a.Messages.FirstOrDefault(m => m.IsOutgoing && m.HasQuote && m.Status != MessageStatus.Pending), 30);
        Assert.Equal("Bruno Kahl", Text(Bubble(viewA, m => m == quoted), "QuoteAuthorLabel"));
        var heart = Bubble(viewB, m => m.HasQuote && !m.IsOutgoing);
        // The heart button shows the canonical form of "♡", so the glyph is compared after
        // EmojiImageLoader.CanonicalGlyph.
        AppHost.Click(AppHost.WaitFor(() => heart.Find<Button>().FirstOrDefault(x => x.Content is TextBlock { Text: var t } && t == EmojiImageLoader.CanonicalGlyph("♡"))));
        var authors = Bound<TextBlock>(Bubble(viewA, m => m == quoted), "ReactionAuthorsLabel");
        AppHost.WaitFor(() => authors.Text == "Bruno Kahl" ? "" : null, 30);
        var own = Bubble(viewB, m => m.IsOutgoing && m.Body.EndsWith(" @Anna Berg bis morgen"));
        // Clicking the mention chip in B's own bubble opens B's direct conversation with A.
        AppHost.Click(AppHost.WaitFor(() => own.Find<Button>().FirstOrDefault(x => x.Content is TextBlock { Text: "@Anna Berg" })));
        AppHost.WaitFor(() => b.SelectedConversation?.Id == aAci ? "" : null, 30);
        // A 转发 B 的这条：换到和 B 的会话，撰写框里是转发的正文
        Menu(viewA, mention.Id);
        Press(menu, "转发");
        // Forward keeps the body in the compose box when the conversation is switched.
        AppHost.Ui(() => a.SelectedConversation = a.Conversations.First(c => c.Id == bAci));
        AppHost.WaitFor(() => a.ComposeText == mention.Body ? "" : null);

        // 设置页（“我”，Ctrl+,）：B 的客户端设的名字与头像显示出来
        Key(appB, Keys.OemComma, InputModifiers.Control);
        var ownName = Bound<TextBlock>(viewB, "OwnProfileName");
        AppHost.WaitFor(() => b.IsShowingSettings && ownName.Text == "Bruno Kahl" ? "" : null);
        // The avatar picture has a source, so the avatar file set through the client was loaded.
        Assert.NotNull(On(() => Bound<Picture>(viewB, "OwnAvatarImage").Source));

        // 删除账户 B（确认“是”）：它的 Signal 客户端关掉（存储关上），A 再发的消息它收不到（A 那边停在“已发送”）
        var walB = Path.Combine(dataDir, appB.ID, "signalcpf.db-wal");
        // While B's store is open, its database has a WAL file; its disappearance after deletion
        // shows that the store has been closed.
        Assert.True(File.Exists(walB));
        var itemB = AppHost.WaitFor(() => main.appCenterView.Find<AppListItem>().FirstOrDefault(x => x is not AppListItemTop && x.IsInitialized && x.DataContext == appB));
        // BeginInvoke queues the click without waiting, leaving the test thread free to find and
        // answer the confirmation box.
        Dispatcher.MainThread.BeginInvoke(() => itemB.Find<FaButton>().First(x => x.ToolTip?.ToString() == "删除").RaiseEvent(new RoutedEventArgs(null), nameof(Button.Click)));
        var box = AppHost.WaitFor(() => Window.Windows.OfType<Controls.MessageBox.MessageBoxImpl>().FirstOrDefault());
        AppHost.Click(AppHost.WaitFor(() => box.Find<ElButton>().FirstOrDefault(x => (string)x.Content == "是")));
        AppHost.WaitFor(() => File.Exists(walB) ? null : "");
        Send(viewA, "还在吗");
        // A's message reaches Sent, and the two-second sleep gives any later status change time to
        // arrive before the assertion that it stays Sent.
        var late = AppHost.WaitFor(() => a.Messages.LastOrDefault(m => m.IsOutgoing && m.Body.EndsWith("还在吗") && m.Status == MessageStatus.Sent), 30);
        Thread.Sleep(2000);
        Assert.Equal(MessageStatus.Sent, On(() => late.Status));

        // 关闭（退出登录关掉主窗口）时各自的 Signal 客户端关闭：存储的连接都关上，WAL 文件随之收起
        AppHost.Ui(() => { foreach (var host in Window.Windows.Where(w => w.GetType() == typeof(Window))) host.Close(); });
        var wal = Path.Combine(dataDir, appA.ID, "signalcpf.db-wal");
        Assert.True(File.Exists(wal));
        AppHost.LogOut();
        // After logout A's WAL file goes away, showing that A's store was closed too.
        AppHost.WaitFor(() => File.Exists(wal) ? null : "");
    }
}
