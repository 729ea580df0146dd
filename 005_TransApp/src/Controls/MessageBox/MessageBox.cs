/*
 * Static shortcuts that create a MessageBoxImpl, show it as a dialog and return its Result.
 */
using CPF.Controls;

namespace TransApp.Controls.MessageBox
{
    /// <summary>
    /// 模态提示框：等用户关闭后返回结果
    /// </summary>
    public static class MessageBox
    {
        /// <summary>
        /// Uses a single OK button and no icon.
        /// </summary>
        public static MessageBoxResult Show(string text, string caption = null, Window owner = null)
        {
            return Show(text, caption, MessageBoxButton.OK, MessageBoxImage.None, owner);
        }

        public static MessageBoxResult Show(string text, string caption, MessageBoxImage image, Window owner = null)
        {
            return Show(text, caption, MessageBoxButton.OK, image, owner);
        }

        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage image, Window owner = null)
        {
            var box = new MessageBoxImpl(text, caption, button, image);
            // ShowDialogSync waits for the window to close, so Result is read after the user's
            // choice.
            box.ShowDialogSync(owner);
            return box.Result;
        }
    }
}
