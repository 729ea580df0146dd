/*
 * Shows one fan remark, its time formatted as yyyy-MM-dd HH:mm, and a delete button.
 */
using CPF;
using CPF.Controls;
using TransApp.ViewModel;

namespace TransApp.Controls
{
    /// <summary>
    /// 粉丝备注列表的一项（FanRemarkItemVM）：备注、时间与删除
    /// </summary>
    public class ListBoxItemFanRemark : ListBoxItem
    {
        protected override void InitializeComponent()
        {
            Width = "100%";
            MarginBottom = 4;
            var delete = new FaButton { Text = "\uf1f8", ToolTip = "删除", IconPostion = IconPostion.Left, Width = 20, Height = 20, MarginRight = 2, Background = null, BorderFill = null };
            delete.Click += (s, e) => (FindParent<ListBox>()?.DataContext as FanRemarkVM)?.DeleteItem(this, e);
            Children.Add(new Panel
            {
                Width = "100%",
                Children =
                {
                    new TextBlock { Name = "remake", MarginLeft = 4, MarginRight = 24, TextWrapping = TextWrapping.Wrap, Bindings = { { nameof(TextBlock.Text), nameof(FanRemarkItemVM.Remake) } } },
                    new TextBlock { Name = "createdAt", MarginTop = 22, MarginLeft = 4, FontSize = 11, Foreground = "#909399", Bindings = { { nameof(TextBlock.Text), nameof(FanRemarkItemVM.createdAt), null, BindingMode.OneWay, (System.DateTime t) => t.ToString("yyyy-MM-dd HH:mm") } } },
                    delete
                }
            });
        }

        /// <summary>
        /// Walks up Parent to the first T. The delete button uses this to reach the enclosing
        /// ListBox's FanRemarkVM and does nothing if there is none.
        /// </summary>
        T FindParent<T>() where T : UIElement
        {
            var parent = Parent;
            while (parent != null && !(parent is T))
                parent = parent.Parent;
            return parent as T;
        }
    }
}
