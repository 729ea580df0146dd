/*
 * Base class for the app started by AppBuilder. Subclasses implement OnStartup, may override
 * SetOverlayIcon, and can hook ShutdownCefRuntime to an exit event.
 */
using CPF.CefGlue;

namespace TransApp.Core
{
    /// <summary>
    /// 应用基类：AppBuilder.Initialize 注册好服务后调用 OnStartup
    /// </summary>
    public abstract class CoreApplication
    {
        public abstract void OnStartup();

        public virtual void SetOverlayIcon(IOverlayIcon overlayIcon)
        {
        }

        //程序退出时关闭浏览器内核（macOS: MonoMac.AppDelegate.Terminating）
        public static void ShutdownCefRuntime(object sender, EventArgs e)
        {
            CefRuntime.Shutdown();
        }
    }
}
