/*
 * Blocked-contact row that forwards username clicks and unblock clicks to an
 * IConversationListItemActions data context.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using CPF.Input;
using CPF.Styling;

namespace SignalCpf.Controls;

public class BlockedListItem : ListBoxItem
{
    protected override void InitializeComponent()
    {
        Width = "100%";
        Height = 56;
        Background = "Transparent";
        MarginTop = 2;
        MarginBottom = 2;
        CornerRadius = "10";

        Children.Add(new Panel
        {
            Width = "100%",
            Height = "100%",
            Children =
            {
                new TextBlock
                {
                    FontSize = 14,
                    FontStyle = FontStyles.Bold,
                    Foreground = AppTheme.Text,
                    MarginLeft = 12,
                    MarginRight = 110,
                    Bindings =
                    {
                        { "Text", "Title" },
                        { "MarginTop", "HasUsernameLine", null, BindingMode.OneWay, a => a is true ? 10 : 18 }
                    }
                },
                new TextBlock
                {
                    FontSize = 12,
                    Foreground = "#3A76F0",
                    MarginLeft = 12,
                    MarginTop = 32,
                    MarginRight = 110,
                    Bindings =
                    {
                        { "Text", "UsernameLine" },
                        { "Visibility", "HasUsernameLine", null, BindingMode.OneWay, a => a is true ? Visibility.Visible : Visibility.Collapsed }
                    },
                    Commands =
                    {
                        {
                            "MouseDown", (s, e) =>
                            {
                                if (e is not MouseButtonEventArgs mb || mb.MouseButton != MouseButton.Left) return;
                                if (DataContext is not IConversationListItemActions vm) return;
                                vm.CopyUsernameFromSettings?.Invoke();
                                mb.Handled = true;
                            }
                        }
                    }
                },
                new Button
                {
                    Content = "取消屏蔽",
                    Width = 88, Height = 32,
                    MarginTop = 12,
                    MarginRight = 12,
                    Background = "#E7E7E7",
                    Foreground = "#1B1B1B",
                    BorderFill = "Transparent",
                    CornerRadius = "8",
                    FontSize = 12,
                    Bindings =
                    {
                        { "MarginLeft", "Title", null, BindingMode.OneWay, _ => "auto" }
                    },
                    Commands =
                    {
                        {
                            "Click", (s, e) =>
                            {
                                if (DataContext is not IConversationListItemActions vm) return;
                                vm.UnblockFromSettings?.Invoke();
                            }
                        }
                    }
                }
            }
        });

        Triggers.Add(new Trigger
        {
            Property = nameof(IsMouseOver),
            PropertyConditions = a => (bool)a,
            Setters = { { "Background", AppTheme.RowHover } }
        });
    }

    protected override void OnInitialized() => base.OnInitialized();
}
