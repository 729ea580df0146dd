// 替身（stand-in）：CPF.CefGlue 内嵌 Chromium；不建浏览器：控件保存 Url、引发加载事件，脚本不执行（只记录）。
using CPF.Controls;
using CPF.Threading;

namespace CPF.CefGlue
{
    /// <summary>标记可供页面调用的方法</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class JSFunctionAttribute : Attribute { }

    public class CefSettings
    {
        public string CachePath { get; set; }
        public string Locale { get; set; }
        public string UserAgent { get; set; }
    }

    public static class CefRuntime
    {
        public static bool IsInitialized { get; private set; }
        public static CefSettings Settings { get; private set; }
        public static void Initialize(CefSettings settings) { Settings = settings; IsInitialized = true; }
        public static void Shutdown() => IsInitialized = false;
    }

    public class CefFrame
    {
        internal readonly WebBrowser owner;
        internal CefFrame(WebBrowser owner) { this.owner = owner; }
        public string Url => owner.Url;
        public bool Disposed => owner.IsDisposed;
        public bool IsValid => !owner.IsDisposed;
        /// <summary>
        /// Empty here; in CEF it selects everything in the frame, which a following Delete or Paste
        /// then acts on.
        /// </summary>
        public void SelectAll() { }
        public void Delete() => owner.Log.Add("delete");
        /// <summary>把剪贴板文字“粘贴”进页面（记录下来）</summary>
        public void Paste() => owner.Log.Add("paste:" + Input.Clipboard.GetData(Input.DataFormat.Text));
        public void ExecuteJavaScript(string code, string url = null, int line = 0) => owner.ExecuteJavaScript(code);
    }

    public class CefBrowser
    {
        readonly CefFrame frame;
        internal CefBrowser(WebBrowser owner) { frame = new CefFrame(owner); }
        public CefFrame GetMainFrame() => frame;
        public CefFrame GetFocusedFrame() => frame;
        public void StopLoad() { }
        public void Reload() => frame.owner.Refresh();
    }

    public class CefBrowserHost
    {
        readonly CefBrowser browser;
        internal CefBrowserHost(CefBrowser browser) { this.browser = browser; }
        public CefBrowser GetBrowser() => browser;
    }

    public class CefValue
    {
        public static CefValue Create() => new();
        public object Value { get; private set; }
        public void SetDictionary(CefDictionaryValue value) => Value = value;
        public void SetString(string value) => Value = value;
    }

    public class CefDictionaryValue
    {
        public static CefDictionaryValue Create() => new();
        public Dictionary<string, object> Values { get; } = new();
        public void SetString(string key, string value) => Values[key] = value;
    }

    public class CefRequestContext
    {
        static readonly CefRequestContext global = new();
        public static CefRequestContext GetGlobalContext() => global;
        public Dictionary<string, CefValue> Preferences { get; } = new();
        /// <summary>
        /// Always stores the value and reports success here; CEF returns false with an error
        /// message for a preference name it does not know or a value of the wrong type.
        /// </summary>
        public bool SetPreference(string name, CefValue value, out string error) { Preferences[name] = value; error = null; return true; }
    }

    public class LoadEndEventArgs : EventArgs
    {
        public LoadEndEventArgs(CefFrame frame, int httpStatusCode) { Frame = frame; HttpStatusCode = httpStatusCode; }
        public CefFrame Frame { get; }
        public int HttpStatusCode { get; }
    }

    public class AddressChangeEventArgs : EventArgs
    {
        public AddressChangeEventArgs(CefFrame frame, string url) { Frame = frame; Url = url; }
        public CefFrame Frame { get; }
        public string Url { get; }
    }

    /// <summary>浏览器控件：初始化后（异步）引发 Created；已创建时设置 Url 引发 AddressChange 与 LoadEnd</summary>
    public class WebBrowser : Control, IDisposable
    {
        public string Url { get => GetValue<string>(); set => SetValue(value); }
        public CefBrowser Browser { get; private set; }
        public CefBrowserHost BrowserHost { get; private set; }
        public bool IsDisposed { get; private set; }
        /// <summary>执行过的脚本（不运行）</summary>
        public List<string> ExecutedScripts { get; } = new();
        /// <summary>页面操作记录（粘贴、删除）</summary>
        public List<string> Log { get; } = new();

        public event EventHandler Created;
        public event EventHandler<LoadEndEventArgs> LoadEnd;
        public event EventHandler<AddressChangeEventArgs> AddressChange;

        protected override void OnInitialized()
        {
            base.OnInitialized();
            Later(() =>
            {
                if (IsDisposed) return;
                var url = Url;
                Browser = new CefBrowser(this);
                BrowserHost = new CefBrowserHost(Browser);
                Created?.Invoke(this, EventArgs.Empty);
                if (!string.IsNullOrEmpty(url) && url == Url) Navigate();
            });
        }

        protected override void OnPropertyChanged(string propertyName, object oldValue, object newValue, PropertyMetadataAttribute propertyMetadata)
        {
            base.OnPropertyChanged(propertyName, oldValue, newValue, propertyMetadata);
            if (propertyName == nameof(Url) && Browser != null) Later(Navigate);
        }

        void Navigate()
        {
            var frame = Browser.GetMainFrame();
            AddressChange?.Invoke(this, new AddressChangeEventArgs(frame, Url));
            // Every navigation reports status 200 without fetching anything; CEF passes the
            // response's real HTTP status code, such as 404.
            LoadEnd?.Invoke(this, new LoadEndEventArgs(frame, 200));
        }

        // 浏览器事件总是稍后到达：UI 循环在跑时排进队列，否则在线程池上
        static void Later(Action a)
        {
            if (Dispatcher.MainThread.IsRunning) Dispatcher.MainThread.BeginInvoke(a);
            else Task.Delay(1).ContinueWith(_ => a());
        }

        public void ExecuteJavaScript(string code) { lock (ExecutedScripts) ExecutedScripts.Add(code); }

        public Task<object> ExecuteJavaScriptAsync(string code) { ExecuteJavaScript(code); return Task.FromResult<object>(null); }

        /// <summary>页面调用 window.name(args)：DataContext 上标了 [JSFunction] 的方法</summary>
        public object InvokeJSFunction(string name, params object[] args)
        {
            var method = DataContext?.GetType().GetMethods().FirstOrDefault(m => m.Name == name && m.IsDefined(typeof(JSFunctionAttribute), true))
                ?? throw new MissingMethodException(name);
            return method.Invoke(DataContext, args);
        }

        public virtual void Refresh() { if (Browser != null) Later(Navigate); }
        public void ShowDev() { }
        public void CloseDev() { }
        public void Dispose() { IsDisposed = true; Browser = null; BrowserHost = null; }
    }
}
