/*
 * A CPF control that hosts one embedded CEF browser page and connects it to a BaseAppVM view
 * model. InitializeComponent creates the MyWebBrowser child. On creation it applies any proxy
 * saved for this user and ID, then navigates to WebUrl. When a load ends or the address changes to
 * a URL that equalsUrl accepts, JSInvoke injects the TransApp script, global and per-user
 * settings, CoreJs and WelvoTecJs, and then starts the page timer. Other methods call
 * window.TransApp functions on the page. They enter text by pasting it from the system clipboard,
 * saving the clipboard's previous contents and restoring them afterwards. Several methods check
 * webBrowser for null, but others assume OnInitialized has already set it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using CPF;
using CPF.CefGlue;
using CPF.Controls;
using CPF.Styling;
using Newtonsoft.Json;
using TransApp.Core;
using TransApp.Utils;
using TransApp.ViewModel;

namespace TransApp.View
{
    internal class BaseApp : CPF.Controls.Control
    {
        /// <summary>
        /// Null until OnInitialized finds the child named "webBrowser". CloseBrowser disposes the
        /// browser but does not clear this field, which is why CloseBrowser also checks IsDisposed.
        /// </summary>
        protected MyWebBrowser webBrowser;
        public BaseApp(string ID)
        {
            // Setting ID runs SyncViewModelId. The same ID is also given to the child browser and
            // used as the key for the saved proxy lookup.
            this.ID = ID;
        }

        /// <summary>
        /// Stored through GetValue/SetValue rather than a field, so the PropertyChanged handler on
        /// SyncViewModelId fires when it changes.
        /// </summary>
        public string ID
        {
            get { return this.GetValue<string>(nameof(ID)); }
            set { this.SetValue(value, nameof(ID)); }
        }

        public string AppName
        {
            get { return this.GetValue<string>(nameof(AppName)); }
            set { this.SetValue(value, nameof(AppName)); }
        }
        [Computed(nameof(AppName))]
        public string ShortName
        {
            // Recomputed whenever AppName changes. A null name gives "", names shorter than 4
            // characters are returned whole, and longer names give their last three characters,
            // e.g. "Telegram" gives "ram" and "Line" gives "ine".
            get
            {
                if (this.AppName == null)
                    return "";
                if (this.AppName.Length < 4)
                    return this.AppName;

                return this.AppName.Substring(this.AppName.Length - 3, 3);
            }

        }
        public enumAppType AppType
        {
            get { return this.GetValue<enumAppType>(nameof(AppType)); }
            set { this.SetValue(value, nameof(AppType)); }
        }
        [Computed(nameof(AppType))]
        public string AppImage
        {
            // Recomputed whenever AppType changes; the image path comes from CurrentAppUtil for
            // that type.
            get { return Utils.CurrentAppUtil.GetImage(this.AppType); }
        }
        /// <summary>
        /// Defaults to false. GetCurrentUserName sets it to true once the page returns a name that
        /// does not contain "error".
        /// </summary>
        [PropertyMetadata(false)]
        public bool FinishLoadedApp
        {
            get { return this.GetValue<bool>(nameof(FinishLoadedApp)); }
            set { this.SetValue(value, nameof(FinishLoadedApp)); }
        }

        public string CurrentUser
        {
            get { return this.GetValue<string>(nameof(CurrentUser)); }
            set { this.SetValue(value, nameof(CurrentUser)); }
        }
        /// <summary>
        /// Written by getUnreadMessageCount from the page's answer.
        /// </summary>
        public int UnreadMessageCount
        {
            get { return this.GetValue<int>(nameof(UnreadMessageCount)); }
            set { this.SetValue(value, nameof(UnreadMessageCount)); }
        }

        public string ProxyIP
        {
            get { return this.GetValue<string>(nameof(ProxyIP)); }
            set { this.SetValue(value, nameof(ProxyIP)); }
        }

        public string WebUrl
        {
            get { return this.GetValue<string>(nameof(WebUrl)); }
            set { this.SetValue(value, nameof(WebUrl)); }
        }

        public string CoreJs
        {
            get { return this.GetValue<string>(nameof(CoreJs)); }
            set { this.SetValue(value, nameof(CoreJs)); }
        }
        public string WelvoTecJs
        {
            get { return this.GetValue<string>(nameof(WelvoTecJs)); }
            set { this.SetValue(value, nameof(WelvoTecJs)); }
        }
        public string AppPath 
        {
            get
            {
                // Builds solution directory / assembly name / Resources / App, e.g. a solution
                // folder plus "TransApp/Resources/App".
                return Path.Combine(VisualStudioProviderUtil.TryGetSolutionDirectoryInfo().FullName,
                   typeof(BaseApp).Assembly.GetName().Name,
                   "Resources","App" );
            }
        }

        /// <summary>
        /// The Created handler sets the proxy before assigning Url, so the first request already
        /// uses it. Both LoadEnd and AddressChange can call JSInvoke for the same matching URL. The
        /// injection can therefore run more than once for one page, re-running all injected scripts
        /// each time.
        /// </summary>
        protected override void InitializeComponent()
        {
            Width = "100%";
            Height = "100%";
            Background = null;
            Children.Add<MyWebBrowser>(new MyWebBrowser
            {
                ID = this.ID,
                Width = "100%",
                Height = "100%",
                PresenterFor = this,
                Name = "webBrowser",
                Commands =
                {
                    { "Created",new Action<CpfObject,object>((s,e)=>{
                        // 此账户保存的代理
                        var proxy = new Core.Service.SystemProxyService().GetSystemProxy(CurrentUserUtil.Instance.CurrentUser?.userId, ID);
                        if (proxy != null)
                            SetProxy(proxy.UseProxy, $"{proxy.ProxyProtocol}://{proxy.Host}:{proxy.Port}", proxy.UserName, proxy.Password);
                        webBrowser.Url = this.WebUrl;
                    })},
                    {"LoadEnd",new Action<CpfObject,object>((s,e)=>{
                        var url = (e as CPF.CefGlue.LoadEndEventArgs).Frame.Url;
                        if(url!=null && equalsUrl(url))
                        {
                            JSInvoke();
                        }

                    })},{"AddressChange",new Action<CpfObject,object>((s,e)=>{
                        var v=e as CPF.CefGlue.AddressChangeEventArgs;
                        if (equalsUrl(v.Url))
                        {
                            JSInvoke();
                        }
                    })}
                }
            });
        }
        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Must run after InitializeComponent has added the presenter; until then webBrowser is
            // null.
            webBrowser = base.FindPresenterByName<MyWebBrowser>("webBrowser");
        }
        /// <summary>
        /// An exact, case-sensitive string comparison. A trailing slash, fragment or query
        /// difference makes it false, and JSInvoke is then not triggered.
        /// </summary>
        public virtual bool equalsUrl(string url)
        {
            return url == this.WebUrl;
        }
        public override Visibility Visibility
        {
            get => base.Visibility;
            set
            {
                // Before OnInitialized there is no child browser yet, so only this control's own
                // value is stored.
                if (this.webBrowser != null)
                {
                    this.webBrowser.Visibility = value;
                }
                this.SetValue(value, nameof(Visibility));
            }
        }

        /// <summary>
        /// Requires DataContext to be a BaseAppVM. The view model is updated first. The timer
        /// starts only after JSInvokeApp has finished issuing all its injection calls.
        /// </summary>
        protected virtual async void JSInvoke()
        {

            var vm = (this.DataContext as BaseAppVM);
            // This is the view model's flag, not this control's FinishLoadedApp; it is cleared on
            // every reinjection.
            vm.FinishLoadedApp = false;

            vm.UpdateSetting();

            Console.WriteLine("init finish");


            await JSInvokeApp();
           

            TransApptimer();
        }
        private async Task JSInvokeApp()
        {

            var vm = (this.DataContext as BaseAppVM);
            var model = vm.GetGlobelTranslateSetting();
            // One script holds the TransApp.js text followed by a setGlobalSettings call. For
            // example, FontSize 14, FontColor #333, AiChar 0 and SendLangTarget "en" give
            // "setGlobalSettings({ fontSize:'14',color:'#333',aiReply: false,OpenAITranslate:
            // false,SendInterceptChinese: ...,SendLangTarget: 'en',... });".
            string setting = await ResourceManager.GetText($"res://TransApp/Resources/App/TransApp.js") +
               "\r\nwindow.TransApp.UserSettingsManager.setGlobalSettings({ ";
            setting += "fontSize:'" + model.FontSize + "',";
            setting += "color:'" + model.FontColor + "',";
            // AI reply is switched on for the page whenever the user's AiChar count is positive.
            if (CurrentUserUtil.Instance.AiChar > 0)
            {
                setting += "aiReply: true,";
            }
            else
            {
                setting += "aiReply: false,";

            }
            // This script always sets OpenAITranslate to false.
            setting += "OpenAITranslate: false,";
            setting += "SendInterceptChinese: " + (model.SendInterceptChinese ? "true" : "false") + ",";
            setting += "SendLangTarget: '" + model.SendLangTarget + "',";
            setting += "SendAfterConfirmation: " + (model.SendAfterConfirmation ? "true" : "false") + ",";
            // The last entry has no trailing comma, so the object literal closes cleanly at the
            // next line.
            setting += "TranslateSend: " + (model.TranslateSend ? "true" : "false");
            setting += " });";
            webBrowser.ExecuteJavaScript(setting);
            var userSettings = vm.GetUserTranslateSetting();
            StringBuilder sb = new StringBuilder();
            // Each entry with a non-empty UserName produces three setUserSetting calls; entries
            // with a null or empty name are skipped. An empty list sends an empty script.
            foreach (var item in userSettings)
            {
                if (!string.IsNullOrEmpty(item.UserName))
                {
                    sb.Append($"window.TransApp.UserSettingsManager.setUserSetting(");
                    // The user name is JSON-serialized, so quotes and backslashes inside it become
                    // a valid JavaScript string literal.
                    sb.Append(System.Text.Json.JsonSerializer.Serialize(item.UserName));
                    sb.Append($",'SendInterceptChinese'");
                    sb.Append($"," + (item.SendInterceptChinese ? "true" : "false") + ");");


                    sb.Append($"window.TransApp.UserSettingsManager.setUserSetting(");
                    sb.Append(System.Text.Json.JsonSerializer.Serialize(item.UserName));
                    sb.Append($",'SendLangTarget'");
                    // SendLangTarget is placed between single quotes without escaping.
                    sb.Append($",'" + item.SendLangTarget + "');");

                    sb.Append($"window.TransApp.UserSettingsManager.setUserSetting(");
                    sb.Append(System.Text.Json.JsonSerializer.Serialize(item.UserName));
                    sb.Append($",'TranslateSend'");
                    sb.Append($"," + (item.TranslateSend ? "true" : "false") + ");");

                }
            }
            webBrowser.ExecuteJavaScript(sb.ToString());

            // Runs after the settings calls, so these scripts start with the settings already
            // present on the page.
            string text = (CoreJs + "\r\n" + WelvoTecJs);
            webBrowser.ExecuteJavaScript(text);
            // The page receives the user's LastUpdateTime as Unix milliseconds. A Local or
            // Unspecified DateTime takes the local offset; a Utc one takes a zero offset.
            // CurrentUser must not be null here.
            string s = $"window.startTime=" + new DateTimeOffset(CurrentUserUtil.Instance.CurrentUser.LastUpdateTime).ToUnixTimeMilliseconds();
            webBrowser.ExecuteJavaScript(s);
            Console.WriteLine("WelvoTecJs finish");

           

        }
        /// <summary>
        /// Handles quick-reply buttons. It acts only when the sender is a Button whose DataContext
        /// is a QuickReplyItemVM; any other sender is ignored.
        /// </summary>
        public void OnSendMsg(CpfObject obj, RoutedEventArgs eventArgs)
        {
            if (obj is Button button)
            {
                if (button.DataContext is QuickReplyItemVM vm)
                {
                    string text = vm.Content;
                    SendMsg(text);
                }
            }

        }

        /// <summary>
        /// SendEnter is awaited after SetMessage whether or not SetMessage pasted anything.
        /// </summary>
        public virtual async Task SendAIMsg(string msg, string originalText)
        {
            await SetMessage(msg, originalText);
            await SendEnter();
        }

        /// <summary>
        /// The native browser control is focused first, then the page's own send routine runs.
        /// </summary>
        public virtual async Task SendEnter()
        {

            string sendMsgf = $"window.TransApp.SendWebMessage();"; ;
            this.webBrowser.Focus();
            await webBrowser.ExecuteJavaScriptAsync(sendMsgf);
        }

        private async Task FocusWebInput()
        {
            string sendMsgf = $"window.TransApp.InputDomFocus();"; ;
            this.webBrowser.Focus();
            await webBrowser.ExecuteJavaScriptAsync(sendMsgf);
        }


        public virtual async Task ShowTransMsg(bool isshow, string text)
        {
            string jsText = System.Text.Json.JsonSerializer.Serialize<string>(text, (System.Text.Json.JsonSerializerOptions)null);

            string jsFunc = $"window.TransApp.showTransMsg({isshow.ToString().ToLower()}, {jsText});";
            await webBrowser.ExecuteJavaScriptAsync(jsFunc);
        }
        public virtual async Task SetMessage(string msg, string originalText)
        {
            var vm = (this.DataContext as BaseAppVM);
            // When the view model's intercept flag is on and msg contains Chinese, the prompt is
            // shown and nothing is recorded or pasted.
            if (vm.SendInterceptChinese && TransApp.Core.TranslateHelper.ContainsChinese(msg))
            {
                // 显示禁止发送中文的弹窗
                vm.ForbidChineseInfo(msg);
                return;
            }

            // AddTmpMessage receives the original text and the text being sent; without an
            // original, msg fills both.
            if (originalText == null)
            {
                vm.AddTmpMessage(msg, msg);
            }
            else
            {
                vm.AddTmpMessage(originalText, msg);
            }

            string msgText = System.Text.Json.JsonSerializer.Serialize(msg);
            // The page receives the exact text before the paste, as a JSON string literal.
            string text = "window.TransApp.ConfirmationMessage=" + msgText + ";";
            await webBrowser.ExecuteJavaScriptAsync(text);
            await FocusWebInput();
            // Prefers the focused frame and falls back to the main frame. If neither is usable,
            // the clipboard steps are skipped entirely.
            var frame = webBrowser.BrowserHost?.GetBrowser()?.GetFocusedFrame();
            if (frame == null)
                frame = webBrowser.BrowserHost?.GetBrowser()?.GetMainFrame();
            if (frame != null && !frame.Disposed && frame.IsValid)
            {
                // Select-all then delete clears the input, so the paste replaces its contents
                // instead of appending to them.
                frame.SelectAll();
                frame.Delete();

                // 直接设置浏览器剪贴板
                var oldClipboardData = new List<(CPF.Input.DataFormat, object)>();
                var formats = new[] { CPF.Input.DataFormat.Text, CPF.Input.DataFormat.Html, CPF.Input.DataFormat.RTF, CPF.Input.DataFormat.Image };

                // Snapshots each clipboard format that can be read. Formats that throw or return
                // null are left out and are not restored later.
                foreach (var format in formats)
                {
                    try
                    {
                        var data = CPF.Input.Clipboard.GetData(format);
                        if (data != null)
                        {
                            oldClipboardData.Add((format, data));
                        }
                    }
                    catch { /* 忽略不支持的数据类型 */ }
                }
                try
                {
                    CPF.Input.Clipboard.SetData((CPF.Input.DataFormat.Text, msg));
                    frame.Paste();
                    await ShowTransMsg(true,msg);
                    // The wait keeps msg on the clipboard for 500 ms after Paste before the
                    // finally block replaces it.
                    await Task.Delay(500);
                }
                finally
                {
                    // Runs even if Paste or ShowTransMsg throws, writing back only the formats
                    // captured above.
                    CPF.Input.Clipboard.SetData(oldClipboardData.ToArray());
                }
            }
        }
        /// <summary>
        /// Same paste flow as SetMessage, but with no Chinese check, no temporary message, a hidden
        /// translation hint and shorter waits. It then sends. SendEnter runs even when no frame was
        /// found. It is async void, so callers cannot await completion.
        /// </summary>
        public virtual async void SendMsg(string msg)
        {
            await FocusWebInput();
            var frame = webBrowser.BrowserHost?.GetBrowser()?.GetFocusedFrame();
            if (frame == null)
                frame = webBrowser.BrowserHost?.GetBrowser()?.GetMainFrame();

            if (frame != null && !frame.Disposed && frame.IsValid)
            {
                frame.SelectAll();
                frame.Delete();

                // 直接设置浏览器剪贴板
                var oldClipboardData = new List<(CPF.Input.DataFormat, object)>();
                var formats = new[] { CPF.Input.DataFormat.Text, CPF.Input.DataFormat.Html, CPF.Input.DataFormat.RTF, CPF.Input.DataFormat.Image };

                foreach (var format in formats)
                {
                    try
                    {
                        var data = CPF.Input.Clipboard.GetData(format);
                        if (data != null)
                        {
                            oldClipboardData.Add((format, data));
                        }
                    }
                    catch { /* 忽略不支持的数据类型 */ }
                }
                try
                {
                    CPF.Input.Clipboard.SetData((CPF.Input.DataFormat.Text, msg));
                    frame.Paste();
                    await ShowTransMsg(false, msg);
                    await Task.Delay(80);
                }
                finally
                {
                    CPF.Input.Clipboard.SetData(oldClipboardData.ToArray());
                }
            }
            // A second 80 ms pause after the clipboard is restored and before the send call.
            await Task.Delay(80);
            await SendEnter();
        }
        /// <summary>
        /// Copies ID into the view model whenever either ID or DataContext changes, so the view
        /// model gets the ID whichever of the two is set last.
        /// </summary>
        [PropertyChanged(nameof(ID))]
        [PropertyChanged(nameof(DataContext))]
        void SyncViewModelId(object newValue, object oldValue, PropertyMetadataAttribute attribute)
        {
            var vm = this.DataContext as BaseAppVM;
            if (vm != null)
            {
                vm.ID = this.ID;
            }
        }

        /// <summary>
        /// Clears the page's window.TransApptimer first. In this class equalsUrl(WebUrl) compares
        /// WebUrl with itself, which is true even when it is null, so the page reloads and then Url
        /// is reassigned.
        /// </summary>
        public virtual void Refresh()
        {
            if (webBrowser == null)
                return;

            string jsFunc = $"window.TransApptimer = null;";
            webBrowser.ExecuteJavaScript(jsFunc);

            if (equalsUrl(WebUrl)) {
                // 刷新
                webBrowser.Refresh();
            }
            webBrowser.Url = WebUrl;
        }


        /// <summary>
        /// Stops loading and closes dev tools; the browser is disposed only when a BrowserHost
        /// exists.
        /// </summary>
        public virtual void CloseBrowser()
        {
            if (webBrowser == null)
                return;
            if (this.webBrowser.IsDisposed)
            {
                return;
            }
            if (webBrowser.Browser != null)
            {
                 webBrowser.Browser.StopLoad();
            }

            webBrowser.CloseDev();
            if (webBrowser.BrowserHost != null)
            {
                webBrowser.Dispose();
            }
        }
        /// <summary>
        /// When the page answer is null or contains "error", CurrentUser and FinishLoadedApp keep
        /// their old values and the previous name is returned. When the browser is null, it returns
        /// "" without touching either.
        /// </summary>
        public virtual async Task<string> GetCurrentUserName()
        {
            string jsFunc = $"window.TransApp.currentUserName();";

            if (webBrowser == null)
                return string.Empty;

            var r = await this.webBrowser.ExecuteJavaScriptAsync(jsFunc);
            string userName = r == null ? "" : r.ToString();

            if (!(userName.Contains("error") || r == null))
            {
                FinishLoadedApp = true;
                CurrentUser = userName;
            }
            return this.CurrentUser;
        }

        public virtual void OnPlaceholderChanged()
        { 
            // Invoke runs the script call on the control's UI thread.
            this.Invoke(() =>
            {
                string jsFunc = $"window.TransApp.OnPlaceholderChanged();";
                this.webBrowser.ExecuteJavaScript(jsFunc);
            });
        }

        /// <summary>
        /// With a null userName the global setting is updated and the per-user call still runs with
        /// "". "true"/"false" are sent as JavaScript booleans; other values are single-quoted
        /// without escaping. name is inserted as an unquoted object key. A fontSize of "16" also
        /// calls updateOutgoingTextFontSize('16px').
        /// </summary>
        public virtual void OnTranslationSettingsChanged(string userName,string name, string value)
        {
            this.Invoke(() =>
            {
                if (userName == null) {
                     if (value == "true" || value == "false")
                    {
                        string js = $"window.TransApp.UserSettingsManager.setGlobalSettings({{ ";
                        js += name + ": " + value;
                        js += " });";
                        this.webBrowser.ExecuteJavaScript(js);
                    }
                    else
                    {
                        string js = $"window.TransApp.UserSettingsManager.setGlobalSettings({{ ";
                        js += name + ":'" + value + "'";
                        js += " });";
                        if(name == "color")
                        {
                            js += "window.TransApp.updateOutgoingTextColor('" + value + "')";
                        }
                        if(name == "fontSize")
                        {
                            js += "window.TransApp.updateOutgoingTextFontSize('" + value + "px')";
                        }
                        this.webBrowser.ExecuteJavaScript(js);
                    }
                }

                string jsUserName = System.Text.Json.JsonSerializer.Serialize(userName ?? "");
                if (value == "true" || value == "false")
                {
                    var userSetting = "window.TransApp.UserSettingsManager.setUserSetting(" + jsUserName + ",'" + name + "'" + "," + value + ");";
                    if(name == "aiReply")
                    {
                        // Only for aiReply, whose value is always a boolean here, the page also
                        // shows or hides its images.
                        userSetting += "window.TransApp.showImagesByName(" + value + ")";
                    }
                    this.webBrowser.ExecuteJavaScript(userSetting);
                }
                else
                {
                    var userSetting = "window.TransApp.UserSettingsManager.setUserSetting(" + jsUserName + ",'" + name + "'" + ",'" + value + "');";
                    this.webBrowser.ExecuteJavaScript(userSetting);
                }
            });
        }

        public void addAndSendMsgToChat(string to,string msg)
        {
            this.Invoke(() =>
            {
                // Both arguments are JSON-serialized, and a null one is sent as "".
                string jsFunc = $"window.TransApp.addAndSendMsgToChat(" + System.Text.Json.JsonSerializer.Serialize(to ?? "") + "," + System.Text.Json.JsonSerializer.Serialize(msg ?? "") + ");";
                this.webBrowser.ExecuteJavaScript(jsFunc);
            });
        }

        internal async virtual Task<List<ContactUser>> AllContacts()
        {
            string jsFunc = $"window.TransApp.allContacts();";
            var result = await this.webBrowser.ExecuteJavaScriptAsync(jsFunc);



            // A null result gives an empty list. A JSON text of null makes Newtonsoft return null
            // instead.
            if (result == null)
                return new List<ContactUser>();
            var r = JsonConvert.DeserializeObject<List<ContactUser>>(result.ToString());
            return r;
        }
        public void TransApptimer()
        {
            // The null check happens inside the UI-thread callback, at the moment it runs.
            this.Invoke(async () =>
            {
                string jsFunc = $"window.TransApptimer();";
                if (webBrowser != null)
                {
                    await this.webBrowser.ExecuteJavaScriptAsync(jsFunc);
                }
            });
        }
        public virtual void getUnreadMessageCount()
        {
            this.Invoke(async () =>
            {
                // Asks the page only while its current URL matches. A non-numeric answer such as
                // "abc" sets the count to 0, while "5" sets it to 5. A null answer leaves the
                // count unchanged.
                if (this.equalsUrl(webBrowser.Url))
                {

                    string jsFunc = $"window.TransApp.getUnreadMessageCount();";
                    var r = await this.webBrowser.ExecuteJavaScriptAsync(jsFunc);
                    if (r != null)
                    {
                        int.TryParse(r.ToString(), out int count);
                        UnreadMessageCount = r == null ? 0 : count;
                    }

                }
            });

        }
        public void SetProxy(bool usePorxy, string uri, string proxyUser, string proxyPassword)
        {
            var ctx = CefRequestContext.GetGlobalContext();
            var dic = CPF.CefGlue.CefDictionaryValue.Create();
            if (usePorxy)
            {
                dic.SetString("mode", "fixed_servers");
                dic.SetString("server", uri);
                dic.SetString("username", proxyUser);
                dic.SetString("password", proxyPassword);
            }
            else
            {
                dic.SetString("mode", "direct");
            }
            var value = CPF.CefGlue.CefValue.Create();
            value.SetDictionary(dic);
            ctx.SetPreference("proxy", value, out string error);
        }
    }

    /// <summary>
    /// One entry of the JSON array returned by window.TransApp.allContacts(); Newtonsoft fills
    /// these properties by key name.
    /// </summary>
    [Serializable]
    public class ContactUser
    {
        public string user { get; set; }
        public string text { get; set; }
        public string value { get; set; }
    }
}
