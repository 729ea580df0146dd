/*
 * Builds one message row of a chat list as a CPF element tree. Its text, colours, images and
 * visibility all come from bindings to named properties of the row's DataContext, so the tree is
 * built once and then follows whichever message item is bound. Optional sections (day header,
 * unread divider, quote, story reply, poll, shared contact, attachments, link preview, mention
 * chips, reactions) stay collapsed unless their Has*, Show* or Can* boolean is true. Each click or
 * press looks up IMessageItemActions on the DataContext when it happens and forwards to its
 * request methods or copy delegates. The hover actions bar is created inside InitializeComponent
 * and kept in fields, and OnPropertyChanged calls SyncHoverActions to reveal it on pointer-over.
 */
using System;
using CPF;
using CPF.Controls;
using CPF.Drawing;
using CPF.Input;
using SignalCpf.Controls.ViewModels;

namespace SignalCpf.Controls;

/// <summary>Windows-style message row: day divider, bubble, meta footer, hover actions.</summary>
public class MessageListItem : Control
{
    /// <summary>
    /// The actions bar built by BuildHoverActions. It stays null until InitializeComponent has run,
    /// and SyncHoverActions does nothing while it is null.
    /// </summary>
    private UIElement? _hoverActions;
    /// <summary>
    /// Opacity effect attached to the actions bar. Setting it to 0 hides the bar but keeps its slot
    /// in the horizontal layout, so the bubble does not shift when the bar appears.
    /// </summary>
    private CPF.Effects.OpacityEffect? _hoverFade;

    /// <summary>
    /// Plain property with no change notification. The body text converter reads it each time
    /// HasVisibleBody is re-evaluated, and true collapses the body even when HasVisibleBody is
    /// true.
    /// </summary>
    public bool HideBodyText { get; set; }

    /// <summary>
    /// Read by the day header's visibility converter, so the header shows only when this is false
    /// and HasDayHeader is true.
    /// </summary>
    public bool HideDayHeader { get; set; }

    /// <summary>
    /// When true, the bubble border and the hover bar collapse whatever value their bindings carry,
    /// and SyncHoverActions never reveals the bar.
    /// </summary>
    public bool HideBubble { get; set; }

    /// <summary>
    /// Sets the row chrome and builds the tree in one StackPanel: day header, unread divider, then
    /// the message DockPanel. Most converters cast the bound value straight to bool, so those
    /// source properties must be bools. On the message DockPanel, a right press outside selection
    /// mode is marked handled and opens the context menu. In selection mode any press, right or
    /// left, toggles selection. IsOutgoing sets the bubble margins: outgoing gets an auto left
    /// margin and 8 on the right, incoming the reverse. MetaLabel shows inside the bubble for
    /// outgoing rows and below it for incoming rows.
    /// </summary>
    protected override void InitializeComponent()
    {
        Background = "Transparent";
        BorderFill = "Transparent";
        Height = "auto";
        Padding = "16,2,16,2";

        Children.Add(new StackPanel
        {
            Width = "100%",
            Children =
            {
                new TextBlock
                {
                    Width = "100%",
                    FontSize = 12,
                    Foreground = AppTheme.MessageMeta,
                    FontFamily = "Microsoft YaHei UI",
                    TextAlignment = TextAlignment.Center,
                    MarginTop = 14,
                    MarginBottom = 10,
                    Bindings =
                    {
                        { nameof(TextBlock.Text), "DayHeader" },
                        { nameof(UIElement.Visibility), "HasDayHeader", null, BindingMode.OneWay,
                            a => (HideDayHeader == false) && a is true ? Visibility.Visible : Visibility.Collapsed }
                    }
                },
                new DockPanel
                {
                    Width = "100%",
                    MarginTop = 8,
                    MarginBottom = 10,
                    Bindings =
                    {
                        { nameof(UIElement.Visibility), "HasUnreadDivider", null, BindingMode.OneWay,
                            a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                    },
                    Children =
                    {
                        new Panel
                        {
                            Width = "100%",
                            Height = 18,
                            Children =
                            {
                                new Border
                                {
                                    BorderStroke = "0",
                                    Width = "100%",
                                    Height = 1,
                                    MarginTop = 9,
                                    Background = AppTheme.Border
                                },
                                new Border
                                {
                                    BorderStroke = "0",
                                    Padding = "12,0,12,0",
                                    MarginLeft = "auto",
                                    MarginRight = "auto",
                                    Background = AppTheme.Surface,
                                    Child = new TextBlock
                                    {
                                        FontSize = 12,
                                        FontStyle = FontStyles.Bold,
                                        Foreground = AppTheme.Text,
                                        FontFamily = "Microsoft YaHei UI",
                                        Bindings =
                                        {
                                            { nameof(TextBlock.Text), "UnreadDividerLabel" }
                                        }
                                    }
                                }
                            }
                        }
                    }
                },
                new DockPanel
                {
                    Width = "100%",
                    Commands =
                    {
                        { "MouseDown", (sender, e) =>
                            {
                                if (e is MouseButtonEventArgs mb && mb.MouseButton == MouseButton.Right)
                                {
                                    // Plain right-click opens the message actions
                                    // menu (Windows behaviour). Selection mode hands
                                    // the right-click back to its toggle below.
                                    if (DataContext is IMessageItemActions { IsSelectionMode: false } actions)
                                    {
                                        mb.Handled = true;
                                        actions.RequestContextMenu();
                                        return;
                                    }
                                }
                                if (DataContext is IMessageItemActions { IsSelectionMode: true } selectable)
                                    selectable.RequestToggleSelection();
                            }
                        }
                    },
                    Children =
                    {
                        new Button
                        {
                            [DockPanel.Dock] = Dock.Left,
                            Content = "☐",
                            Width = 32,
                            Height = 32,
                            Background = "Transparent",
                            BorderFill = "Transparent",
                            FontSize = 18,
                            MarginTop = 8,
                            MarginRight = 4,
                            Commands = { { "Click", (sender, e) => (DataContext as IMessageItemActions)?.RequestToggleSelection() } },
                            Bindings =
                            {
                                { "Content", "SelectionMark" },
                                { "Visibility", "IsSelectionMode", null, BindingMode.OneWay,
                                    a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                            }
                        },
                        new StackPanel
                        {
                            MaxWidth = UiMetrics.MessageBubbleMaxWidth,
                            Bindings =
                            {
                                { "MarginLeft", "IsOutgoing", null, BindingMode.OneWay, a => (bool)a! ? "auto" : (object)8 },
                                { "MarginRight", "IsOutgoing", null, BindingMode.OneWay, a => (bool)a! ? (object)8 : "auto" }
                            },
                            Children =
                            {
                                new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Children =
                                    {
                                    BuildHoverActions(),
                                    new Border
                                    {
                                        BorderStroke = "0",
                                        BorderFill = "Transparent",
                                        CornerRadius = "16",
                                        MaxWidth = UiMetrics.MessageBubbleMaxWidth,
                                        Padding = "9,5,9,5",
                                        Bindings =
                                        {
                                            { nameof(Control.Background), "BubbleBackground" },
                                            { nameof(UIElement.Visibility), "HasVisibleBody", null, BindingMode.OneWay,
                                                _ => HideBubble ? Visibility.Collapsed : Visibility.Visible }
                                        },
                                        Child = new DockPanel
                                        {
                                            Width = "100%",
                                            Children =
                                            {
                                                new EmojiTextBlock
                                                {
                                                    [DockPanel.Dock] = Dock.Right,
                                                    Width = "auto",
                                                    FontSize = 10,
                                                    MarginLeft = 8,
                                                    MarginTop = 4,
                                                    Bindings =
                                                    {
                                                        { nameof(TextBlock.Text), "MetaLabel" },
                                                        { nameof(Control.Foreground), "IsOutgoing", null, BindingMode.OneWay,
                                                            a => (bool)a! ? AppTheme.MessageMetaOutgoing : AppTheme.MessageMeta },
                                                        { nameof(UIElement.Visibility), "IsOutgoing", null, BindingMode.OneWay,
                                                            a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                                                    }
                                                },
                                                new StackPanel
                                                {
                                                    Width = "100%",
                                                    Children =
                                                    {
                                                        new TextBlock
                                                        {
                                                            FontSize = 11,
                                                            MarginBottom = 4,
                                                            FontFamily = "Microsoft YaHei UI",
                                                            Bindings =
                                                            {
                                                                { nameof(TextBlock.Text), "SenderLabel" },
                                                                { nameof(Control.Foreground), "IsOutgoing", null, BindingMode.OneWay,
                                                                    a => (bool)a! ? AppTheme.MessageMetaOutgoing : AppTheme.Accent },
                                                                { nameof(UIElement.Visibility), "HasSenderLabel", null, BindingMode.OneWay,
                                                                    a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                                                            }
                                                        },
                                                        new TextBlock
                                                        {
                                                            FontSize = 11,
                                                            MarginBottom = 4,
                                                            FontFamily = "Microsoft YaHei UI",
                                                            Foreground = AppTheme.Accent,
                                                            Bindings =
                                                            {
                                                                { nameof(TextBlock.Text), "SenderUsernameLine" },
                                                                { nameof(UIElement.Visibility), "HasSenderUsernameLine", null, BindingMode.OneWay,
                                                                    a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                                                            },
                                                            Commands =
                                                            {
                                                                { "MouseDown", (sender, e) =>
                                                                    {
                                                                        if (e is not MouseButtonEventArgs mb || mb.MouseButton != MouseButton.Left) return;
                                                                        var actions = DataContext as IMessageItemActions;
                                                                        if (actions?.CopySenderUsername is null) return;
                                                                        actions.CopySenderUsername();
                                                                        mb.Handled = true;
                                                                    }
                                                                }
                                                            }
                                                        },
                                                        new DockPanel
                                                        {
                                                            MarginBottom = 4,
                                                            Commands =
                                                            {
                                                                { "MouseDown", (sender, e) =>
                                                                    {
                                                                        if (e is not MouseButtonEventArgs mb || mb.MouseButton != MouseButton.Left) return;
                                                                        var actions = DataContext as IMessageItemActions;
                                                                        if (actions?.IsSelectionMode != false) return;
                                                                        mb.Handled = true;
                                                                        actions.RequestOpenStory();
                                                                    }
                                                                }
                                                            },
                                                            Bindings =
                                                            {
                                                                { nameof(UIElement.Visibility), "HasStoryReply", null, BindingMode.OneWay,
                                                                    a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                                                            },
                                                            Children =
                                                            {
                                                                new Picture
                                                                {
                                                                    [DockPanel.Dock] = Dock.Left,
                                                                    Width = 36,
                                                                    Height = 36,
                                                                    Stretch = Stretch.UniformToFill,
                                                                    MarginRight = 8,
                                                                    IsHitTestVisible = false,
                                                                    Bindings =
                                                                    {
                                                                        { nameof(Picture.Source), "StoryReplyThumbnail" },
                                                                        { nameof(UIElement.Visibility), "HasStoryReplyThumbnail", null, BindingMode.OneWay,
                                                                            a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                                                                    }
                                                                },
                                                                new TextBlock
                                                                {
                                                                    FontSize = 11,
                                                                    FontStyle = FontStyles.Italic,
                                                                    FontFamily = "Microsoft YaHei UI",
                                                                    Bindings =
                                                                    {
                                                                        { nameof(TextBlock.Text), "StoryReplyLabel" },
                                                                        { nameof(Control.Foreground), "BubbleForeground" }
                                                                    }
                                                                }
                                                            }
                                                        },
                                                        new Border
                                                        {
                                                            BorderStroke = "0",
                                                            Background = "#22000000",
                                                            CornerRadius = "8",
                                                            Padding = "8,4,8,4",
                                                            MarginBottom = 6,
                                                            Commands =
                                                            {
                                                                { "MouseDown", (sender, e) =>
                                                                    {
                                                                        if (e is MouseButtonEventArgs mb && mb.MouseButton == MouseButton.Left)
                                                                        {
                                                                            var actions = DataContext as IMessageItemActions;
                                                                            if (actions?.HasQuote == true && actions.IsSelectionMode == false)
                                                                            {
                                                                                mb.Handled = true;
                                                                                actions.RequestJumpToQuote();
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            },
                                                            Bindings =
                                                            {
                                                                { nameof(UIElement.Visibility), "HasQuote", null, BindingMode.OneWay,
                                                                    a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                                                            },
                                                            Child = new DockPanel
                                                            {
                                                                Children =
                                                                {
                                                                    new Picture
                                                                    {
                                                                        [DockPanel.Dock] = Dock.Left,
                                                                        Width = 40,
                                                                        Height = 40,
                                                                        Stretch = Stretch.UniformToFill,
                                                                        MarginRight = 8,
                                                                        IsHitTestVisible = false,
                                                                        Bindings =
                                                                        {
                                                                            { nameof(Picture.Source), "QuoteThumbnail" },
                                                                            { nameof(UIElement.Visibility), "HasQuoteThumbnail", null, BindingMode.OneWay,
                                                                                a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                                                                        }
                                                                    },
                                                                    new StackPanel
                                                                    {
                                                                        Width = "100%",
                                                                        Children =
                                                                        {
                                                                            new TextBlock
                                                                            {
                                                                                FontSize = 11,
                                                                                FontStyle = FontStyles.Bold,
                                                                                FontFamily = "Microsoft YaHei UI",
                                                                                Bindings =
                                                                                {
                                                                                    { nameof(TextBlock.Text), "QuoteAuthorLabel" },
                                                                                    { nameof(Control.Foreground), "BubbleForeground" },
                                                                                    { nameof(UIElement.Visibility), "HasQuoteAuthor", null, BindingMode.OneWay,
                                                                                        a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                                                                                }
                                                                            },
                                                                            new TextBlock
                                                                            {
                                                                                FontSize = 11,
                                                                                FontFamily = "Microsoft YaHei UI",
                                                                                Bindings =
                                                                                {
                                                                                    { nameof(TextBlock.Text), "QuoteAuthorUsernameLine" },
                                                                                    { nameof(Control.Foreground), "IsOutgoing", null, BindingMode.OneWay,
                                                                                        a => (bool)a! ? AppTheme.MessageMetaOutgoing : AppTheme.Accent },
                                                                                    { nameof(UIElement.Visibility), "HasQuoteAuthorUsernameLine", null, BindingMode.OneWay,
                                                                                        a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                                                                                },
                                                                                Commands =
                                                                                {
                                                                                    { "MouseDown", (sender, e) =>
                                                                                        {
                                                                                            if (e is not MouseButtonEventArgs mb || mb.MouseButton != MouseButton.Left) return;
                                                                                            var actions = DataContext as IMessageItemActions;
                                                                                            if (actions?.CopyQuoteAuthorUsername is null) return;
                                                                                            actions.CopyQuoteAuthorUsername();
                                                                                            mb.Handled = true;
                                                                                        }
                                                                                    }
                                                                                }
                                                                            },
                                                                            new TextBlock
                                                                            {
                                                                                FontSize = 12,
                                                                                FontFamily = "Microsoft YaHei UI",
                                                                                Bindings =
                                                                                {
                                                                                    { nameof(TextBlock.Text), "QuoteLabel" },
                                                                                    { nameof(Control.Foreground), "BubbleForeground" }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        },
                                                        BuildPollBlock(),
                                                        BuildSharedContactBlock(),
                                                        // Image preview above the view-once notice
                                                        // and the full attachment
                                                        new Button
                                                        {
                                                            Background = "Transparent",
                                                            BorderFill = "Transparent",
                                                            Padding = "0,0,0,6",
                                                            Commands = { { "Click", (sender, e) => (DataContext as IMessageItemActions)?.OpenAttachment() } },
                                                            Bindings =
                                                            {
                                                                { nameof(UIElement.Visibility), "HasImagePreview", null, BindingMode.OneWay,
                                                                    a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                                                            },
                                                            Content = new Picture
                                                            {
                                                                Width = 220,
                                                                Height = 160,
                                                                Stretch = Stretch.Uniform,
                                                                IsHitTestVisible = false,
                                                                Bindings =
                                                                {
                                                                    { nameof(Picture.Source), "AttachmentPreviewImage" }
                                                                }
                                                            }
                                                        },
                                                        new Button
                                                        {
                                                            Background = "#22000000",
                                                            BorderFill = "Transparent",
                                                            Padding = "10,8,10,8",
                                                            CornerRadius = "8",
                                                            MarginBottom = 6,
                                                            Commands = { { "Click", (sender, e) => (DataContext as IMessageItemActions)?.RequestViewOnce() } },
                                                            Bindings =
                                                            {
                                                                { nameof(UIElement.Visibility), "CanRevealViewOnce", null, BindingMode.OneWay,
                                                                    a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                                                            },
                                                            Content = new TextBlock
                                                            {
                                                                FontSize = 14,
                                                                FontFamily = "Microsoft YaHei UI",
                                                                Bindings =
                                                                {
                                                                    { nameof(TextBlock.Text), "ViewOnceLabel" },
                                                                    { nameof(Control.Foreground), "BubbleForeground" }
                                                                }
                                                            }
                                                        },
                                                        new TextBlock
                                                        {
                                                            FontSize = 13,
                                                            MarginBottom = 6,
                                                            FontFamily = "Microsoft YaHei UI",
                                                            Bindings =
                                                            {
                                                                { nameof(TextBlock.Text), "ViewOnceLabel" },
                                                                { nameof(Control.Foreground), "BubbleForeground" },
                                                                { nameof(UIElement.Visibility), "HasViewOncePlaceholder", null, BindingMode.OneWay,
                                                                    a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                                                            }
                                                        },
                                                        new Button
                                                        {
                                                            Background = "Transparent",
                                                            BorderFill = "Transparent",
                                                            Padding = "0,0,0,6",
                                                            Commands = { { "Click", (sender, e) => (DataContext as IMessageItemActions)?.OpenAttachment() } },
                                                            Bindings =
                                                            {
                                                                { nameof(UIElement.Visibility), "HasAttachmentLabel", null, BindingMode.OneWay,
                                                                    a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                                                            },
                                                            Content = new StackPanel
                                                            {
                                                                Children =
                                                                {
                                                                    new VoiceWaveformBar
                                                                    {
                                                                        MarginBottom = 4,
                                                                        Bindings =
                                                                        {
                                                                            { "PeaksCsv", "VoicePeaksCsv" },
                                                                            { nameof(Control.Foreground), "BubbleForeground" },
                                                                            { nameof(UIElement.Visibility), "HasVoiceWaveform", null, BindingMode.OneWay,
                                                                                a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                                                                        }
                                                                    },
                                                                    new TextBlock
                                                                    {
                                                                        FontSize = 13,
                                                                        FontFamily = "Microsoft YaHei UI",
                                                                        Bindings =
                                                                        {
                                                                            { nameof(TextBlock.Text), "AttachmentLabel" },
                                                                            { nameof(Control.Foreground), "BubbleForeground" }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        },
                                                        new EmojiTextBlock
                                                        {
                                                            FontSize = 13,
                                                            Bindings =
                                                            {
                                                                { nameof(TextBlock.Text), "Body" },
                                                                { nameof(Control.Foreground), "BubbleForeground" },
                                                                { "TextStyleSignature", "TextStyleSignature" },
                                                                { "SearchHighlightQuery", "SearchHighlightQuery" },
                                                                { nameof(UIElement.Visibility), "HasVisibleBody", null, BindingMode.OneWay,
                                                                    a => (HideBodyText == false) && a is true ? Visibility.Visible : Visibility.Collapsed }
                                                            }
                                                        },
                                                        new Panel
                                                        {
                                                            Width = float.NaN,
                                                            Height = "auto",
                                                            Bindings =
                                                            {
                                                                { nameof(UIElement.Visibility), "HasProcessedLine", null, BindingMode.OneWay,
                                                                    a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                                                            },
                                                            Children =
                                                            {
                                                                TranslationLine.Create(UiMetrics.MessageBubbleMaxWidth)
                                                            }
                                                        },
                                                        new TextBlock
                                                        {
                                                            FontSize = 11,
                                                            FontFamily = "Microsoft YaHei UI",
                                                            MarginTop = 4,
                                                            Bindings =
                                                            {
                                                                { nameof(TextBlock.Text), "AdminDeleteUsernameLine" },
                                                                { nameof(Control.Foreground), "IsOutgoing", null, BindingMode.OneWay,
                                                                    a => (bool)a! ? AppTheme.MessageMetaOutgoing : AppTheme.Accent },
                                                                { nameof(UIElement.Visibility), "HasAdminDeleteUsernameLine", null, BindingMode.OneWay,
                                                                    a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                                                            },
                                                            Commands =
                                                            {
                                                                { "MouseDown", (sender, e) =>
                                                                    {
                                                                        if (e is not MouseButtonEventArgs mb || mb.MouseButton != MouseButton.Left) return;
                                                                        var actions = DataContext as IMessageItemActions;
                                                                        if (actions?.CopyAdminDeleteUsername is null) return;
                                                                        actions.CopyAdminDeleteUsername();
                                                                        mb.Handled = true;
                                                                    }
                                                                }
                                                            }
                                                        },
                                                        MentionChip(0),
                                                        MentionChip(1),
                                                        MentionChip(2),
                                                        MentionChip(3),
                                                        MentionChip(4),
                                                        new Button
                                                        {
                                                            Background = "#22000000",
                                                            BorderFill = "Transparent",
                                                            CornerRadius = "8",
                                                            Padding = "8,4,8,4",
                                                            MarginTop = 6,
                                                            Commands = { { "Click", (sender, e) => (DataContext as IMessageItemActions)?.OpenBodyLink() } },
                                                            Bindings =
                                                            {
                                                                { nameof(UIElement.Visibility), "HasBodyLink", null, BindingMode.OneWay,
                                                                    a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                                                            },
                                                            Content = new TextBlock
                                                            {
                                                                FontSize = 12,
                                                                FontFamily = "Microsoft YaHei UI",
                                                                Bindings =
                                                                {
                                                                    { nameof(TextBlock.Text), "BodyLinkUrl" },
                                                                    { nameof(Control.Foreground), "BubbleForeground" }
                                                                }
                                                            }
                                                        },
                                                        new Button
                                                        {
                                                            Background = "#22000000",
                                                            BorderFill = "Transparent",
                                                            CornerRadius = "8",
                                                            Padding = "8,6,8,6",
                                                            MarginTop = 6,
                                                            Commands = { { "Click", (sender, e) => (DataContext as IMessageItemActions)?.OpenLinkPreview() } },
                                                            Bindings =
                                                            {
                                                                { nameof(UIElement.Visibility), "HasLinkPreview", null, BindingMode.OneWay,
                                                                    a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                                                            },
                                                            Content = new StackPanel
                                                            {
                                                                Children =
                                                                {
                                                                    new Picture
                                                                    {
                                                                        Width = 220,
                                                                        Height = 120,
                                                                        Stretch = Stretch.UniformToFill,
                                                                        IsHitTestVisible = false,
                                                                        MarginBottom = 6,
                                                                        Bindings =
                                                                        {
                                                                            { nameof(Picture.Source), "LinkPreviewImage" },
                                                                            { nameof(UIElement.Visibility), "HasLinkPreviewImage", null, BindingMode.OneWay,
                                                                                a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                                                                        }
                                                                    },
                                                                    new TextBlock
                                                                    {
                                                                        FontSize = 13,
                                                                        FontFamily = "Microsoft YaHei UI",
                                                                        Bindings =
                                                                        {
                                                                            { nameof(TextBlock.Text), "LinkPreviewTitle" },
                                                                            { nameof(Control.Foreground), "BubbleForeground" }
                                                                        }
                                                                    },
                                                                    new TextBlock
                                                                    {
                                                                        FontSize = 12,
                                                                        FontFamily = "Microsoft YaHei UI",
                                                                        MarginTop = 2,
                                                                        Bindings =
                                                                        {
                                                                            { nameof(TextBlock.Text), "LinkPreviewDescription" },
                                                                            { nameof(Control.Foreground), "BubbleForeground" },
                                                                            { nameof(UIElement.Visibility), "HasLinkPreviewDescription", null, BindingMode.OneWay,
                                                                                a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                                                                        }
                                                                    },
                                                                    new TextBlock
                                                                    {
                                                                        FontSize = 11,
                                                                        FontFamily = "Microsoft YaHei UI",
                                                                        MarginTop = 2,
                                                                        Bindings =
                                                                        {
                                                                            { nameof(TextBlock.Text), "LinkPreviewUrl" },
                                                                            { nameof(Control.Foreground), "BubbleForeground" }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    }
                                },
                                new TextBlock
                                {
                                    FontSize = 12,
                                    Foreground = AppTheme.Accent,
                                    MarginTop = 2,
                                    MarginLeft = 4,
                                    FontFamily = "Microsoft YaHei UI",
                                    Bindings =
                                    {
                                        { nameof(TextBlock.Text), "ReactionsLabel" },
                                        { nameof(UIElement.Visibility), "HasReactions", null, BindingMode.OneWay,
                                            a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                                    }
                                },
                                new TextBlock
                                {
                                    FontSize = 11,
                                    Foreground = "#5E5E5E",
                                    MarginLeft = 4,
                                    FontFamily = "Microsoft YaHei UI",
                                    Bindings =
                                    {
                                        { nameof(TextBlock.Text), "ReactionAuthorsLabel" },
                                        { nameof(UIElement.Visibility), "HasReactionAuthors", null, BindingMode.OneWay,
                                            a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                                    }
                                },
                                new TextBlock
                                {
                                    FontSize = 11,
                                    Foreground = AppTheme.Accent,
                                    MarginLeft = 4,
                                    FontFamily = "Microsoft YaHei UI",
                                    Bindings =
                                    {
                                        { nameof(TextBlock.Text), "ReactionAuthorUsernameLine" },
                                        { nameof(UIElement.Visibility), "HasReactionAuthorUsernameLine", null, BindingMode.OneWay,
                                            a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                                    },
                                    Commands =
                                    {
                                        { "MouseDown", (sender, e) =>
                                            {
                                                if (e is not MouseButtonEventArgs mb || mb.MouseButton != MouseButton.Left) return;
                                                var actions = DataContext as IMessageItemActions;
                                                if (actions?.CopyReactionAuthorUsername is null) return;
                                                actions.CopyReactionAuthorUsername();
                                                mb.Handled = true;
                                            }
                                        }
                                    }
                                },
                                new EmojiTextBlock
                                {
                                    Width = "auto",
                                    FontSize = 10,
                                    Foreground = AppTheme.MessageMeta,
                                    MarginTop = 2,
                                    MarginLeft = 4,
                                    Bindings =
                                    {
                                        { nameof(TextBlock.Text), "MetaLabel" },
                                        { nameof(UIElement.Visibility), "IsOutgoing", null, BindingMode.OneWay,
                                            a => (bool)a! ? Visibility.Collapsed : Visibility.Visible }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        });
    }

    /// <summary>
    /// Adds nothing of its own. The hover state is driven from OnPropertyChanged.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
    }

    /// <summary>
    /// Base handling runs first; after that, a change of pointer-over or of the bound item
    /// recomputes the hover bar.
    /// </summary>
    protected override void OnPropertyChanged(string propertyName, object? oldValue, object? newValue, PropertyMetadataAttribute propertyMetadata)
    {
        base.OnPropertyChanged(propertyName, oldValue, newValue, propertyMetadata);
        // DataContext matters here as well as IsMouseOver, because the show condition depends on
        // the item's selection mode and the row can be rebound to another message.
        if (propertyName is nameof(IsMouseOver) or nameof(DataContext))
            SyncHoverActions();
    }

    private void SyncHoverActions()
    {
        // Returns until the bar and its effect exist and the control is attached under a Root, so
        // property changes during construction have no effect.
        if (_hoverFade is null || _hoverActions is null || Root is null) return;

        // The bar shows only when all three hold: the pointer is over the row, the DataContext is
        // an IMessageItemActions not in selection mode, and HideBubble is false. A DataContext of
        // any other type hides it.
        var show = IsMouseOver && DataContext is IMessageItemActions { IsSelectionMode: false } && HideBubble == false;
        // Opacity and hit testing change together, so a faded bar cannot catch clicks meant for
        // the bubble area.
        _hoverFade.Opacity = show ? 1 : 0;
        _hoverActions.IsHitTestVisible = show;
    }

    /// <summary>
    /// Must run during InitializeComponent before SyncHoverActions can act, because it assigns both
    /// hover fields. The returned bar is placed first in the bubble's horizontal StackPanel, ahead
    /// of the bubble border.
    /// </summary>
    private UIElement BuildHoverActions()
    {
        // The bar starts fully transparent, so it stays hidden until the first sync sets the
        // opacity to 1.
        _hoverFade = new CPF.Effects.OpacityEffect { Opacity = 0 };
        var row = this;

        // The Visibility binding ignores IsOutgoing's value and only checks HideBubble, so it
        // re-evaluates HideBubble whenever IsOutgoing changes.
        var actionsBar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Height = 26,
            MarginTop = 4,
            MarginRight = 4,
            // Hidden until the pointer enters the row.
            IsHitTestVisible = false,
            Effect = _hoverFade,
            Bindings =
            {
                { nameof(UIElement.Visibility), "IsOutgoing", null, BindingMode.OneWay,
                    _ => HideBubble ? Visibility.Collapsed : Visibility.Visible }
            }
        };

        // The three lambdas run at click time, so the react button uses the ReactEmoji1 of
        // whichever item is bound at that moment.
        actionsBar.Children.Add(HoverIconButton("…", vm => vm.RequestContextMenu()));
        actionsBar.Children.Add(HoverIconButton("↩", vm => vm.RequestReply()));
        actionsBar.Children.Add(HoverIconButton("♡", vm => vm.RequestReact(vm.ReactEmoji1)));

        // The same instance as this. Storing the bar lets SyncHoverActions switch its hit testing
        // later.
        row._hoverActions = actionsBar;

        return _hoverActions;
    }

    /// <summary>
    /// Builds a 26×26 transparent glyph button. The glyph passes through
    /// EmojiImageLoader.CanonicalGlyph and is drawn in the SignalCpfEmoji font, and the inner
    /// TextBlock ignores hits so the button receives the click.
    /// </summary>
    private Button HoverIconButton(string glyph, Action<IMessageItemActions> onClick)
    {
        var button = new Button
        {
            Width = 26,
            Height = 26,
            Padding = "0",
            Background = "Transparent",
            BorderFill = "Transparent",
            Content = new TextBlock
            {
                Text = EmojiImageLoader.CanonicalGlyph(glyph),
                FontSize = 15,
                Foreground = AppTheme.Icon,
                FontFamily = "SignalCpfEmoji",
                IsHitTestVisible = false
            }
        };
        // The DataContext is resolved when the click happens rather than when the button is built,
        // so a rebound row acts on its current item. A DataContext that is not IMessageItemActions
        // makes the click do nothing.
        button.Commands.Add("Click", (s, e) =>
        {
            if (DataContext is IMessageItemActions vm)
                onClick(vm);
        });
        return button;
    }

    /// <summary>
    /// Poll card, visible when HasPoll is true. It stacks the question, hint, voters line, a
    /// copyable voter username, ten option buttons for indexes 0 to 9 and an end button, which
    /// shows only when CanEndPoll is true.
    /// </summary>
    private Border BuildPollBlock()
    {
        return new Border
        {
            BorderStroke = "0",
            Background = "#22000000",
            CornerRadius = "8",
            Padding = "8,6,8,6",
            MarginBottom = 6,
            Bindings =
            {
                { nameof(UIElement.Visibility), "HasPoll", null, BindingMode.OneWay,
                    a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
            },
            Child = new StackPanel
            {
                Width = "100%",
                Children =
                {
                    new TextBlock
                    {
                        FontSize = 14,
                        FontFamily = "Microsoft YaHei UI",
                        MarginBottom = 2,
                        Bindings =
                        {
                            { nameof(TextBlock.Text), "PollQuestion" },
                            { nameof(Control.Foreground), "BubbleForeground" }
                        }
                    },
                    new TextBlock
                    {
                        FontSize = 11,
                        FontFamily = "Microsoft YaHei UI",
                        MarginBottom = 6,
                        Bindings =
                        {
                            { nameof(TextBlock.Text), "PollHint" },
                            { nameof(Control.Foreground), "BubbleForeground" }
                        }
                    },
                    new TextBlock
                    {
                        FontSize = 11,
                        FontFamily = "Microsoft YaHei UI",
                        Bindings =
                        {
                            { nameof(TextBlock.Text), "PollVotersLabel" },
                            { nameof(Control.Foreground), "BubbleForeground" },
                            { nameof(UIElement.Visibility), "HasPollVoters", null, BindingMode.OneWay,
                                a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                        }
                    },
                    new TextBlock
                    {
                        FontSize = 11,
                        FontFamily = "Microsoft YaHei UI",
                        MarginBottom = 6,
                        Bindings =
                        {
                            { nameof(TextBlock.Text), "PollVoterUsernameLine" },
                            { nameof(Control.Foreground), "IsOutgoing", null, BindingMode.OneWay,
                                a => (bool)a! ? AppTheme.MessageMetaOutgoing : AppTheme.Accent },
                            { nameof(UIElement.Visibility), "HasPollVoterUsernameLine", null, BindingMode.OneWay,
                                a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                        },
                        Commands =
                        {
                            { "MouseDown", (sender, e) =>
                                {
                                    // The copy actions are nullable delegates on the item. A null
                                    // delegate or a non-left press returns without marking the
                                    // event handled.
                                    if (e is not MouseButtonEventArgs mb || mb.MouseButton != MouseButton.Left) return;
                                    var actions = DataContext as IMessageItemActions;
                                    if (actions?.CopyPollVoterUsername is null) return;
                                    actions.CopyPollVoterUsername();
                                    // Handled is set only after the copy runs.
                                    mb.Handled = true;
                                }
                            }
                        }
                    },
                    PollOptionButton(0, "PollOption0", "ShowPollOption0", "PollBar0"),
                    PollOptionButton(1, "PollOption1", "ShowPollOption1", "PollBar1"),
                    PollOptionButton(2, "PollOption2", "ShowPollOption2", "PollBar2"),
                    PollOptionButton(3, "PollOption3", "ShowPollOption3", "PollBar3"),
                    PollOptionButton(4, "PollOption4", "ShowPollOption4", "PollBar4"),
                    PollOptionButton(5, "PollOption5", "ShowPollOption5", "PollBar5"),
                    PollOptionButton(6, "PollOption6", "ShowPollOption6", "PollBar6"),
                    PollOptionButton(7, "PollOption7", "ShowPollOption7", "PollBar7"),
                    PollOptionButton(8, "PollOption8", "ShowPollOption8", "PollBar8"),
                    PollOptionButton(9, "PollOption9", "ShowPollOption9", "PollBar9"),
                    new Button
                    {
                        Content = "结束投票",
                        Height = 26,
                        MarginTop = 6,
                        Background = "#33000000",
                        BorderFill = "Transparent",
                        CornerRadius = "8",
                        FontSize = 12,
                        Commands = { { "Click", (sender, e) => (DataContext as IMessageItemActions)?.RequestPollEnd() } },
                        Bindings =
                        {
                            { nameof(UIElement.Visibility), "CanEndPoll", null, BindingMode.OneWay,
                                a => (bool)a! ? Visibility.Visible : Visibility.Collapsed },
                            { nameof(Control.Foreground), "BubbleForeground" }
                        }
                    }
                }
            }
        };
    }

    /// <summary>Shared contact card: tap opens the contact.</summary>
    private UIElement BuildSharedContactBlock()
    {
        // Shared-contact card, visible when HasSharedContact is true. A left press anywhere on it
        // opens the contact.
        return new Border
        {
            Width = "100%",
            Height = "auto",
            MarginBottom = 6,
            Padding = "10,8,10,8",
            Background = "#22000000",
            BorderFill = "Transparent",
            CornerRadius = "10",
            Commands =
            {
                { "MouseDown", (sender, e) =>
                    {
                        // The property pattern accepts only a left-button press.
                        if (e is not MouseButtonEventArgs { MouseButton: MouseButton.Left } mb) return;
                        if (DataContext is not IMessageItemActions actions) return;
                        // Handled is set before the request. No selection-mode check is made here,
                        // so the contact opens in selection mode as well.
                        mb.Handled = true;
                        actions.RequestOpenSharedContact();
                    }
                }
            },
            Bindings =
            {
                { nameof(UIElement.Visibility), "HasSharedContact", null, BindingMode.OneWay,
                    a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
            },
            Child = new StackPanel
            {
                Width = "100%",
                Children =
                {
                    new TextBlock
                    {
                        // Fixed caption rather than bound text. Only its foreground follows
                        // BubbleForeground.
                        Text = "联系人",
                        FontSize = 11,
                        FontFamily = "Microsoft YaHei UI",
                        Bindings =
                        {
                            { nameof(Control.Foreground), "BubbleForeground" }
                        }
                    },
                    new TextBlock
                    {
                        FontSize = 15,
                        FontStyle = FontStyles.Bold,
                        FontFamily = "Microsoft YaHei UI",
                        MarginTop = 2,
                        Bindings =
                        {
                            { nameof(TextBlock.Text), "SharedContactName" },
                            { nameof(Control.Foreground), "BubbleForeground" }
                        }
                    },
                    new TextBlock
                    {
                        FontSize = 12,
                        FontFamily = "Microsoft YaHei UI",
                        MarginTop = 2,
                        Bindings =
                        {
                            { nameof(TextBlock.Text), "SharedContactUsernameLine" },
                            { nameof(Control.Foreground), "IsOutgoing", null, BindingMode.OneWay,
                                a => (bool)a! ? AppTheme.MessageMetaOutgoing : AppTheme.Accent },
                            { nameof(UIElement.Visibility), "HasSharedContactUsernameLine", null, BindingMode.OneWay,
                                a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                        },
                        Commands =
                        {
                            { "MouseDown", (sender, e) =>
                                {
                                    // Same copy pattern as the other username lines: left button
                                    // only, skipped when CopySharedContactUsername is null.
                                    if (e is not MouseButtonEventArgs mb || mb.MouseButton != MouseButton.Left) return;
                                    var actions = DataContext as IMessageItemActions;
                                    if (actions?.CopySharedContactUsername is null) return;
                                    actions.CopySharedContactUsername();
                                    mb.Handled = true;
                                }
                            }
                        }
                    },
                    new TextBlock
                    {
                        FontSize = 12,
                        FontFamily = "Microsoft YaHei UI",
                        MarginTop = 2,
                        Bindings =
                        {
                            { nameof(TextBlock.Text), "SharedContactDetail" },
                            { nameof(Control.Foreground), "BubbleForeground" },
                            { nameof(UIElement.Visibility), "HasSharedContactDetail", null, BindingMode.OneWay,
                                a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// One poll option. The click sends its index to RequestPollVote, the label and show flag come
    /// from the named properties, and a bar under the label takes its width from barWidthProperty.
    /// </summary>
    private Button PollOptionButton(int index, string labelProperty, string visibleProperty, string barWidthProperty)
    {
        return new Button
        {
            Width = "100%",
            Height = "auto",
            MarginBottom = 4,
            Padding = "8,6,8,6",
            Background = "#22000000",
            BorderFill = "Transparent",
            CornerRadius = "8",
            Commands = { { "Click", (sender, e) => (DataContext as IMessageItemActions)?.RequestPollVote(index) } },
            Bindings =
            {
                { nameof(UIElement.Visibility), visibleProperty, null, BindingMode.OneWay,
                    a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
            },
            Content = new StackPanel
            {
                Width = "100%",
                Children =
                {
                    new TextBlock
                    {
                        FontSize = 13,
                        FontFamily = "Microsoft YaHei UI",
                        Bindings =
                        {
                            { nameof(TextBlock.Text), labelProperty },
                            { nameof(Control.Foreground), "BubbleForeground" }
                        }
                    },
                    new Border
                    {
                        Height = 6,
                        MarginTop = 4,
                        CornerRadius = "3",
                        BorderFill = null,
                        Bindings =
                        {
                            { nameof(UIElement.Width), barWidthProperty },
                            { nameof(Border.Background), "BubbleForeground" },
                            // Zero-width bars stay collapsed.
                            { nameof(UIElement.Visibility), barWidthProperty, null, BindingMode.OneWay,
                                a =>
                                {
                                    // A null or non-convertible value counts as 0. Numbers and
                                    // numeric strings are converted to double.
                                    double width = a is IConvertible c ? Convert.ToDouble(c) : 0;
                                    // Bars of 0.5 or less collapse: a width of 0.3 hides the bar,
                                    // while 42 shows it 42 units wide.
                                    return width > 0.5 ? Visibility.Visible : Visibility.Collapsed;
                                } }
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Small pill button whose content is bound to emojiProperty. Its visibility uses a type check
    /// rather than a cast, so a missing or non-bool CanAct collapses it instead of failing.
    /// </summary>
    private Button SmallReactAction(string emojiProperty, Action<IMessageItemActions> onClick)
    {
        return new Button
        {
            Height = 20,
            Padding = "5,0,5,0",
            MarginRight = 3,
            Background = "#F0F0F0",
            BorderFill = "Transparent",
            CornerRadius = "10",
            FontSize = 11,
            Commands =
            {
                { "Click", (sender, e) =>
                    {
                        // The item is looked up at click time, and nothing happens without an
                        // IMessageItemActions DataContext.
                        if (DataContext is IMessageItemActions vm)
                            onClick(vm);
                    }
                }
            },
            Bindings =
            {
                { "Content", emojiProperty },
                { "Visibility", "CanAct", null, BindingMode.OneWay,
                    a => a is bool b && b ? Visibility.Visible : Visibility.Collapsed }
            }
        };
    }

    /// <summary>
    /// Mention chip row for one slot. The index chooses the four bound property names and is also
    /// passed to OpenMentionChip and CopyMentionChipUsername.
    /// </summary>
    private UIElement MentionChip(int index)
    {
        // Indexes 0 to 3 map to their own names, and every other value falls to the slot-4 names.
        // For example, MentionChip(7) binds the slot-4 properties but still sends 7 to the
        // actions.
        var showProperty = index switch
        {
            0 => "ShowMentionChip0",
            1 => "ShowMentionChip1",
            2 => "ShowMentionChip2",
            3 => "ShowMentionChip3",
            _ => "ShowMentionChip4"
        };
        var labelProperty = index switch
        {
            0 => "MentionChip0Label",
            1 => "MentionChip1Label",
            2 => "MentionChip2Label",
            3 => "MentionChip3Label",
            _ => "MentionChip4Label"
        };
        var usernameProperty = index switch
        {
            0 => "MentionChip0Username",
            1 => "MentionChip1Username",
            2 => "MentionChip2Username",
            3 => "MentionChip3Username",
            _ => "MentionChip4Username"
        };
        var hasUsernameProperty = index switch
        {
            0 => "HasMentionChip0Username",
            1 => "HasMentionChip1Username",
            2 => "HasMentionChip2Username",
            3 => "HasMentionChip3Username",
            _ => "HasMentionChip4Username"
        };

        // The whole chip row collapses when its Show property is false, whatever the username flag
        // says.
        return new Border
        {
            BorderStroke = "0",
            Width = "100%",
            MarginTop = 4,
            Bindings =
            {
                { nameof(UIElement.Visibility), showProperty, null, BindingMode.OneWay,
                    a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
            },
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new Button
                    {
                        Background = "#22000000",
                        BorderFill = "Transparent",
                        CornerRadius = "8",
                        Padding = "8,4,8,4",
                        Commands = { { "Click", (sender, e) => (DataContext as IMessageItemActions)?.OpenMentionChip(index) } },
                        Content = new TextBlock
                        {
                            FontSize = 13,
                            FontFamily = "Microsoft YaHei UI",
                            Bindings =
                            {
                                { nameof(TextBlock.Text), labelProperty },
                                { nameof(Control.Foreground), "BubbleForeground" }
                            }
                        }
                    },
                    new TextBlock
                    {
                        FontSize = 12,
                        Foreground = AppTheme.Accent,
                        FontFamily = "Microsoft YaHei UI",
                        MarginLeft = 8,
                        Bindings =
                        {
                            { nameof(TextBlock.Text), usernameProperty },
                            { nameof(UIElement.Visibility), hasUsernameProperty, null, BindingMode.OneWay,
                                a => (bool)a! ? Visibility.Visible : Visibility.Collapsed }
                        },
                        Commands =
                        {
                            { "MouseDown", (sender, e) =>
                                {
                                    // The username line reacts only to a left press with an
                                    // IMessageItemActions DataContext.
                                    if (e is not MouseButtonEventArgs mb || mb.MouseButton != MouseButton.Left) return;
                                    if (DataContext is not IMessageItemActions actions) return;
                                    // The null-conditional Invoke skips a missing delegate, yet
                                    // Handled is still set below, unlike the other copy handlers,
                                    // which return before marking.
                                    actions.CopyMentionChipUsername?.Invoke(index);
                                    mb.Handled = true;
                                }
                            }
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Small pill button with an icon from UiIcon.Create at size 12. Its visibility follows the
    /// supplied property, and any non-bool value collapses it.
    /// </summary>
    private Button SmallAction(string label, Action<IMessageItemActions> onClick, string visibleProperty)
    {
        return new Button
        {
            Content = UiIcon.Create(label, 12),
            Height = 20,
            Padding = "5,0,5,0",
            MarginRight = 3,
            Background = "#F0F0F0",
            BorderFill = "Transparent",
            CornerRadius = "10",
            FontSize = 11,
            Commands =
            {
                { "Click", (sender, e) =>
                    {
                        // The click is forwarded only when the current DataContext implements
                        // IMessageItemActions.
                        if (DataContext is IMessageItemActions vm)
                            onClick(vm);
                    }
                }
            },
            Bindings =
            {
                { "Visibility", visibleProperty, null, BindingMode.OneWay,
                    a => a is bool b && b ? Visibility.Visible : Visibility.Collapsed }
            }
        };
    }
}
