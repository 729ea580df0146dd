/*
 * Builds a gallery cell whose height grows from 112 to 148 when ShowMonthHeader shows the month
 * title above the thumbnail.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;

namespace SignalCpf.Controls;

/// <summary>媒体库列表项：可选的月份标题与缩略图，点击时打开对应媒体。</summary>
public class MediaGalleryListItem : ListBoxItem {
    protected override void InitializeComponent() {
        Width = "100%";
        Background = "Transparent";
        Padding = "0";

        Bindings.Add("Height", "ShowMonthHeader", null, BindingMode.OneWay, a => a is bool b && b ? 148 : 112);

        Children.Add(new Button {
            Width = "100%",
            Height = "100%",
            Background = "Transparent",
            BorderFill = "Transparent",
            Commands = {
                {
                    "Click", (_, _) => {
                        if (DataContext is IMediaGalleryItemActions a) a.Open();
                    }
                }
            },
            Content = new Panel {
                Width = "100%",
                Height = "100%",
                Children = {
                    new TextBlock {
                        MarginLeft = 8,
                        MarginTop = 8,
                        FontSize = 15,
                        FontStyle = FontStyles.Bold,
                        Foreground = (ViewFill)"#1B1B1B",
                        FontFamily = "Microsoft YaHei UI",
                        Bindings = {
                            { "Text", "MonthLabel" },
                            {
                                "Visibility",
                                "ShowMonthHeader",
                                null,
                                BindingMode.OneWay,
                                a => a is bool vis && vis ? Visibility.Visible : Visibility.Collapsed
                            }
                        }
                    },
                    new Border {
                        Width = 104,
                        Height = 104,
                        MarginLeft = 8,
                        CornerRadius = "8",
                        Background = (ViewFill)"#F2F2F2",
                        BorderStroke = (Stroke)"0",
                        ClipToBounds = true,
                        Bindings = {
                            { "MarginTop", "ShowMonthHeader", null, BindingMode.OneWay, a => a is bool mh && mh ? 36 : 4 }
                        },
                        Child = new Panel {
                            Width = 104,
                            Height = 104,
                            Children = {
                                new Picture {
                                    Width = 104,
                                    Height = 104,
                                    Stretch = Stretch.UniformToFill,
                                    Bindings = {
                                        { "Source", "PreviewImage" },
                                        {
                                            "Visibility",
                                            "HasPreviewImage",
                                            null,
                                            BindingMode.OneWay,
                                            a => a is bool hasImg && hasImg ? Visibility.Visible : Visibility.Collapsed
                                        }
                                    }
                                },
                                new TextBlock {
                                    Width = 96,
                                    MarginLeft = 6,
                                    MarginTop = 40,
                                    FontSize = 13,
                                    Foreground = (ViewFill)"#1B1B1B",
                                    FontFamily = "Microsoft YaHei UI",
                                    TextTrimming = TextTrimming.CharacterEllipsis,
                                    Bindings = {
                                        { "Text", "Label" },
                                        {
                                            "Visibility",
                                            "HasPreviewImage",
                                            null,
                                            BindingMode.OneWay,
                                            a => a is bool pv && pv ? Visibility.Collapsed : Visibility.Visible
                                        }
                                    }
                                },
                                new TextBlock {
                                    MarginLeft = 64,
                                    MarginTop = 82,
                                    FontSize = 11,
                                    Foreground = (ViewFill)"#FFFFFF",
                                    FontFamily = "Microsoft YaHei UI",
                                    Text = "GIF",
                                    Bindings = {
                                        {
                                            "Visibility",
                                            "IsGif",
                                            null,
                                            BindingMode.OneWay,
                                            a => a is bool g && g ? Visibility.Visible : Visibility.Collapsed
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        });
    }
}
