/*
 * Builds and starts the desktop app through a fluent chain. Configure creates the CoreApplication
 * subclass, and the Use calls set up the browser runtime, the platform hooks and the overlay icon.
 * SingleInstance may hand off to a running copy and exit. Initialize creates the data directory,
 * registers the database and services in IocUtil, then calls OnStartup. Root is also read by
 * MyWebBrowserOptions for the browser cache path.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using CPF.CefGlue;
using TransApp.Core.NoSQL;
using TransApp.Core.Service;
using TransApp.Core.Service.impl;
using TransApp.Core.Utils;

namespace TransApp.Core
{
    /// <summary>
    /// 程序启动：平台、单实例、角标，最后注册服务并运行 App
    /// </summary>
    public class AppBuilder
    {
        private readonly CoreApplication app;

        private AppBuilder(CoreApplication app)
        {
            this.app = app;
        }

        /// <summary>
        /// 数据目录（WelvoTec），环境变量 TRANSAPP_ROOT 可另指
        /// </summary>
        public static string Root
        {
            get
            {
                // A non-empty TRANSAPP_ROOT is returned as is, with no subfolder appended. The
                // getter is evaluated on every read, so nothing is cached.
                var root = Environment.GetEnvironmentVariable("TRANSAPP_ROOT");
                if (!string.IsNullOrEmpty(root))
                {
                    return root;
                }
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // Otherwise the per-user base is picked by OS. For example, on Linux with home
                // /home/u the result is /home/u/.local/share plus the fixed subfolder. An unknown
                // OS falls back to the executable's base directory.
                root = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                    : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? home + "/Library/Application Support"
                    : RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? Path.Combine(home, ".local/share")
                    : AppDomain.CurrentDomain.BaseDirectory;
                return Path.Combine(root, "WelvoTec");
            }
        }

        /// <summary>
        /// 创建桌面快捷方式（由平台提供）
        /// </summary>
        public static Action AddToDeskTop { get; private set; }

        public static AppBuilder Configure<TApp>() where TApp : CoreApplication, new()
        {
            return new AppBuilder(new TApp());
        }

        public AppBuilder UseWebBrowser(MyWebBrowserOptions options)
        {
            CefRuntime.Initialize(options.Settings);
            return this;
        }

        public AppBuilder UsePlatform(IPlatformOptions options)
        {
            options.InitPlatform();
            // AddToDeSkTop stays null until UsePlatform runs.
            AddToDeskTop = options.AddToDeskTop;
            return this;
        }

        /// <summary>
        /// 已有实例在运行（App.Listen 的管道）时，通知它显示主窗口，本进程退出
        /// </summary>
        public AppBuilder SingleInstance()
        {
            using (var pipe = new NamedPipeClientStream(".", Process.GetCurrentProcess().ProcessName, PipeDirection.Out))
            {
                try
                {
                    // Waits up to 500 ms for a pipe named after this process. Any failure,
                    // including the timeout when nothing is listening, means this is the first
                    // instance and startup continues.
                    pipe.Connect(500);
                }
                catch (Exception)
                {
                    return this;
                }
                // The writer is disposed before the pipe, so the line is flushed before the
                // connection closes and the process exits with code 0.
                using var writer = new StreamWriter(pipe);
                writer.WriteLine("ACTIVATE");
            }
            Environment.Exit(0);
            return this;
        }

        public AppBuilder UseOverlayIcon(IOverlayIcon overlayIcon)
        {
            app.SetOverlayIcon(overlayIcon);
            return this;
        }

        public void Initialize()
        {
            // CreateDirectory does nothing if the folder exists. It runs before the database path
            // inside it is handed to AddLiteDb.
            Directory.CreateDirectory(Root);
            IocUtil.Instance.Builder.AddLiteDb(Path.Combine(Root, "TransApp.db"));
            IocUtil.Instance.RegisterType<ITranslateService, TranslateService>();
            IocUtil.Instance.RegisterType<IChatListService, ChatListService>();
            IocUtil.Instance.RegisterType<IAITransServices, AITransServices>();
            IocUtil.Instance.RegisterType<IAccessTokenService, AccessTokenService>();
            IocUtil.Instance.RegisterType<IAppSuportListService, AppSuportListService>();
            IocUtil.Instance.RegisterType<IAutoReplyService, AutoReplyService>();
            IocUtil.Instance.RegisterType<ISystemProxyService, SystemProxyService>();
            IocUtil.Instance.RegisterType<IOpenAiService, OpenAiService>();
            IocUtil.Instance.RegisterType<ISystemSettingService, SystemSettingService>();
            IocUtil.Instance.RegisterType<IContractReader, ContractReader>();
            IocUtil.Instance.RegisterType<IPayService, PayService>();
            // Runs last so that startup code can resolve the services registered above.
            app.OnStartup();
        }
    }
}
