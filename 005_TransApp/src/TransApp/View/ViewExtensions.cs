/*
 * Fluent helpers that each register something on an element and return that same element, so setup
 * can be chained inside object initialisers and expressions.
 */
using CPF;
using CPF.Controls;
using System;

namespace TransApp.View
{
    /// <summary>
    /// 在表达式里设置附加属性、命令与点击的扩展方法
    /// </summary>
    static class ViewExtensions
    {
        public static T Attach<T, TValue>(this T element, Attached<TValue> attached, TValue value) where T : CpfObject
        {
            // Goes straight to Attacheds.Add; the result of adding the same attached property
            // twice depends on that collection.
            element.Attacheds.Add(attached, value);
            return element;
        }

        public static T SetCommand<T>(this T element, string eventName, Action<CpfObject, object> action) where T : CpfObject
        {
            element.Commands.Add(eventName, action);
            return element;
        }

        public static T OnClick<T>(this T button, Action action) where T : ButtonBase
        {
            // The lambda drops sender and event arguments and is never unsubscribed.
            button.Click += (s, e) => action();
            return button;
        }

        /// <summary>颜色/画刷字符串转为填充</summary>
        public static ViewFill BrushConverter(this string fill) => fill;
    }
}
