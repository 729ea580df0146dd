/*
 * Adds only a Placeholder string property, stored in CPF's property system.
 */
using CPF.Controls;

namespace TransApp.Controls
{
    /// <summary>Element 风格输入框（Placeholder 为空时的提示）</summary>
    public class ElTextBox : TextBox
    {
        public string Placeholder { get => GetValue<string>(); set => SetValue(value); }
    }
}
