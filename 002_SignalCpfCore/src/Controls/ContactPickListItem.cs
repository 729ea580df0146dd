/*
 * Contact-picker row where the name drops from 10 to 18 pixels from the top when no username line
 * shows.
 */
using System;
using CPF;
using CPF.Controls;
using CPF.Drawing;
using CPF.Input;
using CPF.Styling;

namespace SignalCpf.Controls;

/// <summary>
/// 选择联系人列表项（有 @用户名 时显示用户名行）。
/// </summary>
public class ContactPickListItem : ListBoxItem
{
    /// <summary>
    /// A left click copies the username only when the data context supplies CopyUsername, and only
    /// then marks the event handled.
    /// </summary>
    protected override void InitializeComponent()
    {
        Width = "100%";
        Height = 56;
        Background = "Transparent";
        MarginLeft = 8;
        MarginRight = 8;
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
                    Width = 40, Height = 40,
                    MarginLeft = 8, MarginTop = 8,
                    Background = "#C5C8CE",
                    CornerRadius = "20",
                    Child = new TextBlock
                    {
                        FontSize = 16,
                        FontStyle = FontStyles.Bold,
                        Foreground = "#FFFFFF",
                        MarginLeft = 13,
                        MarginTop = 8,
                        Bindings =
                        {
                            { "Text", "Initial" }
                        }
                    }
                },
                new TextBlock
                {
                    FontSize = 14,
                    FontStyle = FontStyles.Bold,
                    Foreground = AppTheme.Text,
                    MarginLeft = 60,
                    Bindings =
                    {
                        { "Text", "DisplayName" },
                        { "MarginTop", "HasUsernameLine", null, BindingMode.OneWay, a => a is true ? 10 : 18 }
                    }
                },
                new TextBlock
                {
                    FontSize = 12,
                    Foreground = "#3A76F0",
                    MarginLeft = 60,
                    MarginTop = 32,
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
                                Action copy = (DataContext as IUsernameCopyActions)?.CopyUsername;
                                if (copy == null) return;
                                copy();
                                mb.Handled = true;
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
