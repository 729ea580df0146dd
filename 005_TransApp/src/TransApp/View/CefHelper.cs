/*
 * Opens a resizable 1000×700 window hosting the browser inside a WindowFrame, using the title as
 * browser ID, and returns it after Show so callers keep a handle.
 */
using CPF.Controls;

namespace TransApp.View
{
    static class CefHelper
    {
        /// <summary>在新窗口中打开网页（如产品购买页）</summary>
        public static Window OpenCefPopup(string url, string title)
        {
            var window = new Window { Title = title, Width = 1000, Height = 700, CanResize = true };
            window.Children.Add(new WindowFrame(window, new MyWebBrowser { ID = title, Url = url, Width = "100%", Height = "100%" }));
            window.Show();
            return window;
        }
    }
}
