/*
 * Adds a text property and an icon position to Button, both kept in CPF's property store.
 */
using CPF;
using CPF.Controls;

namespace TransApp.Controls
{
    /// <summary>
    /// Element 风格按钮：Text 为图标字符，IconPostion 为图标位置（None 时不显示图标）
    /// </summary>
    public class ElButton : Button
    {
        public string Text { get => GetValue<string>(); set => SetValue(value); }

        /// <summary>
        /// The metadata makes Left the default, so an icon shows unless None is set.
        /// </summary>
        [PropertyMetadata(IconPostion.Left)]
        public IconPostion IconPostion { get => GetValue<IconPostion>(); set => SetValue(value); }
    }
}
