using CPF.CefGlue;

namespace TransApp.View
{
    /// <summary>
    /// 内嵌浏览器：ID 区分账户；DataContext（BaseAppVM）上标了 [JSFunction] 的方法供页面调用
    /// </summary>
    public class MyWebBrowser : WebBrowser
    {
        public string ID { get => GetValue<string>(); set => SetValue(value); }
    }
}
