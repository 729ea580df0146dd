/*
 * Shows a notice title and date. Each double-click opens a new HomeListWindow for the bound
 * notice.
 */
using CPF;
using CPF.Controls;
using TransApp.View;
using TransApp.ViewModel;

namespace TransApp.Controls
{
    /// <summary>
    /// 主页公告的一项（HomeListVM）：标题与日期，双击打开公告窗口
    /// </summary>
    public class HomeListBoxTemplate : ListBoxItem
    {
        protected override void InitializeComponent()
        {
            Width = "100%";
            Height = 30;
            Children.Add(new Panel
            {
                Width = "100%",
                Children =
                {
                    new TextBlock { Name = "title", MarginLeft = 4, MarginRight = 90, TextTrimming = TextTrimming.CharacterEllipsis, Bindings = { { nameof(TextBlock.Text), nameof(HomeListVM.Title) } } },
                    new TextBlock { Name = "time", MarginRight = 4, Foreground = "#909399", Bindings = { { nameof(TextBlock.Text), nameof(HomeListVM.CratedTime) } } }
                }
            });
            Commands.Add(nameof(DoubleClick), (s, e) =>
            {
                if (DataContext is HomeListVM vm)
                    new HomeListWindow(vm.PromotionNotice).Show();
            });
        }
    }
}
