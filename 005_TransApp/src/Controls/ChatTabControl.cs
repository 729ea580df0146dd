/*
 * Places the tab strip on the left when constructed; all other behaviour is inherited.
 */
using CPF.Controls;

namespace TransApp.Controls
{
    /// <summary>智能体标签页（左侧竖排）</summary>
    public class ChatTabControl : TabControl
    {
        public ChatTabControl()
        {
            TabStripPlacement = Dock.Left;
        }
    }
}
