/*
 * Entry point: registers the Mac WebSocket transport and MacSignalHttpHandler factories with
 * SignalCpfApp, then configures and starts the app with browser, macOS platform, single-instance
 * and Dock badge options. The factories are set before Initialize runs.
 */
using SignalCpf;
using System;
using System.Net.Http;
using TransApp.Core;
using TransApp.Core.Utils;
using WelvoTecApp.OSX.Helpers.Mac;

namespace WelvoTecApp.OSX
{
    internal static class Program
    {
        // This is the main entry point of the application.
        [STAThread]
        static void Main(string[] args)
        {
            SignalCpfApp.UseWebSocketFactory(() => new MacUrlSessionWebSocketTransport());
            SignalCpfApp.UseHttpHandlerFactory(options => new MacSignalHttpHandler(options));

            AppBuilder.Configure<TransApp.App>()
            .UseWebBrowser(new MyWebBrowserOptions(args))
            .UsePlatform(new OSXPlatformOptions())
            .SingleInstance()
            .UseOverlayIcon(new TaskbarOverlay())
            .Initialize();
        }
    }
}
