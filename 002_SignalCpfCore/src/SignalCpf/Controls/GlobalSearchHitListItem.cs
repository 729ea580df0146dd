/*
 * Builds a search-result row bound to title, username, snippet and time; a left click on the
 * username line calls CopyUsername and marks the event handled.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using CPF.Input;
using CPF.Styling;

namespace SignalCpf.Controls;

/// <summary>全局搜索列表项，左键点击用户名行时调用 <see cref="IUsernameCopyActions.CopyUsername" /> 复制。</summary>
public class GlobalSearchHitListItem : ListBoxItem {
    protected override void InitializeComponent() {
        Width = "100%";
        Height = 56;
        Background = "Transparent";
        MarginLeft = 8;
        MarginRight = 8;
        MarginTop = 1;
        MarginBottom = 1;
        CornerRadius = "10";
        Children.Add(new Panel {
            Width = "100%",
            Height = "100%",
            Children = {
                new StackPanel {
                    Orientation = Orientation.Horizontal,
                    MarginLeft = 12,
                    MarginTop = 8,
                    MarginRight = 56,
                    Children = {
                        new TextBlock {
                            FontSize = 13,
                            FontStyle = FontStyles.Bold,
                            Foreground = AppTheme.Text,
                            Bindings = {
                                { "Text", "ConversationTitle" }
                            }
                        },
                        new TextBlock {
                            FontSize = 12,
                            Foreground = "#3A76F0",
                            MarginLeft = 8,
                            Bindings = {
                                {
                                    "Visibility",
                                    "HasUsernameLine",
                                    null,
                                    BindingMode.OneWay,
                                    value => value is bool b && b ? Visibility.Visible : Visibility.Collapsed
                                },
                                { "Text", "UsernameLine" }
                            },
                            Commands = {
                                {
                                    "MouseDown",
                                    (_, e) => {
                                        if (e is not MouseButtonEventArgs { MouseButton: MouseButton.Left, } m ||
                                            DataContext is not IUsernameCopyActions { CopyUsername: { } copy, })
                                            return;
                                        copy();
                                        m.Handled = true;
                                    }
                                }
                            }
                        }
                    }
                },
                new SearchHighlightLabel {
                    FontSize = 12,
                    Foreground = AppTheme.Muted,
                    FontFamily = "Microsoft YaHei UI",
                    MarginLeft = 12,
                    MarginTop = 28,
                    MarginRight = 56,
                    Bindings = {
                        { "Text", "Snippet" },
                        { "Query", "Query" }
                    }
                },
                new TextBlock {
                    FontSize = 11,
                    Foreground = AppTheme.Muted,
                    MarginTop = 10,
                    MarginRight = 12,
                    Bindings = {
                        { "Text", "TimeLabel" },
                        { "MarginLeft", "TimeLabel", null, BindingMode.OneWay, _ => "auto" }
                    }
                }
            }
        });
        Triggers.Add(new Trigger {
            Property = "IsMouseOver",
            PropertyConditions = a => (bool)a,
            Setters = {
                { "Background", AppTheme.RowHover }
            }
        });
    }
}
