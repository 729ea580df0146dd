/*
 * Lays out one app-bar tile and tints its background light blue while the item is selected.
 */
using CPF;
using CPF.Controls;
using TransApp.ViewModel;

namespace TransApp.Controls
{
    /// <summary>
    /// 主窗体左侧应用栏的一项（AppItemVM）：图标、名称提示、未读账户数
    /// </summary>
    public class IconListBoxItemTemplate : ListBoxItem
    {
        protected override void InitializeComponent()
        {
            Width = "100%";
            Height = 60;
            Children.Add(new Panel
            {
                Width = "100%",
                Height = "100%",
                Bindings = { { nameof(ToolTip), nameof(AppItemVM.AppName) } },
                Children =
                {
                    new Picture
                    {
                        Width = 40,
                        Height = 40,
                        Stretch = Stretch.UniformToFill,
                        Bindings = { { nameof(Picture.Source), nameof(AppItemVM.AppImage) } }
                    },
                    new TextBlock
                    {
                        Name = "appName",
                        MarginTop = 44,
                        FontSize = 10,
                        Bindings = { { nameof(TextBlock.Text), nameof(AppItemVM.AppName) } }
                    },
                    new Border
                    {
                        MarginTop = 2,
                        MarginRight = 8,
                        Width = 18,
                        Height = 18,
                        CornerRadius = "9",
                        Background = "#F56C6C",
                        BorderFill = null,
                        Bindings = { { nameof(Visibility), nameof(AppItemVM.UnreadAppCount), null, BindingMode.OneWay, (int n) => n > 0 ? Visibility.Visible : Visibility.Collapsed } },
                        Child = new TextBlock
                        {
                            Name = "unread",
                            FontSize = 10,
                            Foreground = "#FFFFFF",
                            Bindings = { { nameof(TextBlock.Text), nameof(AppItemVM.UnreadAppCount) } }
                        }
                    }
                }
            });
            Bindings.Add(nameof(Background), nameof(IsSelected), this, BindingMode.OneWay, (bool b) => b ? "229,243,251" : null);
        }
    }
}
