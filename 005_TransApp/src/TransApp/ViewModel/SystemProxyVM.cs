/*
 * Edits the proxy settings stored per user and app, and applies them to the running app. Init
 * loads a stored record for an app, or seeds one from the operating system's proxy. Save and the
 * property-change handler SaveChanged both validate the fields, write the record through
 * ISystemProxyService, push it to the current app with SetProxy, and probe the proxy by fetching
 * the public IP through it. The bound properties are shared by all of these paths, and AppID
 * decides which record is touched.
 */
using System;
using System.Dynamic;
using CPF;

using System.Threading.Tasks;

using TransApp.Core.Models;
using TransApp.Core.Service;

using TransApp.Utils;

using CPF.Drawing;
using CPF.Controls;
using CPF.Charts;
using TransApp.Controls.MessageBox;
using MessageBox = TransApp.Controls.MessageBox.MessageBox;
using System.Net;
using System.Net.Sockets;
using System.Net.Http;
using TransApp;

namespace TransApp.ViewModel
{
    /// <summary>
    /// 系统代理设置viewmodel
    /// 设置时 AppID 不为空时为某个应用的代理，为空时为当前app的代理。
    /// </summary>
    public class SystemProxyVM : CpfObject
    {
        /// <summary>
        /// The store for per-user, per-app proxy records. It is injected through the constructor
        /// and used by Init, Save and SaveChanged.
        /// </summary>
        ISystemProxyService systemProxyService;

        public SystemProxyVM(ISystemProxyService systemProxyService)
        {
            this.systemProxyService = systemProxyService;
        }
        /// <summary>
        /// 设置应用的代理时要先初始化，传入一应用的ViewModel，不传则为当前app
        /// </summary>
        /// <param name="vm"></param>

        public void Init(BaseAppVM vm)
        {
            // GetLocalIP is async void and is not awaited, so localIP may be filled in after Init
            // has returned.
            GetLocalIP();
            if(vm == null)
            {
                // With no app view model, only the operating system's proxy is read into the
                // properties, AppID is left as it was, and nothing is stored.
                GetSystemWebProxy();
                return;
            }
            // AppID is assigned before the proxy fields. Property changes made during the loading
            // below then reach SaveChanged with a non-empty AppID, provided a current app exists.
            AppID = vm.ID;
            var currentUserId = CurrentUserUtil.Instance.CurrentUser.userId;

            var systemProxy = systemProxyService.GetSystemProxy(currentUserId, AppID);
            if (systemProxy != null)
            {
                UseProxy = systemProxy.UseProxy;
                ProxyProtocol = systemProxy.ProxyProtocol;
                Host = systemProxy.Host;
                Port = systemProxy.Port;
                UserName = systemProxy.UserName;
                Password = systemProxy.Password;
            }
            else
            {
                // When no record exists, the operating system's proxy is used as the starting
                // point and stored right away. Later loads then find this record.
                GetSystemWebProxy();
                systemProxy = new SystemProxyModel();
                systemProxy.UserId = currentUserId;
                systemProxy.AppID = AppID;
                systemProxy.UseProxy = UseProxy;
                systemProxy.ProxyProtocol = ProxyProtocol;
                systemProxy.Host = Host;
                systemProxy.Port = Port;
                systemProxy.UserName = UserName;
                systemProxy.Password = Password;
                systemProxyService.AddSystemProxy(systemProxy);
            }
        }

        /// <summary>
        /// 获取系统代理
        /// </summary>
        void GetSystemWebProxy()
        {
            // Asks the OS proxy which proxy it would use for a sample http URL. Only the protocol,
            // host and port are copied; UseProxy and the credentials keep their current values.
            Uri? proxyUri = WebRequest.GetSystemWebProxy().GetProxy(new Uri("http://example.com"));
            if (proxyUri != null)
            {


                // The scheme is upper-cased, so "http" becomes "HTTP". This form is what Save and
                // SaveChanged later put in front of "://".
                ProxyProtocol = proxyUri.Scheme.ToUpper();
                Host = proxyUri.Host;
                Port = proxyUri.Port;


            }
        }

        /// <summary>
        /// 应用id
        /// </summary>
        public string AppID
        {
            get => (string)GetValue();
            set => SetValue(value);
        }

        /// <summary>
        /// 是否启用代理
        /// </summary>

        public bool UseProxy
        {
            get { return (bool)GetValue(); }
            set { SetValue(value); }
        }

       /// <summary>
       /// 代理协议
       /// </summary>

        public string ProxyProtocol
        {
            get { return (string)GetValue(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// 代理IP
        /// </summary>

        public string Host
        {
            get { return (string)GetValue(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// 端口。
        /// </summary>

        public int Port
        {
            get { return (int)GetValue(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// 登录账号
        /// </summary>

        public string UserName
        {
            get { return (string)GetValue(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// 登录密码
        /// </summary>

        public string Password
        {
            get { return (string)GetValue(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// 本机ip
        /// </summary>

        public string localIP
        {
            get { return (string)GetValue(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// 代理ip
        /// </summary>

        public string ProxyIP
        {
            get { return (string)GetValue(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// 保存代理设置，修改数据库里的代理信息
        /// </summary>

        public async void Save()
        {
            // Each of these early returns leaves silently with no message and nothing saved.
            if (CurrentAppUtil.Instance.App == null)
            {
                return;
            }
            if (ProxyProtocol == null)
            {
                return;
            }
            if (Host == null || !Uri.TryCreate($"{ProxyProtocol}://{Host}:{Port}", UriKind.Absolute, out _))
            {
               
                return;
            }

            // 创建一个 WebProxy 对象

            WebProxy proxy = new WebProxy($"{ProxyProtocol}://{Host}:{Port}");

            // Credentials are attached only when UserName is non-null. Password is passed as it
            // is, even if null.
            if (UserName != null)
            {

                proxy.Credentials = new NetworkCredential(UserName, Password);
            }

            //设置http 代理
            var handler = new HttpClientHandler()
            {
                Proxy = proxy,
                UseProxy = true,
            };
            // 获取当前app登录的用户的代理信息



            AppID = CurrentAppUtil.Instance.App.ID;
            // Save always targets the current app's ID, which overwrites any AppID set by Init.
            // Both branches below write the same fields, so the record matches the form whether it
            // was inserted or updated.
            var currentUserId = CurrentUserUtil.Instance.CurrentUser.userId;
            var systemProxy = systemProxyService.GetSystemProxy(currentUserId, AppID);
            if (systemProxy == null)
            {
                systemProxy = new SystemProxyModel();
                systemProxy.AppID = AppID;
                systemProxy.UserId = currentUserId;
                systemProxy.UseProxy = UseProxy;
                systemProxy.ProxyProtocol = ProxyProtocol;
                systemProxy.Host = Host;
                systemProxy.Port = Port;
                systemProxy.UserName = UserName;
                systemProxy.Password = Password;
                systemProxyService.AddSystemProxy(systemProxy);
            }
            else
            {
                systemProxy.AppID = AppID;
                systemProxy.UserId = currentUserId;
                systemProxy.UseProxy = UseProxy;
                systemProxy.ProxyProtocol = ProxyProtocol;
                systemProxy.Host = Host;
                systemProxy.Port = Port;
                systemProxy.UserName = UserName;
                systemProxy.Password = Password;
                systemProxyService.UpdateSystemProxy(systemProxy);
            }
            // The settings are applied to the running app before the connectivity test. A failed
            // test does not roll back the stored or applied values.
            CurrentAppUtil.Instance.App.SetProxy(UseProxy, $"{ProxyProtocol}://{Host}:{Port}", UserName, Password);
            try
            {
                //测试代理
                ProxyIP = await GetPublicIPAsync(handler);

                // This test goes through the proxy even when UseProxy is false, because the
                // handler above always has UseProxy set to true.
                MessageBox.Show("测试代理成功");
            }
            catch (Exception)
            {
                MessageBox.Show("测试代理失败", "错误", MessageBoxImage.Hand);
            }


        }

        /// <summary>
        /// 获取指定代理的公网ip地址
        /// </summary>
        /// <param name="handler">代理设置</param>
        /// <returns>ip地址</returns>

        public async Task<string> GetPublicIPAsync(HttpClientHandler handler)
        {
            // HttpClient disposes the handler it was given when it is itself disposed. Each
            // handler passed here can therefore be used for only one call.
            using (HttpClient client = new HttpClient(handler))
            {
                // The lookup URL can be overridden through the TRANSAPP_IPIFY_URL environment
                // variable. The response body is returned unparsed, and a non-success status
                // throws from EnsureSuccessStatusCode.
                string url = Environment.GetEnvironmentVariable("TRANSAPP_IPIFY_URL") ?? "https://api.ipify.org";
                HttpResponseMessage response = await client.GetAsync(url);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }

        }

        /// <summary>
        /// 获取本机ip
        /// </summary>

        public async void GetLocalIP()
        {
            // Takes the first IPv4 address of this machine's DNS host entry. If the lookup fails,
            // the exception is swallowed and localIP keeps its previous value.
            try
            {
                var addressList = (await Dns.GetHostEntryAsync(Dns.GetHostName())).AddressList;
                foreach (var address in addressList)
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        localIP = address.ToString();
                        break;
                    }
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// 代理属性改变时自动保存代理设置
        /// </summary>
        /// <param name="newValue">新值</param>
        /// <param name="oldValue">旧值</param>
        /// <param name="attribute">属性元数据</param>

        [PropertyChanged("UseProxy")]
        [PropertyChanged("ProxyProtocol")]
        [PropertyChanged("Host")]
        [PropertyChanged("Port")]
        [PropertyChanged("UserName")]
        [PropertyChanged("Password")]
        async internal void SaveChanged(object newValue, object oldValue, PropertyMetadataAttribute attribute)
        {

            if (CurrentAppUtil.Instance.App == null)
            {
                return ;
            }
            //不使用代理时不处理
            if (UseProxy == false)
            {
                // Turning the proxy off only shows a placeholder IP. Nothing is written to the
                // store or to the app on this path.
                ProxyIP = "-.-.-.-";
                return ;
            }
            if (ProxyProtocol == null)
            {
                return  ;
            }
            if (Host == null || !Uri.TryCreate($"{ProxyProtocol}://{Host}:{Port}", UriKind.Absolute, out _))
            {
                return ;
            }
          
            WebProxy proxy = new WebProxy($"{ProxyProtocol}://{Host}:{Port}");

            if (UserName != null)
            {

                proxy.Credentials = new NetworkCredential(UserName, Password);
            }

            //设置http 代理
            var handler = new HttpClientHandler()
            {
                Proxy = proxy,
                UseProxy = true,
            };
            // An empty AppID, as after Init(null), stops here. Editing the fields then changes
            // only the form.
            if (string.IsNullOrEmpty(AppID))
            {
                return;
            }
            var currentUserId = CurrentUserUtil.Instance.CurrentUser.userId;
            var systemProxy = systemProxyService.GetSystemProxy(currentUserId, AppID);
            if (systemProxy == null)
            {
                systemProxy = new SystemProxyModel();
                systemProxy.AppID = AppID;
                systemProxy.UserId = currentUserId;
                systemProxy.UseProxy = UseProxy;
                systemProxy.ProxyProtocol = ProxyProtocol;
                systemProxy.Host = Host;
                systemProxy.Port = Port;
                systemProxy.UserName = UserName;
                systemProxy.Password = Password;
                systemProxyService.AddSystemProxy(systemProxy);
            }
            else
            {
                systemProxy.AppID = AppID;
                systemProxy.UserId = currentUserId;
                systemProxy.UseProxy = UseProxy;
                systemProxy.ProxyProtocol = ProxyProtocol;
                systemProxy.Host = Host;
                systemProxy.Port = Port;
                systemProxy.UserName = UserName;
                systemProxy.Password = Password;
                systemProxyService.UpdateSystemProxy(systemProxy);
            }

            CurrentAppUtil.Instance.App.SetProxy(UseProxy, $"{ProxyProtocol}://{Host}:{Port}", UserName, Password);

            try
            {
                // A failed probe is ignored here, unlike in Save, so ProxyIP keeps its last value
                // and no message is shown.
                ProxyIP = await GetPublicIPAsync(handler);


            }
            catch (Exception)
            {
            }
        }

    }
}
