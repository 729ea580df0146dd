/*
 * Turns an OverlaySpec into a ready-to-add visual tree and produces one of two shapes. If there is
 * a card but no backdrop, the result is a single Border. Otherwise it is a full-size Panel holding
 * an optional click-to-close backdrop, followed by either the card or the bare title/content.
 * Build puts the ZIndex and the visibility binding on the outermost element only. BuildContent and
 * BuildTitle are shared by both shapes. They combine an optional title and optional content into a
 * single element, or into nothing when both are absent. The close action is only ever called from
 * the backdrop's MouseDown handler.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;

namespace SignalCpf.Controls;

/// <summary>
/// <see cref="OverlaySpec"/> 对应的 Visual 树构建器。它抽取了两套弹窗的骨架
/// (visibility 绑定 / 遮罩+卡片 / 标题栏)。
///
/// 返回的 UIElement 由调用方 Add 到自己的 Panel;ZIndex 由 spec.ZIndex 决定,不继承/改父级。
/// </summary>
public static class OverlayShell
{
    public static UIElement Build(OverlaySpec spec, Action close)
    {
        // Both arguments are required even though close is unused when no backdrop is built.
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(close);

        // 没有遮罩、只有卡片。
        if (spec.Card is { } card && spec.Backdrop is null)
        {
            // With no wrapping panel, the card Border itself must carry the ZIndex and the
            // visibility binding.
            var bareCard = new Border();
            bareCard.ZIndex = spec.ZIndex;
            BindVisibility(bareCard, spec.VisibleProperty);
            ApplyCard(bareCard, card);
            bareCard.Child = BuildContent(spec.Title, spec.Content);
            return bareCard;
        }

        // The panel is sized to 100% so that a backdrop inside it covers the whole parent area.
        var root = new Panel { Width = "100%", Height = "100%" };
        root.ZIndex = spec.ZIndex;
        BindVisibility(root, spec.VisibleProperty);

        // The backdrop is added before the card so it comes first in child order, under the card.
        if (spec.Backdrop is { } backdrop)
            root.Children.Add(BuildBackdrop(backdrop, close));

        if (spec.Card is { } cardSpec)
        {
            root.Children.Add(BuildCard(cardSpec, spec.Title, spec.Content));
        }
        else
        {
            // Without a card, the content goes straight into the panel, and AddContent skips null.
            // A spec with neither Title nor Content leaves the panel holding only the backdrop, or
            // nothing at all.
            AddContent(root, BuildContent(spec.Title, spec.Content));
        }

        return root;
    }

    private static void BindVisibility(UIElement element, string visibleProperty)
    {
        // A null property name leaves Visibility at its default, so the element stays shown.
        if (visibleProperty is null)
            return;
        // One-way binding from the named bool property through BoolToVisibility, so the data
        // source drives showing and hiding.
        element.Bindings.Add(
            "Visibility",
            visibleProperty,
            mode: BindingMode.OneWay,
            convert: VisibilityConverters.BoolToVisibility);
    }

    private static UIElement BuildBackdrop(BackdropSpec backdrop, Action close)
    {
        // A zero stroke keeps the full-size backdrop free of an outline.
        var container = new Border { Width = "100%", Height = "100%", BorderStroke = "0" };
        container.Background = backdrop.Color;

        // Only backdrops flagged ClickCloses get a MouseDown command, and it calls close.
        if (backdrop.ClickCloses)
            container.Commands.Add("MouseDown", (_, _) => close());

        return container;
    }

    private static UIElement BuildCard(CardSpec card, TitleSpec? title, UIElement? content)
    {
        // 卡片:Border 容器 + 背景/圆角/内边距/描边 + 外边距/主题色绑定。
        var border = new Border();
        ApplyCard(border, card);
        border.Child = BuildContent(title, content);
        return border;
    }

    private static void ApplyCard(Border border, CardSpec card)
    {
        border.Background = card.Background;
        border.CornerRadius = card.CornerRadius;
        border.Padding = card.Padding;
        border.ClipToBounds = card.ClipToBounds;

        // Only the Border frame kind keeps a stroke. It overrides BorderFill only when one is
        // given, and any other kind forces the stroke to "0".
        if (card.Kind == CardFrame.Border)
        {
            if (card.BorderFill is { } fill)
                border.BorderFill = fill;
            border.BorderStroke = card.BorderStroke;
        }
        else
        {
            border.BorderStroke = "0";
        }

        // Null sizes and margins leave the Border's own defaults in place.
        if (card.Width is not null)
            border.Width = card.Width.Value;
        if (card.Height is not null)
            border.Height = card.Height.Value;
        if (card.MarginTop is not null)
            border.MarginTop = card.MarginTop.Value;
        if (card.MarginRight is not null)
            border.MarginRight = card.MarginRight.Value;
        if (card.MarginBottom is not null)
            border.MarginBottom = card.MarginBottom.Value;
        if (card.MarginLeft is not null)
            border.MarginLeft = card.MarginLeft.Value;

        // Theme bindings are added on top of the literal Background and BorderFill values set
        // above.
        if (card.BackgroundTheme is { } bgTheme)
            border.Bindings.Add("Background", bgTheme, mode: BindingMode.OneWay);
        if (card.BorderFillTheme is { } borderTheme)
            border.Bindings.Add("BorderFill", borderTheme, mode: BindingMode.OneWay);
        if (card.WidthBinding is { } widthBinding)
            border.Bindings.Add("Width", widthBinding, mode: BindingMode.OneWay);
    }

    private static void AddContent(Panel root, UIElement? content)
    {
        if (content is not null)
            root.Children.Add(content);
    }

    /// <summary>
    /// Four cases: no title returns the content, which may be null. Title only returns the title
    /// element. Both yields a DockPanel with the title docked at the top and the content added
    /// last.
    /// </summary>
    private static UIElement? BuildContent(TitleSpec? title, UIElement? content)
    {
        if (title is null)
            return content;
        if (content is null)
            return BuildTitle(title);

        var dock = new DockPanel { Width = "100%", Height = "100%" };
        var header = BuildTitle(title);
        // BuildTitle returns non-null for a non-null title, so in this branch the header is always
        // added.
        if (header is not null)
        {
            header[DockPanel.Dock] = Dock.Top;
            dock.Children.Add(header);
        }
        dock.Children.Add(content);
        return dock;
    }

    private static UIElement? BuildTitle(TitleSpec? title)
    {
        if (title is null)
            return null;

        var main = new TextBlock
        {
            Text = title.Text,
            FontSize = title.FontSize,
            FontFamily = "Microsoft YaHei UI",
            Width = "100%"
        };
        if (title.Foreground is { } fg)
            main.Foreground = fg;
        if (title.MarginBottom is { } mb)
            main.MarginBottom = mb;
        if (title.Bold)
            main.FontStyle = FontStyles.Bold;
        // ThemeForeground defaults to true in TitleSpec, so the "ThemeText" binding is normally
        // added alongside the literal Foreground.
        if (title.ThemeForeground)
            main.Bindings.Add("Foreground", "ThemeText", mode: BindingMode.OneWay);
        if (title.TextBinding is { } textBinding)
            main.Bindings.Add("Text", textBinding, mode: BindingMode.OneWay);
        if (title.TextAlignment is { } ta)
            main.TextAlignment = ta;

        // Without a subtitle, the single TextBlock is returned. Otherwise, title and subtitle are
        // stacked.
        if (title.SubtitleBinding is null && title.SubtitleText is null)
            return main;

        // The subtitle font size falls back to 14 when SubtitleFontSize is null.
        var sub = new TextBlock { FontSize = title.SubtitleFontSize ?? 14, FontFamily = "Microsoft YaHei UI" };
        // Fallback chain, for example: SubtitleMarginBottom null and MarginBottom 8 gives 8.
        // SubtitleMarginBottom 4 gives 4. Both null gives 8.
        sub.MarginBottom = title.SubtitleMarginBottom ?? title.MarginBottom ?? 8;
        sub.Width = "100%";
        if (title.SubtitleForeground is { } subFg)
            sub.Foreground = subFg;
        if (title.SubtitleThemeForeground)
            sub.Bindings.Add("Foreground", "ThemeMuted", mode: BindingMode.OneWay);
        // A subtitle binding takes precedence, so when both are set, SubtitleText is never
        // assigned.
        if (title.SubtitleBinding is { } subBinding)
            sub.Bindings.Add("Text", subBinding, mode: BindingMode.OneWay);
        else
            sub.Text = title.SubtitleText;
        if (title.SubtitleTextAlignment is { } sta)
            sub.TextAlignment = sta;

        var stack = new StackPanel { Width = "100%" };
        stack.Children.Add(main);
        stack.Children.Add(sub);
        return stack;
    }
}
