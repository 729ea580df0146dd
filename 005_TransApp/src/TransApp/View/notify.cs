/*
 * Shows a closable card that hides itself 10 seconds after the most recent Show call.
 */
using CPF;
using CPF.Controls;
using System.Threading.Tasks;

namespace TransApp.View
{
    /// <summary>
    /// 主页右下角的提示（可用量不足等）：Show 后显示，10 秒后或点 × 关闭
    /// </summary>
    class notify : ContentControl
    {
        int shown;

        protected override void InitializeComponent()
        {
            Background = "#FFFFFF";
            CornerRadius = "8";
            Padding = new Thickness(12);
            Children.Add(new TextBlock
            {
                Name = "close",
                Text = "×",
                MarginRight = 0,
                MarginTop = 0,
                Cursor = Cursors.Hand,
                Commands = { { nameof(MouseDown), (s, e) => Visibility = Visibility.Collapsed } }
            });
        }

        public async void Show()
        {
            // Only the latest call hides the card: after Show at 0s and 6s, the first wake-up sees
            // a newer id, so the card stays until 16s.
            var id = ++shown;
            Visibility = Visibility.Visible;
            await Task.Delay(10000);
            if (id == shown)
                Visibility = Visibility.Collapsed;
        }
    }
}
