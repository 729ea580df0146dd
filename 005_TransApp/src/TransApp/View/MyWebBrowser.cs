using CPF.CefGlue;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace TransApp.View
{
    /// <summary>
    /// 内嵌浏览器：ID 区分账户；DataContext（BaseAppVM）上标了 [JSFunction] 的方法供页面调用
    /// </summary>
    public class MyWebBrowser : WebBrowser
    {
        public string ID { get => GetValue<string>(); set => SetValue(value); }

        /// <summary>页面可调用的方法（按名称）</summary>
        public IReadOnlyDictionary<string, MethodInfo> JSFunctions => DataContext == null
            ? new Dictionary<string, MethodInfo>()
            : DataContext.GetType().GetMethods().Where(m => m.IsDefined(typeof(JSFunctionAttribute), true)).ToDictionary(m => m.Name);

        /// <summary>页面调用 window.name(args)</summary>
        public object InvokeJSFunction(string name, params object[] args)
        {
            if (!JSFunctions.TryGetValue(name, out var method))
                throw new MissingMethodException(name);
            return method.Invoke(DataContext, args);
        }
    }
}
