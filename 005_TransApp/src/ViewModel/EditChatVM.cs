/*
 * Backs the dialog that edits one chat app's proxy and browser settings. The constructor loads the
 * current user's stored proxy record for an app id into bindable properties. editChat writes those
 * properties back through the proxy service and then looks up the public IP seen through the
 * proxy. Save only tests the proxy by fetching the public IP and reporting the outcome in a
 * message box. Both network checks go through GetPublicIPAsync with a freshly built
 * HttpClientHandler, while GetLocalIP fills localIP in the background and AppImage maps the app
 * type to its logo resource.
 */
using CPF;
using System.Net;

using System.Threading.Tasks;

using TransApp.Core.Models;
using TransApp.Core.Service;
using System.Net.Http;




namespace TransApp.ViewModel
{
    public class EditChatVM : CpfObject
    {
        /// <summary>
        /// Assigned in the constructor before getUserPoxy runs, and used both for loading and for
        /// saving the proxy record.
        /// </summary>
        private readonly ISystemProxyService systemProxyService;

        /// <summary>
        /// 当前用户信息
        /// </summary>
        private string UserId = Utils.CurrentUserUtil.Instance.CurrentUser.userId;
        /// <summary>
        /// 代理IP信息
        /// </summary>
        public string ProxyIP { get => (string)this.GetValue("ProxyIP"); set => SetValue(value, "ProxyIP"); }
        /// <summary>
        /// Filled asynchronously by GetLocalIP, so it can still be unset right after construction.
        /// </summary>
        public string localIP { get => (string)this.GetValue("localIP"); set => SetValue(value, "localIP"); }
        /// <summary>
        /// 应用类型
        /// </summary>
        public enumAppType AppType { get => (enumAppType)this.GetValue("AppType"); set => SetValue(value, "AppType"); }

        /// <summary>
        /// 应用名称
        /// </summary>
        public string AppName { get => (string)this.GetValue("AppName"); set => SetValue(value, "AppName"); }

        /// <summary>
        /// 应用ID
        /// </summary>
        public string AppId { get => (string)this.GetValue("AppId"); set => SetValue(value, "AppId"); }

        /// <summary>
        /// 代理配置面板显示状态
        /// </summary>
        public bool poxyPanel { get => (bool)this.GetValue("poxyPanel"); set => SetValue(value, "poxyPanel"); }

        /// <summary>
        /// 浏览器配置面板显示状态
        /// </summary>
        public bool browserPanel { get => (bool)this.GetValue("browserPanel"); set => SetValue(value, "browserPanel"); }

        /// <summary>
        /// 是否自动设置
        /// </summary>
        public bool IsAutoSetting { get => (bool)this.GetValue("IsAutoSetting"); set => SetValue(value, "IsAutoSetting"); }

        /// <summary>
        ///  翻译路线
        /// </summary>
        public string TranslationRoute { get => (string)this.GetValue("TranslationRoute"); set => SetValue(value, "TranslationRoute"); }


        /// <summary>
        /// 翻译目标语言
        /// </summary>
        public string TranslationLanguage { get => (string)this.GetValue("TranslationLanguage"); set => SetValue(value, "TranslationLanguage"); }

        /// <summary>
        /// 是否自动群发消息
        /// </summary>
        public bool IsAutoGroupMessage { get => (bool)this.GetValue("IsAutoGroupMessage"); set => SetValue(value, "IsAutoGroupMessage"); }

        /// <summary>
        /// 代理IP
        /// </summary>
        public bool UseProxy { get => (bool)this.GetValue("UseProxy"); set => SetValue(value, "UseProxy"); }

        /// <summary>
        /// 协议名
        /// </summary>
        public string ProxyProtocol { get => (string)this.GetValue("ProxyProtocol"); set => SetValue(value, "ProxyProtocol"); }

        /// <summary>
        /// 代理IP
        /// </summary>
        public string Host { get => (string)this.GetValue("Host"); set => SetValue(value, "Host"); }

        /// <summary>
        /// 端口
        /// </summary>
        public int Port { get => (int)this.GetValue("Port"); set => SetValue(value, "Port"); }

        /// <summary>
        /// 用户名
        /// </summary>
        public string UserName { get => (string)this.GetValue("UserName"); set => SetValue(value, "UserName"); }

        /// <summary>
        /// 密码
        /// </summary>
        public string Password { get => (string)this.GetValue("Password"); set => SetValue(value, "Password"); }

        /// <summary>
        /// 浏览器核心版本
        /// </summary>
        public string version { get => (string)this.GetValue("version"); set => SetValue(value, "version"); }

        /// <summary>
        /// 用户操作系统
        /// </summary>
        public string UserOperatingSystem { get => (string)this.GetValue("UserOperatingSystem"); set => SetValue(value, "UserOperatingSystem"); }

        /// <summary>
        /// 用户代理
        /// </summary>
        public string userAgent { get => (string)this.GetValue("userAgent"); set => SetValue(value, "userAgent"); }

        /// <summary>
        /// The steps run in a fixed order. systemProxyService must be assigned before getUserPoxy
        /// uses it, and the defaults are written first so that, with no stored record, every field
        /// holds an empty string, 0 or false. GetLocalIP is async void and is not awaited, so the
        /// constructor goes on while the DNS lookup runs. The appid argument is used only for the
        /// lookup; editChat reads the AppId property, which this constructor does not set.
        /// </summary>
        public EditChatVM(string appid)
        {
            // 获取本地IP
            GetLocalIP();

            //获取系统代理service
            systemProxyService = new SystemProxyService();

            // 初始化代理配置界面
            poxyPanel = true;
            UseProxy = false;
            ProxyProtocol = "";
            Host = "";
            Port = 0;
            UserName = "";
            Password = "";
            //浏览器配置界面
            version = "";
            UserOperatingSystem = "";
            userAgent = "";

            //获取用户代理配置
            getUserPoxy(appid);
        }
        /// <summary>
        /// Copies a stored record for the current user and the given app id onto the properties;
        /// when the service returns null, the current values are left as they are.
        /// </summary>
        public void getUserPoxy(string appid)
        {

            //获取用户代理配置
            var item = systemProxyService.GetSystemProxy(UserId, appid);
            if (item != null)
            {
                UseProxy = item.UseProxy;
                ProxyProtocol = item.ProxyProtocol;
                Host = item.Host;
                Port = item.Port;
                UserName = item.UserName;
                Password = item.Password;
                version = item.version;
                UserOperatingSystem = item.UserOperatingSystem;
                userAgent = item.userAgent;
            }

        }

        /// <summary>
        /// Returns true once the settings are saved, whether or not the public IP lookup afterwards
        /// succeeds. It returns false when anything up to and including the save throws, for
        /// example WebProxy rejecting an address built from an empty host.
        /// </summary>
        public async Task<bool> editChat()
        {
            try
            {
                // 不用代理时（主机为 "0.0"）不拼代理地址
                var proxy = UseProxy ? new WebProxy($"{ProxyProtocol}://{Host}:{Port}") : null;
                // An empty user name still counts as set, so with the default "" the credentials
                // are attached with an empty name.
                if (proxy != null && UserName != null)
                {
                    proxy.Credentials = new NetworkCredential(UserName, Password);
                }
                // When proxy is null and UseProxy is true, HttpClientHandler uses the default
                // system proxy, so with UseProxy off the IP lookup goes through the machine's
                // proxy settings.
                var httpClientHandler = new HttpClientHandler()
                {
                    Proxy = proxy,
                    UseProxy = true
                };

                //保存配置信息
                var data = systemProxyService.GetSystemProxy(UserId, AppId);
                // An existing record for the same user and app is updated. Otherwise a new empty
                // record is added first, then filled and updated by the same block below.
                if (data == null)
                    systemProxyService.AddSystemProxy(data = new SystemProxyModel());
                if (data != null)
                {
                    // AppID and UserId are written on every save, so a newly added record gets its
                    // keys here.
                    data.AppID = AppId;
                    data.UserId = UserId;
                    data.UseProxy = UseProxy;
                    data.ProxyProtocol = ProxyProtocol;
                    data.Host = Host;
                    data.Port = Port;
                    data.UserName = UserName;
                    data.Password = Password;
                    data.version = version;
                    data.UserOperatingSystem = UserOperatingSystem;
                    data.userAgent = userAgent;
                    //直接更新系统代理
                    systemProxyService.UpdateSystemProxy(data);
                }

                // Lookup failures are swallowed because the settings are already saved; ProxyIP
                // keeps its previous value and the method still returns true.
                try
                {
                    //获取代理IP地址
                    this.ProxyIP = await GetPublicIPAsync(httpClientHandler);
                }
                catch (System.Exception)
                {
                }

                return true;
            }
            catch (System.Exception)
            {
                return false;
            }

        }



        //测试代理配置
        public async void Save()
        {

            //判断数据是否为空
            if (ProxyProtocol == null)
            {
                // Returns silently; no message is shown for incomplete input.
                return;
            }

            // The default empty ProxyProtocol passes the null check above but builds
            // "://host:port", which is not an absolute URI, so the test stops here without a
            // message. A port outside the valid range also fails this parse.
            if (Host == null || !Uri.TryCreate($"{ProxyProtocol}://{Host}:{Port}", UriKind.Absolute, out _))
            {
                return;
            }

            //设置代理
            var proxy = new WebProxy($"{ProxyProtocol}://{Host}:{Port}");
            // As in editChat, credentials are attached whenever UserName is not null, including an
            // empty name.
            if (UserName != null)
            {
                proxy.Credentials = new NetworkCredential(UserName, Password);
            }
            var httpClientHandler = new HttpClientHandler()
            {
                Proxy = proxy,
                UseProxy = true
            };

            // Nothing is stored through the service here. On success ProxyIP shows the public
            // address reported through the proxy.
            try
            {
                this.ProxyIP = await GetPublicIPAsync(httpClientHandler);
                TransApp.Controls.MessageBox.MessageBox.Show("测试代理成功");
            }
            catch (System.Exception)
            {
                // Any failure ends up here, whether a connection error or a non-success status
                // raised by EnsureSuccessStatusCode.
                TransApp.Controls.MessageBox.MessageBox.Show("测试代理失败", "错误", TransApp.Controls.MessageBox.MessageBoxImage.Hand, null);
            }
        }
        /// <summary>
        /// FacebookBusiness reuses the Facebook logo. Any type without a case, such as UserDefined,
        /// yields an empty string.
        /// </summary>
        public string GetImage(enumAppType appType)
        {
            string image = string.Empty;
            switch (appType)
            {
                case enumAppType.WhatsApp:
                    image = "res://TransApp/Resources/logo/whatsapp.png"; break;
                case enumAppType.WhatsAppPlus:
                    image = "res://TransApp/Resources/logo/whatsappplus.png"; break;
                case enumAppType.Telegram:
                    image = "res://TransApp/Resources/logo/telegramZ.png"; break;
                case enumAppType.Facebook:
                    image = "res://TransApp/Resources/logo/facebook.png"; break;
                case enumAppType.FacebookBusiness:
                    image = "res://TransApp/Resources/logo/facebook.png"; break;
                case enumAppType.Messenger:
                    image = "res://TransApp/Resources/logo/messenger.png"; break;
                case enumAppType.Line:
                    image = "res://TransApp/Resources/logo/line.png"; break;
                case enumAppType.Zalo:
                    image = "res://TransApp/Resources/logo/zalo.png"; break;
                case enumAppType.Instagram:
                    image = "res://TransApp/Resources/logo/instagram.png"; break;
                case enumAppType.GoogleVoice:
                    image = "res://TransApp/Resources/logo/google-voice.png"; break;
                case enumAppType.Tiktok:
                    image = "res://TransApp/Resources/logo/tiktok.png"; break;
                case enumAppType.Discord:
                    image = "res://TransApp/Resources/logo/discord.png"; break;
                case enumAppType.Skype:
                    image = "res://TransApp/Resources/logo/skype.png"; break;
            }
            return image;
        }

        /// <summary>
        /// The Computed attribute ties AppImage to AppType, so views bound to AppImage get a new
        /// path whenever AppType changes.
        /// </summary>
        [Computed(nameof(AppType))]
        public string AppImage => GetImage(AppType);

        /// <summary>
        /// 获取本地IP
        /// </summary>
        public async void GetLocalIP()
        {
            try
            {
                // 获取本机所有网络接口的IP地址
                var host = await Dns.GetHostEntryAsync(Dns.GetHostName());
                // Takes the first IPv4 address in the order the host entry lists them and skips
                // IPv6 entries. If none is IPv4, or the lookup throws, localIP is left unchanged.
                foreach (var ip in host.AddressList)
                {
                    // 只返回IPv4地址
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        this.localIP = ip.ToString();
                        return;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 获取公网IP（带代理）
        /// </summary>
        public async Task<string> GetPublicIPAsync(HttpClientHandler handler)
        {
            // An HttpClient built this way disposes the handler along with itself, so each handler
            // passed in serves a single call; editChat and Save each build their own.
            using (var client = new HttpClient(handler))
            {
                // The TRANSAPP_IPIFY_URL environment variable, when set, replaces the default
                // endpoint.
                string url = Environment.GetEnvironmentVariable("TRANSAPP_IPIFY_URL") ?? "https://api.ipify.org";
                var response = await client.GetAsync(url);
                // A non-success status throws HttpRequestException, which both callers catch.
                response.EnsureSuccessStatusCode();
                string publicIp = await response.Content.ReadAsStringAsync();

                // The body is returned as received, without trimming, and becomes ProxyIP.
                return publicIp;
            }
        }

    }
}
