/*
 * Builds an account row that binds its avatar initial, title, subtitle and switch button to an
 * AccountSlotViewModel.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using CPF.Styling;
using SignalCpf.Controls.ViewModels;

namespace SignalCpf.Controls;

/// <summary>
/// 账户切换列表项：头像/名称/副标题，右侧为切换按钮。
/// </summary>
public class AccountListItem : ListBoxItem
{
    /// <summary>
    /// The button's MarginLeft binding always yields "auto", so the button stays beside the
    /// 12-pixel right margin.
    /// </summary>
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
                new Border
                {
                    BorderStroke = "0",
                    Width = 36, Height = 36,
                    MarginLeft = 10, MarginTop = 10,
                    Background = "#C5C8CE",
                    CornerRadius = "18",
                    Child = new TextBlock
                    {
                        FontSize = 14,
                        FontStyle = FontStyles.Bold,
                        Foreground = "#FFFFFF",
                        MarginLeft = 12,
                        MarginTop = 7,
                        Bindings =
                        {
                            { "Text", nameof(AccountSlotViewModel.Initial) }
                        }
                    }
                },
                new TextBlock
                {
                    FontSize = 14,
                    FontStyle = FontStyles.Bold,
                    Foreground = AppTheme.Text,
                    MarginLeft = 56,
                    MarginTop = 10,
                    MarginRight = 96,
                    Bindings =
                    {
                        { "Text", nameof(AccountSlotViewModel.Title) }
                    }
                },
                new TextBlock
                {
                    FontSize = 12,
                    Foreground = "#6B6B6B",
                    MarginLeft = 56,
                    MarginTop = 30,
                    MarginRight = 96,
                    Bindings =
                    {
                        { "Text", nameof(AccountSlotViewModel.Subtitle) }
                    }
                },
                new Button
                {
                    Width = 72, Height = 28,
                    MarginTop = 14,
                    MarginRight = 12,
                    Background = "#E7E7E7",
                    Foreground = "#1B1B1B",
                    BorderFill = "Transparent",
                    CornerRadius = "8",
                    FontSize = 12,
                    Bindings =
                    {
                        { "MarginLeft", nameof(AccountSlotViewModel.Title), null, BindingMode.OneWay, _ => "auto" },
                        { "Content", nameof(AccountSlotViewModel.ActionLabel) },
                        { "IsEnabled", nameof(AccountSlotViewModel.CanSwitch) }
                    },
                    Commands =
                    {
                        {
                            "Click", (s, _) =>
                            {
                                if (DataContext is AccountSlotViewModel vm)
                                    vm.SwitchCommand.ExecuteAsync(vm.InstanceName);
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
