/*
 * Holds the command-line arguments and the CEF settings that AppBuilder.UseWebBrowser passes to
 * CefRuntime.Initialize; the cache path is computed from Root when the object is created.
 */
using CPF.CefGlue;

namespace TransApp.Core
{
    /// <summary>
    /// 内嵌浏览器的启动设置
    /// </summary>
    public class MyWebBrowserOptions
    {
        public MyWebBrowserOptions(string[] args)
        {
            Args = args;
        }

        public string[] Args { get; }

        //浏览器缓存放在数据目录的 LocalStorage（系统设置的清理缓存删除它）
        public CefSettings Settings { get; } = new CefSettings { CachePath = Path.Combine(AppBuilder.Root, "LocalStorage") };
    }
}
