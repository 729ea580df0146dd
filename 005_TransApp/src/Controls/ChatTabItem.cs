/*
 * Adds one fill property, stored through CPF's GetValue/SetValue property system.
 */
using CPF;
using CPF.Controls;

namespace TransApp.Controls
{
    /// <summary>智能体标签：标题前的圆形头像 EllipseFill</summary>
    public class ChatTabItem : TabItem
    {
        public ViewFill EllipseFill { get => GetValue<ViewFill>(); set => SetValue(value); }
    }
}
