/*
 * Exercises translation end to end through a WhatsApp account that OpenWhatsApp adds. Settings
 * made in the side panels must be saved through ITranslateService and also pushed into the
 * embedded page as script calls, which Scripts reads back. Js stands in for the page calling the
 * app. Its results are checked against returned strings, stored history, quota counters and the
 * browser log. UI changes go through AppHost.Ui, and anything that completes later is awaited with
 * AppHost.WaitFor.
 */
using CPF;
using CPF.Controls;
using TransApp.Controls;
using TransApp.View;
using TransApp.ViewModel;
using Xunit;

namespace TransApp.Tests.AppTests;

// 翻译：翻译设置（全局/联系人）、收发消息翻译、AI 翻译
public class TranslationTests
{
    // 新用户加一个 WhatsApp 账户（添加账户窗口），返回主窗口与打开的账户
    private static (MainWindow main, BaseApp app, BaseAppVM vm) OpenWhatsApp(MainWindow main = null)
    {
        // When main is null a fresh user is created. Passing an existing window lets a caller open
        // panels before the account exists.
        main ??= AppHost.NewUser(out _);
        var center = main.appCenterView;
        var vm = (MainWindowVM)main.DataContext;
        // Picks the non-group WhatsApp entry; First throws if the app list has none.
        var wa = Utils.CurrentAppUtil.Instance.AppList.First(a => a.AppType == enumAppType.WhatsApp && !a.IsGroup);
        AppHost.Ui(() => vm.CurrentAppType = wa);
        // The add button is matched by tooltip and only once initialized, so the click does not
        // reach a control still being built.
        AppHost.Click(AppHost.WaitFor(() => center.Find<ElButton>().FirstOrDefault(b => b.ToolTip as string == "添加" && b.IsInitialized)));
        var add = AppHost.WaitFor(() => Window.Windows.OfType<AddChatWindow>().FirstOrDefault());
        AppHost.Click(AppHost.Named<ElButton>(add, null));
        // The newly added account is taken as the last entry of the center's list.
        var app = AppHost.WaitFor(() => center.AppList.LastOrDefault());
        // 再点左侧的 WhatsApp：账户中心打开第一个账户
        AppHost.Ui(() => { vm.CurrentAppType = null; vm.CurrentAppType = wa; });
        // Blocks until the account center reports a current account VM; the tests read and write
        // settings against that VM's ID.
        AppHost.WaitFor(() => center.CurrentAppVM);
        return (main, app, center.CurrentAppVM);
    }

    /// <summary>
    /// Each BaseApp hosts the browser found in its tree, and every script and log assertion goes
    /// through it.
    /// </summary>
    private static MyWebBrowser Browser(BaseApp app) => AppHost.WaitFor(() => app.Find<MyWebBrowser>().FirstOrDefault());

    private static string Scripts(BaseApp app)
    {
        var b = Browser(app);
        // Joins under the list's own lock so the snapshot is not taken mid-append, with one
        // executed script per line.
        lock (b.ExecutedScripts) return string.Join("\n", b.ExecutedScripts);
    }

    /// <summary>
    /// Polls until a descendant of root satisfies match, so controls that appear late are still
    /// found.
    /// </summary>
    private static T Find<T>(UIElement root, Func<T, bool> match) where T : UIElement =>
        AppHost.WaitFor(() => root.Find<T>().FirstOrDefault(match));

    // 右侧竖条的按钮（按图标）
    private static void Side(MainWindow main, string icon) =>
        AppHost.Click(Find<TopIconButton>(main, b => b.Text == icon));

    /// <summary>
    /// Resolved from the app's container on each access, so assertions read what the app saved.
    /// </summary>
    private static global::TransApp.Core.Service.ITranslateService Service => global::TransApp.Core.Utils.IocUtil.Instance.Resolve<global::TransApp.Core.Service.ITranslateService>();

    [Fact]
    public void Settings_GlobalAndContact_ReachTheApp()
    {
        // 还没有账户时先打开翻译设置，再加账户：设置面板跟到这个账户
        var main = AppHost.NewUser(out _);
        // Opens the translation settings before any account exists; the settings made below must
        // still reach the account added afterwards.
        Side(main, "\uf0ae");
        var view = Find<TranslationSettingsView>(main, v => v.IsInitialized);
        var (_, app, vm) = OpenWhatsApp(main);
        // 全局：字体颜色、大小、发送语言 -> 存下并送到页面
        AppHost.Ui(() => Find<RadioButton>(view, r => (r.Content as string) == "红色").IsChecked = true);
        AppHost.Ui(() => Find<RadioButton>(view, r => (r.Content as string) == "大").IsChecked = true);
        // Selects are addressed by position. Index 5 is the global send language, and index 4
        // (used in the next test) is the receive language, so reordering the panel breaks these
        // lookups.
        AppHost.Ui(() => view.Find<ElSelect>().ElementAt(5).SelectedValue = "日语");
        var global = Service.GetGlobelTranslateSetting(vm.ID);
        // Red is stored as #F56C6C and the large size as 18, the same values the scripts below
        // must carry.
        Assert.Equal(("#F56C6C", 18, "日语"), (global.FontColor, global.FontSize, global.SendLangTarget));
        var js = Scripts(app);
        Assert.Contains("updateOutgoingTextColor('#F56C6C')", js);
        Assert.Contains("updateOutgoingTextFontSize('18px')", js);
        Assert.Contains("window.TransApp.OnPlaceholderChanged();", js);
        Assert.Equal("日语", vm.SendLangTarget);

        // 页面报告当前联系人；为他新建个性化翻译，改发送语言，再删除
        AppHost.Ui(() => Browser(app).InvokeJSFunction("TransAppCurrentInfo", "Alice"));
        AppHost.Click(Find<ElButton>(view, b => (b.Content as string) == "新建个性化翻译"));
        // Creating the per-contact setting must save it at once, before any field is edited.
        Assert.True(Service.ExistingUserSetting(vm.ID, "Alice"));
        // Index 2 is the per-contact send language once the contact section is present.
        AppHost.Ui(() => view.Find<ElSelect>().ElementAt(2).SelectedValue = "英语");
        Assert.Equal("英语", Service.GetTranslateSetting(vm.ID, "Alice").SendLangTarget);
        Assert.Contains("setUserSetting(\"Alice\",'SendLangTarget','英语')", Scripts(app));
        AppHost.Click(Find<ElButton>(view, b => (b.Content as string) == "删除翻译设置"));
        Assert.False(Service.ExistingUserSetting(vm.ID, "Alice"));
        // With Alice's setting deleted, the account falls back to the global send language chosen
        // earlier.
        Assert.Equal("日语", vm.SendLangTarget);
    }

    // 页面调用 C# 的 [JSFunction]（像 CEF 一样不在 UI 线程上）
    private static object Js(BaseApp app, string name, params object[] args) => Browser(app).InvokeJSFunction(name, args);

    [Fact]
    public void Messages_TranslatedByRoute_CachedAndSentAfterConfirm()
    {
        var (main, app, vm) = OpenWhatsApp();
        Side(main, "\uf0ae");
        var view = Find<TranslationSettingsView>(main, v => v.IsInitialized);
        // Sets receive to English and send to Japanese. The expected strings put the target
        // language in brackets before the text.
        AppHost.Ui(() => { view.Find<ElSelect>().ElementAt(4).SelectedValue = "英语"; view.Find<ElSelect>().ElementAt(5).SelectedValue = "日语"; });

        // 收到的消息：按线路翻译，写入历史；同一消息再来时取历史（改了语言也不再翻）
        var user = Utils.CurrentUserUtil.Instance;
        // Remaining characters before the first translation. "你好" has two characters, so the count
        // must fall to left - 2.
        var left = user.AvailableChar;
        Assert.Equal("译文：[英语] 你好", Js(app, "GetMessageFromDB", "m1", "你好", "Alice", false, false, false, false));
        // 用量：可用字符按原文扣减并存下，主页重新载入后今日消耗与剩余跟着变
        Assert.Equal(left - 2, user.AvailableChar);
        var home = (MainWindowVM)main.DataContext;
        // Reloads the home VM up to 50 times, 100 ms apart, until today's usage reads "2"; both
        // figures are strings.
        for (var i = 0; i < 50 && home.todayChar != "2"; i++) { home.Init().Wait(); Thread.Sleep(100); }
        Assert.Equal(("2", (left - 2).ToString()), (home.todayChar, home.useChar));
        // History is keyed by the message id m1 and records the automatic route.
        var history = Service.GetTranslateHistory(vm.ID, "m1");
        Assert.Equal(("你好", "[英语] 你好", "自动"), (history.Message, history.TranslatedText, history.TranslationRoute));
        AppHost.Ui(() => view.Find<ElSelect>().ElementAt(4).SelectedValue = "法语");
        // Same id after switching the receive language to French: the cached English result comes
        // back and nothing is translated again.
        Assert.Equal("译文：[英语] 你好", Js(app, "GetMessageFromDB", "m1", "你好", "Alice", false, false, false, false));
        // The prefixed variant takes no id, so the new receive language applies.
        Assert.Equal("译文：[法语] 再见", Js(app, "TransApp_GetMessageFromDB", "再见", "Alice", false, false, false, false));
        // The first flag set to true marks a group chat, which gets a no-translation notice
        // instead of a translation.
        Assert.Equal("群消息不翻译", Js(app, "TransApp_GetMessageFromDB", "大家好", "Team", true, false, false, false));

        // 发出的消息：输入框里的中文译成发送语言；发出后显示原文
        Assert.Equal("[日语] 早上好", Js(app, "TranslateHackMessage", "早上好"));
        // With the third flag set, the Japanese text just sent maps back to its Chinese original.
        Assert.Equal("原文：早上好", Js(app, "TransApp_GetMessageFromDB", "[日语] 早上好", "Alice", false, false, true, false));
        // TranslateBack targets the receive language, which is now French.
        Assert.Equal("[法语] Hello", Js(app, "TranslateBack", "Hello"));

        // 发送前确认：各引擎的译文，点“发送”送进网页
        Js(app, "SendAfterConfirmationPopup", "谢谢");
        var confirm = AppHost.WaitFor(() => Window.Windows.OfType<SendAfterConfirmTrans>().FirstOrDefault());
        // 一条线路都不勾：提示后“翻译”按钮仍在
        var routes = AppHost.WaitFor(() => confirm.Find<CheckBox>().ToList());
        AppHost.Ui(() => routes.ForEach(c => c.IsChecked = false));
        var translate = Find<ElButton>(confirm, b => (b.Content as string) == "翻译");
        // Queued rather than clicked through AppHost.Click because the handler raises a blocking
        // message box, which the next line closes.
        CPF.Threading.Dispatcher.MainThread.BeginInvoke(() => translate.RaiseEvent(new RoutedEventArgs(translate), nameof(Button.Click)));
        Assert.Contains("请先勾选翻译线路", AppHost.CloseMessageBox());
        // Read on the UI thread: the translate button must stay visible after the refusal.
        Assert.Equal(Visibility.Visible, CPF.Threading.Dispatcher.MainThread.Invoke(() => translate.Visibility));
        AppHost.Ui(() => routes.ForEach(c => c.IsChecked = true));
        AppHost.Click(translate);
        var deepl = AppHost.Named<TextBox>(confirm, "DeepLText");
        // Waits until the Gemini box has text before both engines' results are compared.
        AppHost.WaitFor(() => AppHost.Named<TextBox>(confirm, "GeminiText").Text);
        Assert.Equal(("[日语] 谢谢", "[日语] 谢谢"), (deepl.Text, AppHost.Named<TextBox>(confirm, "GeminiText").Text));
        // The send button is looked up inside the DeepL box's parent, so the DeepL result is the
        // one sent.
        AppHost.Click(Find<ElButton>(deepl.Parent, b => (b.Content as string) == "发送"));
        // The lambda yields non-null only once the send script has run; every WaitFor on a
        // condition in these tests uses this form.
        AppHost.WaitFor(() => Scripts(app).Contains("window.TransApp.SendWebMessage();") ? "" : null);
        Assert.Contains("paste:[日语] 谢谢", Browser(app).Log);
        // The confirmed text reaches the page as a JSON string literal, so quotes or newlines in
        // it stay escaped.
        Assert.Contains("window.TransApp.ConfirmationMessage=" + System.Text.Json.JsonSerializer.Serialize("[日语] 谢谢") + ";", Scripts(app));
    }

    [Fact]
    public void BottomBar_FirstPressTranslatesIntoPage_SecondSends()
    {
        var (main, app, vm) = OpenWhatsApp();
        var center = main.appCenterView;
        // Bob becomes the current contact, so the bar's language choice is saved as his
        // per-contact setting.
        Js(app, "TransAppCurrentInfo", "Bob");
        AppHost.Ui(() => Find<ComboBox>(center, c => (c.ToolTip as string) == "对方语言").SelectedValue = "德语");
        AppHost.Ui(() => Find<ElSelect>(center, c => (c.ToolTip as string) == "翻译模型").SelectedValue = "DeepL");
        Assert.Equal("德语", Service.GetTranslateSetting(vm.ID, "Bob").SendLangTarget);
        var input = AppHost.Named<ElTextBox>(center, "msgInput");
        var send = AppHost.Named<Button>(center, "send");
        AppHost.Ui(() => input.Text = "你好");
        // The first press translates into the page and switches to send mode instead of sending.
        AppHost.Click(send);
        AppHost.WaitFor(() => center.IsSendMode ? "" : null);
        Assert.Contains("paste:[德语] 你好", Browser(app).Log);
        Assert.Equal("回车直接发送", send.Content);
        // The history key is the hash of the target language followed by the original text, here
        // "德语" + "你好".
        var history = Service.GetTranslateHistory(vm.ID, Globals.Instance.GenerateHash("德语你好"));
        Assert.Equal(("[德语] 你好", "DeepL"), (history.TranslatedText, history.TranslationRoute));

        // The second press sends. Afterwards send mode ends and the input is cleared.
        AppHost.Click(send);
        AppHost.WaitFor(() => Scripts(app).Contains("window.TransApp.SendWebMessage();") ? "" : null);
        AppHost.WaitFor(() => !center.IsSendMode && input.Text == "" ? "" : null);

        // 按住说话：麦克风替身只有静音，松开后识别为空，输入框仍空，不翻译
        var audio = AppHost.Named<Button>(center, "audio");
        // Old text goes in first so the test can see recognition replace it with an empty result.
        AppHost.Ui(() => { input.Text = "旧的"; audio.RaiseEvent(new CPF.Input.MouseButtonEventArgs(audio), "MouseDown"); });
        Thread.Sleep(300);
        AppHost.Ui(() => audio.RaiseEvent(new CPF.Input.MouseButtonEventArgs(audio), "MouseUp"));
        AppHost.WaitFor(() => input.Text == "" ? "" : null);
        // An empty recognition must not enter send mode.
        Assert.False(center.IsSendMode);
    }

    [Fact]
    public void Rules_ChineseBlocked_NoCharQuota_NoAiQuota()
    {
        var (main, app, vm) = OpenWhatsApp();
        Side(main, "\uf0ae");
        var view = Find<TranslationSettingsView>(main, v => v.IsInitialized);
        // 全局“拦截中文”：页面问到 true，被拦截的文字显示在 ErrorPopup
        AppHost.Ui(() => view.Find<ElSwitch>().ElementAt(11).IsChecked = true);
        Assert.Contains("setGlobalSettings({ SendInterceptChinese: true })", Scripts(app));
        // Js returns object, so the page-side answer is cast to bool.
        Assert.True((bool)Js(app, "TransApp_SendInterceptChinese"));
        Js(app, "ForbidChineseInfo", "你好");
        var popup = AppHost.WaitFor(() => Window.Windows.OfType<ErrorPopup>().FirstOrDefault());
        Assert.Equal("你好", popup.Text);
        AppHost.Click(Find<ElButton>(popup, b => (b.Content as string) == "关闭"));
        // Closing must remove the popup from the window list.
        Assert.DoesNotContain(popup, Window.Windows);

        // 可用字符不足：提醒购买套餐
        var user = Utils.CurrentUserUtil.Instance;
        // Asks for one character more than is available. The call runs on a pool thread so the
        // test thread stays free to close the message box it raises, and only then waits for the
        // call.
        var send = Task.Run(() => Js(app, "TranslateHackMessage", new string('a', user.AvailableChar + 1)));
        Assert.Contains("可用字符不足", AppHost.CloseMessageBox());
        send.Wait();

        // AI 可用量不足：底栏不翻译
        var center = main.appCenterView;
        var ai = user.AiChar;
        // A negative AI balance must block bottom-bar translation. ai keeps the old balance so it
        // can be restored on the shared user object.
        AppHost.Ui(() => { user.AiChar = -1; AppHost.Named<ElTextBox>(center, "msgInput").Text = "你好"; });
        var button = AppHost.Named<Button>(center, "send");
        // Queued for the same reason as the translate click above: the refusal is a blocking
        // message box.
        CPF.Threading.Dispatcher.MainThread.BeginInvoke(() => button.RaiseEvent(new RoutedEventArgs(button), nameof(Button.Click)));
        Assert.Contains("AI可用量不足", AppHost.CloseMessageBox());
        AppHost.Ui(() => user.AiChar = ai);
        // The refused press must leave send mode off.
        Assert.False(center.IsSendMode);
    }

    [Fact]
    public void AiPanel_SettingsPerContact_StreamedReply()
    {
        var (main, app, vm) = OpenWhatsApp();
        // Carol is made current before the panel opens, so AI settings and history are stored
        // under her.
        Js(app, "TransAppCurrentInfo", "Carol");
        Side(main, "\uf4fb");
        var view = Find<AITransView>(main, v => v.IsInitialized);
        // A positive AI balance is required, otherwise the send below would be refused.
        Assert.True(Utils.CurrentUserUtil.Instance.AiChar > 0);
        AppHost.Ui(() => Find<ElSwitch>(view, s => (s.ToolTip as string) == "打开AI翻译，将关闭常规翻译通道").IsChecked = true);
        var ai = IocResolve<global::TransApp.Core.Service.IAITransServices>();
        // Turning AI on is stored per account and per contact.
        Assert.True(ai.GetAITrans(vm.ID, "Carol").AITranslateReceive);
        Assert.Contains("setGlobalSettings({ OpenAITranslate: true })", Scripts(app));

        // 输入后发送：流式回答显示在历史区并存下（每个联系人一份），AI 可用量按发送与回答的字数扣减
        var tokens = Utils.CurrentUserUtil.Instance.AiChar;
        AppHost.Ui(() => AppHost.Named<TextBox>(view, "msgInput").Text = "你好");
        AppHost.Click(AppHost.Named<Button>(view, "send"));
        // The property pattern turns an empty list into null, so WaitFor keeps polling until an
        // assistant item is stored.
        var items = AppHost.WaitFor(() => ai.GetAITransItems(vm.ID, "Carol").Where(i => i.role == "assistant").ToList() is { Count: > 0 } l ? l : null);
        Assert.Contains("你好", items[0].content);
        Assert.Contains(ai.GetAITransItems(vm.ID, "Carol"), i => i.role == "user" && i.content == "你好");
        // At least a question block and an answer block must be rendered in the history box.
        Assert.True(AppHost.Named<TextBox>(view, "chatContent").Document.Children.Count >= 2);
        var profiles = IocResolve<global::TransApp.SupabaseClient.Service.IUserProfilesService>();
        AppHost.WaitFor(() => Utils.CurrentUserUtil.Instance.AiChar < tokens ? "" : null);
        // The local balance must equal available_token on the server-side profile.
        Assert.Equal(Utils.CurrentUserUtil.Instance.AiChar, profiles.UserProfilesModelById(Utils.CurrentUserUtil.Instance.CurrentUser.userId).Result.available_token);

        // 页面上点“AI 回复”：底栏用所选回复模型问网关，进入发送模式并记入历史
        var center = main.appCenterView;
        AppHost.Ui(() => Find<ElSelect>(center, c => (c.ToolTip as string) == "回复模型").SelectedValue = "gemini");
        Js(app, "TransApp_AIReply", "How are you?", "");
        AppHost.WaitFor(() => center.IsSendMode ? "" : null);
        // The reply's history entry is looked up under the hash of the current send language and
        // must record the gemini route.
        Assert.Equal("gemini", Service.GetTranslateHistory(vm.ID, Globals.Instance.GenerateHash(vm.SendLangTarget)).TranslationRoute);
    }

    /// <summary>
    /// Generic resolve from the app's container, used for the AI and profile services.
    /// </summary>
    private static T IocResolve<T>() => global::TransApp.Core.Utils.IocUtil.Instance.Resolve<T>();
}
