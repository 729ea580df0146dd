/*
 * Builds the dialog window behind MessageBox. The constructor stores the text, button set and
 * icon, and InitializeComponent lays them out. Each button writes its result to both Result and
 * DialogResult before closing.
 */
using CPF;
using CPF.Controls;

namespace TransApp.Controls.MessageBox
{
    /// <summary>
    /// 提示框窗口：文字、图标与按钮（确定/取消 或 是/否），Result 为用户的选择
    /// </summary>
    public class MessageBoxImpl : Window
    {
        readonly string text;
        readonly MessageBoxButton button;
        readonly MessageBoxImage image;

        public MessageBoxImpl(string text, string caption = null, MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None)
        {
            this.text = text;
            this.button = button;
            this.image = image;
            Title = caption ?? "提示";
        }

        /// <summary>
        /// Starts as Cancel, so a window closed without a button click reports Cancel.
        /// </summary>
        public MessageBoxResult Result { get; private set; } = MessageBoxResult.Cancel;

        /// <summary>
        /// Yes and OK both map to MessageBoxResult.OK, and No and Cancel both map to Cancel. A
        /// caller therefore reads the same results from YesNo as from OKCancel.
        /// </summary>
        protected override void InitializeComponent()
        {
            Width = 360;
            Height = 160;
            CanResize = false;
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, MarginBottom = 12, MarginRight = 12, MarginLeft = "Auto", MarginTop = "Auto" };
            buttons.Children.Add(NewButton(button == MessageBoxButton.YesNo ? "是" : "确定", MessageBoxResult.OK));
            if (button != MessageBoxButton.OK)
                buttons.Children.Add(NewButton(button == MessageBoxButton.YesNo ? "否" : "取消", MessageBoxResult.Cancel));
            Children.Add(new WindowFrame(this, new Panel
            {
                Width = "100%",
                Height = "100%",
                Children =
                {
                    new TextBlock
                    {
                        Name = "icon",
                        MarginLeft = 16,
                        MarginTop = 20,
                        FontSize = 20,
                        Foreground = image == MessageBoxImage.Hand ? "#F56C6C" : "#409EFF",
                        Text = image == MessageBoxImage.Question ? "?" : image == MessageBoxImage.Hand ? "×" : "",
                    },
                    new TextBlock { Name = "text", MarginLeft = 48, MarginTop = 20, MarginRight = 16, TextWrapping = TextWrapping.Wrap, Text = text },
                    buttons
                }
            }) { MaximizeBox = false, MinimizeBox = false });
        }

        ElButton NewButton(string content, MessageBoxResult result)
        {
            var b = new ElButton { Content = content, IconPostion = IconPostion.None, MarginLeft = 8, Width = 70, Height = 28, Classes = result == MessageBoxResult.OK ? "primary" : "" };
            b.Click += (s, e) =>
            {
                Result = result;
                DialogResult = result;
                Close();
            };
            return b;
        }
    }
}
