/*
 * Builds one account row in code, binding to the BaseApp data context for its image, name, user
 * and unread count. Every action is forwarded to the nearest AppCenterView ancestor, found by
 * walking up Parent. Subclasses switch to the narrow layout by overriding Compact.
 */
using CPF;
using CPF.Controls;
using CPF.Input;
using TransApp.View;

namespace TransApp.Controls
{
    /// <summary>
    /// 账户列表（左侧）的一项（BaseApp）：图标、名称、当前用户、未读数；
    /// 右键菜单上移/下移/休眠，编辑与删除按钮，拖动排序，都交给所在的 AppCenterView
    /// </summary>
    public class AppListItem : ListBoxItem
    {
        /// <summary>置顶的横向列表只显示名称的后三个字</summary>
        protected virtual bool Compact => false;

        /// <summary>
        /// Dragging carries the row's ID as text. A drop on another row calls DropExchange with the
        /// target ID first, while a drop on itself or without IDs is ignored.
        /// </summary>
        protected override void InitializeComponent()
        {
            Width = Compact ? 60 : "100%";
            Height = Compact ? 48 : 56;
            AllowDrop = true;
            ContextMenu = new ContextMenu
            {
                Items =
                {
                    NewMenuItem("上移", (s, e) => AppCenter?.MoveUp(s, e)),
                    NewMenuItem("下移", (s, e) => AppCenter?.MoveDown(s, e)),
                    NewMenuItem("休眠", (s, e) => AppCenter?.Sleep(s, e)),
                }
            };
            var panel = new Panel
            {
                Width = "100%",
                Height = "100%",
                Children =
                {
                    new Picture
                    {
                        MarginLeft = 4,
                        Width = 28,
                        Height = 28,
                        Stretch = Stretch.UniformToFill,
                        Bindings = { { nameof(Picture.Source), nameof(BaseApp.AppImage) } }
                    },
                    new TextBlock
                    {
                        Name = "appName",
                        MarginLeft = Compact ? 4 : 36,
                        MarginTop = Compact ? 32 : 8,
                        Bindings = { { nameof(TextBlock.Text), Compact ? nameof(BaseApp.ShortName) : nameof(BaseApp.AppName) } }
                    },
                    new Border
                    {
                        MarginTop = 2,
                        MarginRight = 2,
                        Width = 18,
                        Height = 18,
                        CornerRadius = "9",
                        Background = "#F56C6C",
                        BorderFill = null,
                        Bindings = { { nameof(Visibility), nameof(BaseApp.UnreadMessageCount), null, BindingMode.OneWay, (int n) => n > 0 ? Visibility.Visible : Visibility.Collapsed } },
                        Child = new TextBlock { Name = "unread", FontSize = 10, Foreground = "#FFFFFF", Bindings = { { nameof(TextBlock.Text), nameof(BaseApp.UnreadMessageCount) } } }
                    }
                }
            };
            if (!Compact)
            {
                panel.Children.Add(new TextBlock { Name = "currentUser", MarginLeft = 36, MarginTop = 30, FontSize = 11, Foreground = "#909399", Bindings = { { nameof(TextBlock.Text), nameof(BaseApp.CurrentUser) } } });
                panel.Children.Add(IconButton("\uf044", "编辑", 24, (s, e) => AppCenter?.EditChat(s, e)));
                panel.Children.Add(IconButton("\uf1f8", "删除", 2, (s, e) => AppCenter?.DeleteChat(s, e)));
            }
            Children.Add(panel);
            Commands.Add(nameof(MouseDown), (s, e) => DragDrop.DoDragDrop(DragDropEffects.Move, (DataFormat.Text, (DataContext as BaseApp)?.ID)));
            Commands.Add(nameof(DragEnter), (s, e) => (e as DragEventArgs).DragEffects = DragDropEffects.Move);
            Commands.Add(nameof(Drop), (s, e) =>
            {
                var source = (e as DragEventArgs).Data.GetData(DataFormat.Text)?.ToString();
                var target = (DataContext as BaseApp)?.ID;
                if (source != null && target != null && source != target)
                    AppCenter?.DropExchange(target, source);
            });
        }

        MenuItem NewMenuItem(string header, System.Action<MenuItem, RoutedEventArgs> action)
        {
            // 右键菜单不在元素树里：点击时取本项账户的 ID
            var item = new MenuItem { Header = header };
            // Tag is set on every click, so it holds the row's current ID even if the DataContext
            // changed after the menu was built.
            item.Click += (s, e) => { item.Tag = (DataContext as BaseApp)?.ID; action(item, e); };
            return item;
        }

        FaButton IconButton(string icon, string toolTip, float marginRight, System.Action<FaButton, RoutedEventArgs> action)
        {
            // Tag is bound to the account ID, so the button passed as sender carries it.
            var button = new FaButton { Text = icon, ToolTip = toolTip, IconPostion = IconPostion.Left, FontSize = 12, Width = 20, Height = 20, MarginTop = 30, MarginRight = marginRight, Background = null, BorderFill = null, Bindings = { { nameof(Tag), nameof(BaseApp.ID) } } };
            button.Click += (s, e) => action(button, e);
            return button;
        }

        /// <summary>所在的账户中心</summary>
        AppCenterView AppCenter
        {
            get
            {
                var parent = Parent;
                // Returns null when no AppCenterView encloses the row, and every forwarding call
                // then does nothing through ?.
                while (parent != null && !(parent is AppCenterView))
                    parent = parent.Parent;
                return parent as AppCenterView;
            }
        }
    }
}
