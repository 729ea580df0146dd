/*
 * Builds a fixed-size dialog for assigning character and token quota from a main account to a
 * sub-account. Every shown number is a string property on the DataContext, bound by name, so the
 * view does no arithmetic itself. Three tinted cards hold the rows: main-account balances, the
 * sub-account's current quota with the two allocation inputs, and the post-allocation preview.
 * Confirm delegates to the view model's TrySubmitAsync and closes the window only when that
 * returns true.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using TransApp.ViewModel;

namespace TransApp.View
{
    internal class SubAccountResourceManageWindow : CPF.Controls.Window
    {
        /// <summary>
        /// The first stylesheet is loaded without the extra true argument that the two resource
        /// stylesheets pass.
        /// </summary>
        protected override void InitializeComponent()
        {
            this.LoadStyleFile("res://TransApp/View/MainWindow.light.css");
            this.LoadStyleFile("res://TransApp/Resources/buttons.css", true);
            this.LoadStyleFile("res://TransApp/Resources/icons.css", true);

            Title = "资源管理";
            Width = (FloatField)520;
            Height = (FloatField)720;
            CanResize = false;
            Background = null;

            Children.Add(new WindowFrame(this,
                new Panel
                {
                    Width = "100%",
                    Height = "100%",
                    Background = "#EEF2FF",
                    Children =
                    {
                        new Border
                        {
                            Width = 472,
                            MarginLeft = 24,
                            MarginRight = 24,
                            CornerRadius = "14",
                            Background = "#FFFFFF",
                            BorderFill = "#D8DEEA",
                            BorderThickness = "1",
                            ShadowBlur = 16,
                            ShadowColor = "#1E3A8A18",
                            Padding = "22,20,22,18",
                            Child = new StackPanel
                            {
                                Orientation = Orientation.Vertical,
                                Children =
                                {
                                    new TextBlock { Text = "资源管理", FontSize = 18f, FontStyle = FontStyles.Bold, Foreground = "#0F172A", MarginBottom = 4 },
                                    new TextBlock
                                    {
                                        FontSize = 12f,
                                        Foreground = "#64748B",
                                        MarginBottom = 18,
                                        Bindings = { { nameof(TextBlock.Text), "SubAccountCaptionText" } }
                                    },
                                    SectionCard(title: "主账户", accentHex: "#2563EB", tintHex: "#EFF6FF", body: new StackPanel
                                    {
                                        Orientation = Orientation.Vertical,
                                        Children =
                                        {
                                            KvRow("可用字符", "MainAvailableCharactersText"),
                                            KvRow("可用 Token", "MainAvailableTokensText"),
                                        }
                                    }),
                                    SectionCard(title: "子账户", accentHex: "#7C3AED", tintHex: "#F5F3FF", body: new StackPanel
                                    {
                                        Orientation = Orientation.Vertical,
                                        Children =
                                        {
                                            KvRow("现有字符（当前配额）", "SubExistingCharactersText"),
                                            KvRow("现有 Token（当前配额）", "SubExistingTokensText"),
                                            AllocateRow("分配字符", "AllocateCharactersText"),
                                            AllocateRow("分配 Token", "AllocateTokensText"),
                                        }
                                    }),
                                    SectionCard(title: "分配后", accentHex: "#059669", tintHex: "#ECFDF5", body: new StackPanel
                                    {
                                        Orientation = Orientation.Vertical,
                                        Children =
                                        {
                                            new TextBlock { Text = "以下为预览：现有配额 + 本次分配", FontSize = 11f, Foreground = "#6B7280", MarginBottom = 10 },
                                            KvRow("子账户字符", "SubAfterCharactersText"),
                                            KvRow("子账户 Token", "SubAfterTokensText"),
                                        }
                                    }),
                                    new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        MarginTop = 8,
                                        Children =
                                        {
                                            new Button
                                            {
                                                Width = 108,
                                                Height = 36,
                                                MarginRight = 10,
                                                Content = "确 定",
                                                Classes = "primary",
                                                Commands =
                                                {
                                                    {
                                                        "Click",
                                                        async (s, e) =>
                                                        {
                                                            if (DataContext is SubAccountResourceManageWindowVM vm &&
                                                                await vm.TrySubmitAsync())
                                                                Close();
                                                        }
                                                    }
                                                }
                                            },
                                            new Button
                                            {
                                                Width = 108,
                                                Height = 36,
                                                Content = "取 消",
                                                Classes = "secondary",
                                                Commands =
                                                {
                                                    {
                                                        "Click",
                                                        (s, e) => Close()
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }));
        }

        /// <summary>
        /// Wraps a section body in a rounded card whose background is the caller's tint colour. A
        /// 4×18 bar in the accent colour sits to the left of the bold title, and the body is
        /// stacked beneath that header row.
        /// </summary>
        private static Border SectionCard(string title, string accentHex, string tintHex, UIElement body)
        {
            return new Border
            {
                CornerRadius = "10",
                Background = tintHex,
                BorderFill = "#E2E8F0",
                BorderThickness = "1",
                Padding = "14,12,14,12",
                MarginBottom = 12,
                Child = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    Children =
                    {
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            MarginBottom = 10,
                            Children =
                            {
                                new Border
                                {
                                    Width = 4,
                                    Height = 18,
                                    CornerRadius = "2",
                                    Background = accentHex,
                                    MarginRight = 8
                                },
                                new TextBlock
                                {
                                    Text = title,
                                    FontSize = 14f,
                                    FontStyle = FontStyles.Bold,
                                    Foreground = "#1E293B",
                                    VerticalAlignment = VerticalAlignment.Center
                                }
                            }
                        },
                        body
                    }
                }
            };
        }

        /// <summary>
        /// Makes a read-only label/value row. The label takes the leftover star width and the value
        /// sits in a fixed 140-wide column, right-aligned. The binding names no mode, unlike
        /// AllocateRow.
        /// </summary>
        private static Grid KvRow(string label, string valueProperty)
        {
            return new Grid
            {
                MarginBottom = 10,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(140) },
                },
                Children =
                {
                    new TextBlock
                    {
                        Text = label,
                        FontSize = 12f,
                        Foreground = "#64748B",
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new TextBlock
                    {
                        Attacheds = { { Grid.ColumnIndex, 1 } },
                        FontSize = 14f,
                        FontStyle = FontStyles.Bold,
                        Foreground = "#0F172A",
                        VerticalAlignment = VerticalAlignment.Center,
                        TextAlignment = TextAlignment.Right,
                        Bindings = { { nameof(TextBlock.Text), valueProperty } }
                    }
                }
            };
        }

        /// <summary>
        /// Uses the same two-column layout as KvRow but puts an editable TextBox in the 140 column.
        /// Its TwoWay binding writes typed text back to the named view-model property, which
        /// TrySubmitAsync can then read.
        /// </summary>
        private static Grid AllocateRow(string label, string twoWayProperty)
        {
            return new Grid
            {
                MarginBottom = 10,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(140) },
                },
                Children =
                {
                    new TextBlock
                    {
                        Text = label,
                        FontSize = 12f,
                        Foreground = "#64748B",
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new TextBox
                    {
                        Attacheds = { { Grid.ColumnIndex, 1 } },
                        Height = 34,
                        Width = "100%",
                        Classes = "singleLine",
                        BorderType = BorderType.BorderThickness,
                        BorderThickness = new Thickness(1),
                        BorderFill = "#CBD5E1",
                        Background = "#FFFFFF",
                        Bindings = { { nameof(TextBox.Text), twoWayProperty, null, BindingMode.TwoWay } }
                    }
                }
            };
        }
    }
}
