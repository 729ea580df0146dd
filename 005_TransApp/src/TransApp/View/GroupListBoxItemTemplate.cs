/*
 * Draws an app-name tile that recolours on selection or hover. Pressing the tile drags its name as
 * text, and dropping a different name asks the list's EditGroupWindowVM to swap the two.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using CPF.Input;
using CPF.Styling;
using TransApp.ViewModel;

namespace TransApp.View
{
    /// <summary>
    /// @description 群组应用列表项模板，支持 MouseDown 拖动和 Drop 拖拽排序
    /// </summary>
    class GroupListBoxItemTemplate : ListBoxItem
    {
        protected override void InitializeComponent()
        {
            Width = 58;
            MarginBottom = 8;
            Children.Add(new Border
            {
                Width = "100%",
                BorderFill = null,
                IsAntiAlias = true,
                Bindings =
                {
                    { nameof(Border.ToolTip), nameof(AppItemVM.AppName) }
                },
                Child = new Panel
                {
                    Width = "100%",
                    Children =
                    {
                        new Border
                        {
                            AllowDrop = true,
                            BorderType = BorderType.BorderThickness,
                            BorderThickness = new Thickness(1),
                            BorderFill = "#DCDFE6",
                            Background = "#DFE5E7",
                            IsAntiAlias = true,
                            Width = 48,
                            Padding = new Thickness(4),
                            CornerRadius = new CornerRadius(8),
                            Bindings =
                            {
                                { nameof(Border.Background), nameof(IsSelected), this, BindingMode.OneWay, (bool isSelected) => isSelected ? "#11998E" : "#DFE5E7" }
                            },
                            Child = new TextBlock()
                            {
                                Foreground = "#11998E",
                                TextAlignment = TextAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center,
                                IsAntiAlias = true,
                                Width = 40,
                                Bindings =
                                {
                                    { nameof(TextBlock.Text), nameof(AppItemVM.AppName) },
                                    { nameof(TextBlock.Foreground), nameof(IsSelected), this, BindingMode.OneWay, (bool isSelected) => isSelected ? "#FFFFFF" : "#11998E" }
                                },
                                Triggers =
                                {
                                    new Trigger { Property = nameof(UIElement.IsMouseOver), PropertyConditions = (a) => (bool)a, Setters = { { nameof(TextBlock.Foreground), "#FFFFFF" } } }
                                }
                            },
                            Triggers =
                            {
                                new Trigger { Property = nameof(UIElement.IsMouseOver), PropertyConditions = (a) => (bool)a, Setters = { { nameof(Border.Background), "#11998E" } } },
                                new Trigger { Property = nameof(UIElement.IsDragOver), TargetRelation = Relation.Me, PropertyConditions = (a) => (bool)a, Setters = { { nameof(Border.BorderFill), "#f00" } } }
                            },
                            Commands =
                            {
                                { nameof(UIElement.MouseDown), (s, e) =>
                                    {
                                        //拖动
                                        AppItemVM ctx = this.DataContext as AppItemVM;
                                        DragDrop.DoDragDrop(DragDropEffects.Move, (DataFormat.Text, ctx.AppName));
                                    }
                                },
                                { nameof(UIElement.Drop), (s, e) =>
                                    {
                                        var ctx = this.DataContext as AppItemVM;
                                        var data = (e as DragEventArgs).Data.GetData(DataFormat.Text);
                                        if (data != null && data.ToString() != ctx.AppName)
                                        {
                                            //交换位置
                                            var vm = GetListBox().DataContext as EditGroupWindowVM;
                                            vm.DropExchange(data.ToString(), ctx.AppName);
                                        }
                                    }
                                },
                                { nameof(UIElement.DragEnter), (s, e) =>
                                    {
                                        (e as DragEventArgs).DragEffects = DragDropEffects.Move;
                                    }
                                }
                            }
                        }
                    }
                }
            });
            Triggers.Add(new Trigger { Property = nameof(UIElement.IsMouseOver), PropertyConditions = (a) => (bool)a && IsSelected == false, Setters = { { nameof(ContentControl.Background), "#FFFFFF" } } });
            Triggers.Add(new Trigger { Property = nameof(IsSelected), PropertyConditions = (a) => (bool)a, Setters = { { nameof(ContentControl.Background), "#FFFFFF" } } });
        }
        /// <summary> 获取外层 ListBox 控件 </summary>
        private ListBox GetListBox()
        {
            // Walks up the parents to the nearest ListBox and returns null if there is none.
            UIElement parent = this.Parent;
            while (parent != null)
            {
                if (parent is ListBox listBox)
                    return listBox;
                parent = parent.Parent;
            }
            return null;
        }
    }
}
