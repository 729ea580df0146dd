/*
 * Only sets horizontal orientation at construction, so items flow left to right.
 */
using CPF.Controls;

namespace TransApp.Controls
{
    /// <summary>横向的账户列表（账户列表置顶时）</summary>
    public class ChatListBox : ListBox
    {
        public ChatListBox()
        {
            Orientation = Orientation.Horizontal;
        }
    }
}
