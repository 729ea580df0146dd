/*
 * Lays out one auto-reply rule with a nested list of keyword rows bound to its Datas. The buttons
 * hold no handlers; instead they name commands that CPF resolves.
 */
using CPF;
using CPF.Controls;
using TransApp.ViewModel;

namespace TransApp.Controls
{
    /// <summary>
    /// 自动回复规则（AutoReplyItemVM）：备注、群聊可用、关键词列表；
    /// 按钮的 Delete / OnItemClick / DeleteItem 交给列表的 CommandContext（AutoReplyVM）
    /// </summary>
    public class AutoReplyListBoxItemTemplate : ListBoxItem
    {
        protected override void InitializeComponent()
        {
            Width = "100%";
            MarginBottom = 8;
            Children.Add(new StackPanel
            {
                Width = "100%",
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Children =
                        {
                            new ElTextBox { Name = "notes", Classes = "single,el-textbox", Placeholder = "回复内容", Width = 100, Height = 28, Bindings = { { nameof(TextBox.Text), nameof(AutoReplyItemVM.Notes) } } },
                            new ElSwitch { Name = "useGroup", MarginLeft = 6, ToolTip = "群聊可用", Bindings = { { nameof(ElSwitch.IsChecked), nameof(AutoReplyItemVM.UseGroup) } } },
                            NewButton("\uf1f8", "删除规则", "Delete")
                        }
                    },
                    new ListBox
                    {
                        Name = "keyWords",
                        Width = "100%",
                        ItemTemplate = typeof(KeyWordItem),
                        Bindings = { { nameof(ListBox.Items), nameof(AutoReplyItemVM.Datas) } }
                    },
                    NewButton("\ue723", "添加关键词", "OnItemClick")
                }
            });
        }

        /// <summary>
        /// The command is named by a string and receives the sender and event args, so the target
        /// method must accept both. The compiler does not catch a misspelled name.
        /// </summary>
        static FaButton NewButton(string icon, string toolTip, string command) => new FaButton
        {
            Text = icon,
            ToolTip = toolTip,
            IconPostion = IconPostion.Left,
            Width = 24,
            Height = 24,
            Background = null,
            BorderFill = null,
            Commands = { { nameof(Button.Click), command, null, CommandParameter.EventSender, CommandParameter.EventArgs } }
        };

        /// <summary>关键词（AutoReplyItemInfoVM）</summary>
        class KeyWordItem : ListBoxItem
        {
            protected override void InitializeComponent()
            {
                Width = "100%";
                Children.Add(new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        new ElTextBox { Name = "keyWord", Classes = "single,el-textbox", Placeholder = "关键词", Width = 100, Height = 28, Bindings = { { nameof(TextBox.Text), nameof(AutoReplyItemInfoVM.KeyWord) } } },
                        new ElSwitch { Name = "allEquals", MarginLeft = 6, ToolTip = "全词匹配", Bindings = { { nameof(ElSwitch.IsChecked), nameof(AutoReplyItemInfoVM.AllEquals) } } },
                        NewButton("\uf1f8", "删除关键词", "DeleteItem")
                    }
                });
            }
        }
    }
}
