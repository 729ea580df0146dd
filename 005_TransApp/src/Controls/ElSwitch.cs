/*
 * Sets IsChecked to false at construction so the switch begins in the off state.
 */
using CPF.Controls;

namespace TransApp.Controls
{
    /// <summary>开关：点击切换 IsChecked，只有开和关两种状态</summary>
    public class ElSwitch : ToggleButton
    {
        public ElSwitch()
        {
            IsChecked = false;
        }
    }
}
