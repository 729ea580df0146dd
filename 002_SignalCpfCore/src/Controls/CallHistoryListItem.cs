/*
 * Call-history row with the time label docked right, and the title and preview stacked at the
 * left.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;

namespace SignalCpf.Controls;

public class CallHistoryListItem : ListBoxItem
{
    protected override void InitializeComponent()
    {
        Width = "100%";
        Height = 56;
        Background = "Transparent";
        BorderFill = "Transparent";
        MarginLeft = 8;
        MarginRight = 8;
        MarginTop = 1;
        MarginBottom = 1;
        CornerRadius = "10";

        Children.Add(new DockPanel
        {
            Width = "100%",
            Height = "100%",
            Children =
            {
                new TextBlock
                {
                    [DockPanel.Dock] = Dock.Right,
                    FontSize = 11,
                    Foreground = "#8E8E8E",
                    MarginRight = 12,
                    MarginTop = 20,
                    Bindings =
                    {
                        { "Text", "TimeLabel" }
                    }
                },
                new StackPanel
                {
                    MarginLeft = 12,
                    MarginRight = "auto",
                    MarginTop = 10,
                    Children =
                    {
                        new TextBlock
                        {
                            FontSize = 14,
                            FontStyle = FontStyles.Bold,
                            Foreground = "#1B1B1B",
                            Bindings =
                            {
                                { "Text", "Title" }
                            }
                        },
                        new TextBlock
                        {
                            FontSize = 12,
                            Foreground = "#8E8E8E",
                            MarginTop = 2,
                            Bindings =
                            {
                                { "Text", "Preview" },
                                { "Foreground", "Unseen", null, BindingMode.OneWay, UnseenToPreviewColor }
                            }
                        }
                    }
                }
            }
        });
    }

    protected override void OnInitialized() => base.OnInitialized();

    /// <summary>
    /// Only a true value turns the preview red; false, null or any other value keeps it grey.
    /// </summary>
    private static object UnseenToPreviewColor(object value) =>
        value is true ? "#C33B3B" : "#8E8E8E";
}
