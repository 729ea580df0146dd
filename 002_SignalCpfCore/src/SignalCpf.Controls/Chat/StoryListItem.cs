/*
 * Lays out one 64-pixel story row whose content comes from bindings on its data context. The row
 * holds an avatar ring that switches to the border color once viewed, an avatar that shows an
 * initial, an official badge or an image, title and time lines, and a thumbnail or preview text at
 * the right. Two triggers tint the row: one on hover when it is not selected, and one when it is
 * selected.
 */
using System.Globalization;
using CPF;
using CPF.Controls;
using CPF.Drawing;
using CPF.Styling;
using CPF.Styling;
using SignalCpf.Controls.ViewModels;
using Panel = CPF.Controls.Panel;

namespace SignalCpf.Controls;

public class StoryListItem : ListBoxItem
{
    private const float AvatarLeft = 10;
    private const float Avatar = 44;
    private const float Ring = 2;
    private const float TextLeft = AvatarLeft + Avatar + 12;
    private const float ThumbWidth = 32;
    private const float ThumbHeight = 46;
    private const float RightPad = 12;
    private const float Badge = 14;

    protected override void InitializeComponent()
    {
        Width = "100%";
        Height = 64;
        Background = "Transparent";
        BorderFill = "Transparent";
        MarginLeft = 8;
        MarginRight = 8;
        MarginTop = 1;
        MarginBottom = 1;
        CornerRadius = "10";

        Children.Add(new Panel
        {
            Width = "100%",
            Height = "100%",
            Children =
            {
                new Border
                {
                    Width = Avatar,
                    Height = Avatar,
                    MarginLeft = AvatarLeft,
                    MarginTop = AvatarLeft,
                    Background = "Transparent",
                    BorderStroke = Ring.ToString(CultureInfo.InvariantCulture),
                    BorderFill = AppTheme.Accent,
                    CornerRadius = (Avatar / 2).ToString(CultureInfo.InvariantCulture),
                    Bindings =
                    {
                        { nameof(Border.BorderFill), "Viewed", null, BindingMode.OneWay, static a => a is true ? AppTheme.Border : AppTheme.Accent }
                    }
                },
                new Border
                {
                    BorderStroke = "0",
                    Width = 36,
                    Height = 36,
                    MarginLeft = Badge,
                    MarginTop = Badge,
                    Background = AppTheme.Avatar,
                    CornerRadius = 18.ToString(CultureInfo.InvariantCulture),
                    ClipToBounds = true,
                    Bindings =
                    {
                        { nameof(Border.Background), "Title", null, BindingMode.OneWay, static a => AvatarPalette.BackgroundFor(a as string) }
                    },
                    Child = new Panel
                    {
                        Width = 36,
                        Height = 36,
                        Children =
                        {
                            new TextBlock
                            {
                                FontSize = 15,
                                FontStyle = FontStyles.Bold,
                                FontFamily = "Microsoft YaHei UI",
                                Foreground = "#FFFFFF",
                                MarginLeft = "auto",
                                MarginRight = "auto",
                                MarginTop = "auto",
                                MarginBottom = "auto",
                                Bindings =
                                {
                                    { nameof(TextBlock.Text), "AvatarInitial" },
                                    { nameof(TextBlock.Foreground), "Title", null, BindingMode.OneWay, static a => AvatarPalette.ForegroundFor(a as string) },
                                    { nameof(UIElement.Visibility), "HasAvatar", null, BindingMode.OneWay, static a => a is true ? Visibility.Collapsed : Visibility.Visible }
                                }
                            },
                            new Panel
                            {
                                Width = 36,
                                Height = 36,
                                Background = AppTheme.Accent,
                                Bindings =
                                {
                                    { nameof(UIElement.Visibility), "IsOfficial", null, BindingMode.OneWay, static a => a is true ? Visibility.Visible : Visibility.Collapsed }
                                },
                                Children = { Centered(UiIcon.Create("💬", 20, "#FFFFFF")) }
                            },
                            new Picture
                            {
                                Width = 36,
                                Height = 36,
                                Stretch = Stretch.UniformToFill,
                                Bindings =
                                {
                                    { nameof(Picture.Source), "AvatarImage" },
                                    { nameof(UIElement.Visibility), "HasAvatar", null, BindingMode.OneWay, static a => a is true ? Visibility.Visible : Visibility.Collapsed }
                                }
                            }
                        }
                    }
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    MarginLeft = TextLeft,
                    MarginTop = 13,
                    MarginRight = RightPad + 40,
                    Children =
                    {
                        new TextBlock
                        {
                            FontStyle = FontStyles.Bold,
                            FontFamily = "Microsoft YaHei UI",
                            Foreground = AppTheme.Text,
                            FontSize = 14,
                            Bindings =
                            {
                                { nameof(TextBlock.Text), "Title" }
                            }
                        },
                        new Border
                        {
                            BorderStroke = "0",
                            Width = Badge,
                            Height = Badge,
                            MarginLeft = 4,
                            MarginTop = 2,
                            Background = AppTheme.Accent,
                            CornerRadius = 7.ToString(CultureInfo.InvariantCulture),
                            Bindings =
                            {
                                { nameof(UIElement.Visibility), "IsOfficial", null, BindingMode.OneWay, static a => a is true ? Visibility.Visible : Visibility.Collapsed }
                            },
                            Child = Centered(UiIcon.Create("✓", 8, "#FFFFFF"))
                        }
                    }
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    MarginLeft = TextLeft,
                    MarginTop = 35,
                    MarginRight = RightPad + 40,
                    Children =
                    {
                        new TextBlock
                        {
                            FontSize = RightPad,
                            FontFamily = "Microsoft YaHei UI",
                            Foreground = AppTheme.Accent,
                            MarginRight = 6,
                            Bindings =
                            {
                                { nameof(TextBlock.Text), "ReplyBadgeLabel" },
                                { nameof(UIElement.Visibility), "HasReplyBadge", null, BindingMode.OneWay, static a => a is true ? Visibility.Visible : Visibility.Collapsed }
                            }
                        },
                        new TextBlock
                        {
                            FontSize = RightPad,
                            FontFamily = "Microsoft YaHei UI",
                            Foreground = AppTheme.Muted,
                            Bindings =
                            {
                                { nameof(TextBlock.Text), "TimeLabel" }
                            }
                        }
                    }
                },
                new Border
                {
                    Width = ThumbWidth,
                    Height = ThumbHeight,
                    MarginLeft = "auto",
                    MarginRight = RightPad,
                    MarginTop = 9,
                    Background = AppTheme.Input,
                    BorderStroke = "1",
                    BorderFill = AppTheme.Border,
                    CornerRadius = "4",
                    ClipToBounds = true,
                    Child = new Panel
                    {
                        Width = ThumbWidth,
                        Height = ThumbHeight,
                        Children =
                        {
                            new TextBlock
                            {
                                FontSize = 9,
                                FontFamily = "Microsoft YaHei UI",
                                Foreground = AppTheme.Muted,
                                TextAlignment = TextAlignment.Center,
                                Width = ThumbWidth,
                                MarginTop = "auto",
                                MarginBottom = "auto",
                                Bindings =
                                {
                                    { nameof(TextBlock.Text), "Preview" },
                                    { nameof(UIElement.Visibility), "HasThumbnail", null, BindingMode.OneWay, static a => a is true ? Visibility.Collapsed : Visibility.Visible }
                                }
                            },
                            new Picture
                            {
                                Width = ThumbWidth,
                                Height = ThumbHeight,
                                Stretch = Stretch.UniformToFill,
                                Bindings =
                                {
                                    { nameof(Picture.Source), "ThumbnailImage" },
                                    { nameof(UIElement.Visibility), "HasThumbnail", null, BindingMode.OneWay, static a => a is true ? Visibility.Visible : Visibility.Collapsed }
                                }
                            }
                        }
                    }
                }
            }
        });

        Triggers.Add(new Trigger
        {
            Property = nameof(IsMouseOver),
            PropertyConditions = a => a is true && !IsSelected,
            Setters = { { nameof(Background), AppTheme.RowHover } }
        });

        Triggers.Add(new Trigger
        {
            Property = nameof(IsSelected),
            PropertyConditions = static a => a is true,
            Setters = { { nameof(Background), AppTheme.RowSelected } }
        });
    }

    protected override void OnInitialized() => base.OnInitialized();

    private static UIElement Centered(UIElement e)
    {
        e.MarginLeft = "auto";
        e.MarginRight = "auto";
        e.MarginTop = "auto";
        e.MarginBottom = "auto";
        return e;
    }
}
