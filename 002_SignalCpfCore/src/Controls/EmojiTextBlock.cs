/*
 * Renders a message string as a wrapping row of text blocks, emoji pictures and spoiler buttons,
 * all rebuilt from scratch whenever text, font size, foreground, style signature, spoiler hiding
 * or search query changes. Rebuild first cuts the text into emoji and text runs. It then cuts text
 * runs into pieces of equal style mask, computed per character by MaskAt, and finally into pieces
 * of equal search-highlight coverage. An absolute character offset is carried through every stage
 * so that style and highlight ranges, which index the whole text, line up with each piece. Styles
 * and spoiler reveal state may come from the DataContext.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using SignalCpf.Core.Models;
using SignalCpf.Core.Util;

namespace SignalCpf.Controls;

/// <summary>
/// 将 <see cref="CPF.Controls.TextBlock"/> 与用于彩色表情的图片混排：公开 <see cref="Text"/> 与
/// <see cref="UIElement.FontSize"/>、<see cref="UIElement.Foreground"/> 等字号与前景色，
/// 将字符迭代代理到本组件并在需要时拆成文本与 <see cref="CPF.Controls.Picture"/>。
/// </summary>
public class EmojiTextBlock : Control
{
    private const string HighlightBackground = "#FFF59D";
    private const string HighlightForeground = "#1B1B1B";
    /// <summary>
    /// The only child of this control; Rebuild clears and refills it, so every rendered piece lives
    /// here and wraps horizontally.
    /// </summary>
    private readonly WrapPanel _host;

    public EmojiTextBlock()
    {
        _host = new WrapPanel { Width = "100%", Orientation = Orientation.Horizontal };
        Children.Add(_host);
        Width = "100%";
        Height = "auto";
        FontSize = 15f;
        Foreground = HighlightForeground;
        // Spoilers start hidden, so unrevealed spoiler text renders as a button until the
        // DataContext reports it revealed.
        HideUnrevealedSpoilers = true;
    }

    /// <summary>
    /// 项容器只提供有限可用宽度，用于气泡、引用等不应撑满聊天区的消息正文。
    /// 包含表情时仍由 <see cref="WrapPanel"/> 自动换到下一行。
    /// </summary>
    public void UseContentWidth(float maxWidth)
    {
        // NaN width lets both the control and its host size to content, while MaxWidth caps them
        // so the WrapPanel wraps at maxWidth instead of filling the parent; both levels need the
        // cap.
        Width = float.NaN;
        MaxWidth = maxWidth;
        _host.Width = float.NaN;
        _host.MaxWidth = maxWidth;
    }

    /// <summary>
    /// 要显示的文本内容（与 <see cref="CPF.Controls.TextBlock.Text"/> 对应），
    /// 变更时会重建内部的字符流。
    /// </summary>
    public string Text
    {
        get => GetValue<string>() ?? string.Empty;
        set => SetValue(value);
    }

    /// <summary>
    /// Rebuild never reads this value; changing it only triggers a rebuild, which is how callers
    /// signal that styles changed, because TextStyles is a plain property that raises no change.
    /// </summary>
    public string TextStyleSignature
    {
        get => GetValue<string>() ?? string.Empty;
        set => SetValue(value);
    }

    public bool HideUnrevealedSpoilers
    {
        get => GetValue<bool>();
        set => SetValue(value);
    }

    public string SearchHighlightQuery
    {
        get => GetValue<string>() ?? string.Empty;
        set => SetValue(value);
    }

    /// <summary>
    /// 答复面板的富文本片段。聊天气泡走 DataContext 上的 <see cref="IEmojiTextStyleSource"/>，
    /// 无需把片段重新投影成可绑定集合。
    /// </summary>
    public IReadOnlyList<MessageTextStyle> TextStyles { get; set; }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Rebuild ignores calls made before initialization, so the first real build happens here.
        Rebuild();
    }

    protected override void OnPropertyChanged(string propertyName,
                                              object oldValue,
                                              object newValue,
                                              PropertyMetadataAttribute propertyMetadata)
    {
        base.OnPropertyChanged(propertyName, oldValue, newValue, propertyMetadata);
        // TextStyles is not in this list, so assigning it alone does not redraw anything.
        if (propertyName == nameof(Text)
            || propertyName == nameof(FontSize)
            || propertyName == nameof(Foreground)
            || propertyName == nameof(TextStyleSignature)
            || propertyName == nameof(HideUnrevealedSpoilers)
            || propertyName == nameof(SearchHighlightQuery))
        {
            Rebuild();
        }
    }

    private void Rebuild()
    {
        // The constructor sets FontSize, Foreground and HideUnrevealedSpoilers, each of which
        // raises a property change; this guard stops those from building content early.
        if (!IsInitialized)
        {
            return;
        }

        _host.Children.Clear();
        string text = Text ?? string.Empty;
        var fontSize = FontSize;
        // Emoji are drawn slightly larger than the text with a floor of 14: a font size of 15
        // gives 18, and a font size of 10 gives 14.
        var emojiSize = Math.Max(14f, fontSize + 3f);
        var styles = ResolveStyles();
        bool hideSpoilers = HideUnrevealedSpoilers;
        var highlightRanges = ChatSearchHighlight.FindRanges(text, SearchHighlightQuery);
        // Offset of the current run within the whole text; every path through the loop advances it
        // by the run length.
        var absoluteStart = 0;
        foreach (var run in EmojiSegmenter.Split(text))
        {
            if (run.Kind == EmojiSegmentKind.Emoji)
            {
                var image = EmojiImageLoader.GetImage(run.Value);
                // An emoji can span several UTF-16 chars, so it is hidden if any one of them falls
                // inside an unrevealed spoiler.
                var emojiHidden = hideSpoilers && Enumerable.Range(absoluteStart, run.Value.Length).Any(i =>
                {
                    var emojiMask = MaskAt(i, styles);
                    return emojiMask.Spoiler && !IsSpoilerRevealed(emojiMask.SpoilerIndex);
                });
                // With no image, or when hidden, control falls through to the text path below,
                // which shows the emoji characters as text or folds them into a spoiler button.
                if (image != null && !emojiHidden)
                {
                    _host.Children.Add(new Picture
                    {
                        Source = image,
                        Width = emojiSize,
                        Height = emojiSize,
                        MarginTop = 1f,
                        MarginRight = 1f,
                        Stretch = Stretch.Uniform,
                        IsHitTestVisible = false
                    });
                    absoluteStart += run.Value.Length;
                    continue;
                }
            }

            // Tracks the absolute offset of each style piece so highlight ranges can be matched
            // inside it.
            var styleStart = absoluteStart;
            foreach (var styleRun in SplitByStyle(run.Value, absoluteStart, styles))
            {
                // Each contiguous piece of unrevealed spoiler collapses into a single "•••" button
                // instead of text.
                if (hideSpoilers && styleRun.Spoiler && !IsSpoilerRevealed(styleRun.SpoilerIndex))
                {
                    // A local copy is captured so the click handler reveals this piece's spoiler
                    // index.
                    var spoilerIndex = styleRun.SpoilerIndex;
                    _host.Children.Add(new Button
                    {
                        Content = "•••",
                        FontSize = 12f,
                        FontFamily = "Microsoft YaHei UI",
                        Foreground = Foreground,
                        Background = "#66000000",
                        BorderFill = "Transparent",
                        CornerRadius = "6",
                        Padding = "8,2,8,2",
                        MarginRight = 2f,
                        Commands =
                        {
                            { nameof(Button.Click), (CpfObject s, object e) =>
                                {
                                    // Revealing is delegated to the DataContext; this handler
                                    // changes nothing locally and does not rebuild.
                                    if (DataContext is ISpoilerRevealTarget target)
                                    {
                                        target.RevealSpoiler(spoilerIndex);
                                    }
                                } }
                        }
                    });
                    styleStart += styleRun.Text.Length;
                    continue;
                }

                foreach (var visibleRun in SplitByHighlight(styleRun.Text, styleStart, highlightRanges))
                {
                    // Highlighted pieces use the highlight colours. A spoiler gets a faint dark
                    // background only when spoilers are not being hidden at all; a spoiler
                    // revealed while hiding is on stays transparent.
                    _host.Children.Add(new TextBlock
                    {
                        Text = visibleRun.Text,
                        FontSize = fontSize,
                        Foreground = visibleRun.Highlighted ? HighlightForeground : Foreground,
                        FontFamily = styleRun.Monospace ? "Consolas" : "Microsoft YaHei UI",
                        FontStyle = FontFlags(styleRun.Bold, styleRun.Italic),
                        TextDecoration = styleRun.Strikethrough
                            ? new TextDecoration { Location = TextDecorationLocation.Strikethrough }
                            : new TextDecoration { Location = TextDecorationLocation.None },
                        Background = visibleRun.Highlighted ? HighlightBackground
                            : (styleRun.Spoiler && !hideSpoilers ? "#33000000" : "Transparent"),
                        IsHitTestVisible = false
                    });
                }

                styleStart += styleRun.Text.Length;
            }

            absoluteStart += run.Value.Length;
        }
    }

    private IReadOnlyList<MessageTextStyle> ResolveStyles()
    {
        // DataContext styles win only when non-empty; otherwise the TextStyles property is used,
        // or an empty list.
        if (DataContext is IEmojiTextStyleSource source && source.TextStyles.Count > 0)
        {
            return source.TextStyles;
        }

        return TextStyles ?? Array.Empty<MessageTextStyle>();
    }

    private bool IsSpoilerRevealed(int index)
        => DataContext is ISpoilerRevealTarget target && target.IsSpoilerRevealed(index);

    private static FontStyles FontFlags(bool bold, bool italic)
    {
        var flags = FontStyles.Normal;
        if (bold) flags |= FontStyles.Bold;
        if (italic) flags |= FontStyles.Italic;
        return flags;
    }

    private static IEnumerable<(string Text, bool Highlighted)> SplitByHighlight(string text,
                                                                                 int absoluteStart,
                                                                                 IReadOnlyList<ChatSearchHighlight.Range> ranges)
    {
        if (text.Length == 0)
        {
            yield break;
        }
        if (ranges.Count == 0)
        {
            yield return (text, false);
            yield break;
        }

        var start = 0;
        // Emits maximal pieces of equal highlight coverage. For "abcd" at offset 10, where Covers
        // is true only for 11 and 12, it yields "a" plain, "bc" highlighted, "d" plain.
        var highlighted = ChatSearchHighlight.Covers(ranges, absoluteStart);
        for (var i = 1; i <= text.Length; i++)
        {
            // At the end, next is set equal to the current state, so the i == text.Length test
            // alone forces the last piece out.
            var next = i == text.Length
                ? highlighted
                : ChatSearchHighlight.Covers(ranges, absoluteStart + i);
            if (i == text.Length || next != highlighted)
            {
                yield return (text.Substring(start, i - start), highlighted);
                start = i;
                highlighted = next;
            }
        }
    }

    private static IEnumerable<StyleRun> SplitByStyle(string text,
                                                      int offset,
                                                      IReadOnlyList<MessageTextStyle> styles)
    {
        if (text.Length == 0)
        {
            yield break;
        }
        if (styles.Count == 0)
        {
            yield return new StyleRun(text, false, false, false, false, false, -1);
            yield break;
        }

        var start = 0;
        // Same splitting scheme as SplitByHighlight, but over the whole mask tuple, including
        // SpoilerIndex, so two adjacent but distinct spoilers become separate pieces and separate
        // buttons.
        var mask = MaskAt(offset, styles);
        for (var i = 1; i <= text.Length; i++)
        {
            var next = i == text.Length ? mask : MaskAt(offset + i, styles);
            if (i != text.Length && next == mask)
            {
                continue;
            }

            yield return new StyleRun(text.Substring(start, i - start),
                                      mask.Bold,
                                      mask.Italic,
                                      mask.Spoiler,
                                      mask.Strikethrough,
                                      mask.Monospace,
                                      mask.SpoilerIndex);
            start = i;
            mask = next;
        }
    }

    /// <summary>
    /// Scans every style for each character queried, so cost grows with characters times styles. A
    /// style covers the half-open range [Start, Start + Length). When spoilers overlap, the later
    /// one in the list supplies SpoilerIndex, and other style kinds are ignored.
    /// </summary>
    private static (bool Bold, bool Italic, bool Spoiler, bool Strikethrough, bool Monospace, int SpoilerIndex)
        MaskAt(int index, IReadOnlyList<MessageTextStyle> styles)
    {
        var bold = false;
        var italic = false;
        var spoiler = false;
        var strikethrough = false;
        var monospace = false;
        // -1 marks no spoiler; Spoiler is true only when a match set a real list index.
        int spoilerIndex = -1;
        for (var i = 0; i < styles.Count; i++)
        {
            var style = styles[i];
            if (index < style.Start || index >= style.Start + style.Length)
            {
                continue;
            }
            switch (style.Kind)
            {
                case MessageTextStyleKind.Bold: bold = true; break;
                case MessageTextStyleKind.Italic: italic = true; break;
                case MessageTextStyleKind.Spoiler: spoiler = true; spoilerIndex = i; break;
                case MessageTextStyleKind.Strikethrough: strikethrough = true; break;
                case MessageTextStyleKind.Monospace: monospace = true; break;
            }
        }
        return (bold, italic, spoiler, strikethrough, monospace, spoilerIndex);
    }

    private readonly record struct StyleRun(string Text,
                                            bool Bold,
                                            bool Italic,
                                            bool Spoiler,
                                            bool Strikethrough,
                                            bool Monospace,
                                            int SpoilerIndex);
}
