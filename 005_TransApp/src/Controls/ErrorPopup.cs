/*
 * Shows a top-most notice window with a fixed warning line above the caller's text.
 */
using CPF.Controls;
using System.Linq;

namespace TransApp.Controls
{
    /// <summary>
    /// 中文拦截提示：显示被拦截的文字，用户点关闭后消失（同一时间只有一个）
    /// </summary>
    public class ErrorPopup : Window
    {
        public string Text { get => GetValue<string>(); set => SetValue(value); }

        public static void Show(string text)
        {
            // An open ErrorPopup is reused if one exists, so repeated calls replace its text
            // instead of stacking windows.
            var popup = Windows.OfType<ErrorPopup>().FirstOrDefault() ?? new ErrorPopup();
            popup.Text = text;
            popup.Show();
        }

        protected override void InitializeComponent()
        {
            Title = "提示";
            Width = 360;
            Height = 180;
            TopMost = true;
            var close = new ElButton { Content = "关闭", IconPostion = IconPostion.None, Classes = "primary", Width = 70, Height = 28, MarginBottom = 12, MarginTop = "Auto" };
            close.Click += (s, e) => Close();
            Children.Add(new WindowFrame(this, new Panel
            {
                Width = "100%",
                Height = "100%",
                Children =
                {
                    new TextBlock { MarginTop = 16, Foreground = "#F56C6C", Text = T.L("ErrorPopup", "检测到中文，已拦截发送") },
                    new TextBlock { MarginTop = 44, MarginLeft = 16, MarginRight = 16, TextWrapping = TextWrapping.Wrap, Bindings = { { "Text", nameof(Text), this } } },
                    close
                }
            }) { MaximizeBox = false, MinimizeBox = false });
        }
    }
}
