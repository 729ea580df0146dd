/*
 * Builds the horizontal row under a message bubble: the bound processed display text, a small
 * round button that asks the bound message to retranslate, and an AI mark that is collapsed for
 * outgoing messages. Each part reads its data through bindings to the row's data context. The text
 * and the mark ignore hit testing, so only the button takes input. Each call to Create returns a
 * new element tree; nothing is shared between rows.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using CPF.Input;
using CPF.Styling;
using SignalCpf.Controls.ViewModels;
using Panel = CPF.Controls.Panel;

namespace SignalCpf.Controls;

/// <summary>译文 + 重译小圆按钮 + AI 内联标记。</summary>
internal static class TranslationLine
{
    /// <param name="maxWidth">气泡内容区最大宽度。</param>
    public static UIElement Create(float maxWidth)
    {
        // Takes 44 pixels off for the trailing icons, since the two 16-pixel icons with their 6
        // and 4 pixel margins take up 42 of them. Example: maxWidth 300 gives 256, and maxWidth 60
        // falls to the floor of 40.
        var bubbleWidth = Math.Max(40, maxWidth - 44);
        var text = new EmojiTextBlock
        {
            FontFamily = "Microsoft YaHei UI",
            IsHitTestVisible = false,
            Bindings =
            {
                { nameof(TextBlock.Text), "ProcessedDisplay" },
                { nameof(TextBlock.Foreground), "ProcessedForeground" },
                { nameof(TextBlock.FontSize), "ProcessedFontSize" }
            }
        };
        text.UseContentWidth(bubbleWidth);

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Width = float.NaN,
            Height = "auto",
            MarginTop = 2,
            Children =
            {
                text,
                CircleButton(),
                AiMark()
            }
        };
    }

    private static UIElement CircleButton()
    {
        var btn = new Button
        {
            Width = 16, Height = 16,
            MarginLeft = 6, MarginTop = 2,
            Padding = "0",
            CornerRadius = "8",
            Background = "#2C6BED",
            BorderFill = "Transparent",
            BorderStroke = "0",
            Content = new TextBlock
            {
                Text = "↻",
                FontSize = 11, Width = 16,
                Foreground = "#FFFFFF",
                TextAlignment = TextAlignment.Center,
                IsHitTestVisible = false
            }
        };
        // The view model is read from DataContext at press time, so the button acts on whichever
        // message the row is bound to at that moment.
        btn.MouseDown += (_, e) =>
        {
            // Presses of any button other than the left one return early and stay unhandled.
            if (e is not { MouseButton: MouseButton.Left })
                return;
            if (btn.DataContext is MessageItemViewModel vm)
                vm.RequestRetranslate();
            // Marked handled even when the context is not a MessageItemViewModel, so a press on
            // the button is consumed whether or not a retranslate was requested.
            e.Handled = true;
        };
        return btn;
    }

    // "AI" 小方标记：自己发出的气泡中隐藏
    private static UIElement AiMark() =>
        new Border
        {
            Width = 16, Height = 16,
            MarginLeft = 4, MarginTop = 2,
            CornerRadius = "8",
            Background = "#111111",
            BorderStroke = "0",
            IsHitTestVisible = false,
            Bindings =
            {
                { nameof(UIElement.Visibility), "IsOutgoing", null, BindingMode.OneWay, static a => a is true ? Visibility.Collapsed : Visibility.Visible }
            },
            Child = new TextBlock
            {
                Text = "AI",
                FontSize = 7,
                Foreground = "#FFFFFF",
                Width = 16,
                MarginTop = 3,
                TextAlignment = TextAlignment.Center,
                IsHitTestVisible = false
            }
        };
}
