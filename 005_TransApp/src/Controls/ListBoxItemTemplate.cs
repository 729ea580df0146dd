/*
 * Shows a quick reply's title and content. The send button invokes OnSendMsg by name with the
 * sender and event args.
 */
using CPF;
using CPF.Controls;
using TransApp.ViewModel;

namespace TransApp.Controls
{
    /// <summary>
    /// 快捷回复列表的一项（QuickReplyItemVM）：标题、内容与“发送”按钮（OnSendMsg 交给当前账户）
    /// </summary>
    public class ListBoxItemTemplate : ListBoxItem
    {
        protected override void InitializeComponent()
        {
            Width = "100%";
            MarginBottom = 6;
            Children.Add(new StackPanel
            {
                Width = "100%",
                Children =
                {
                    new TextBlock { Name = "name", FontSize = 14, Bindings = { { nameof(TextBlock.Text), nameof(QuickReplyItemVM.Name) } } },
                    new TextBlock { Name = "content", FontSize = 12, Foreground = "#606266", TextWrapping = TextWrapping.Wrap, Bindings = { { nameof(TextBlock.Text), nameof(QuickReplyItemVM.Content) } } },
                    new Button
                    {
                        Name = "send",
                        Classes = "send",
                        Content = "发送",
                        Width = 60,
                        Height = 24,
                        MarginLeft = "Auto",
                        Commands = { { nameof(Button.Click), "OnSendMsg", null, CommandParameter.EventSender, CommandParameter.EventArgs } }
                    }
                }
            });
        }
    }
}
