/*
 * Builds a fixed 400x350 profile dialog inside a WindowFrame. It shows an avatar image row, a name
 * row prefilled from CurrentUserUtil.Instance.CurrentUser.UserName, and a Save button whose Click
 * handler only calls Close(). Both rows use a 72-unit label column and a star column for the
 * content.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using TransApp.Controls;
using TransApp.Utils;
using TransApp.ViewModel;

namespace TransApp.View
{
    /// <summary>
    /// @description 编辑个人信息窗口
    /// </summary>
    class EditProfileWindow : Window
    {
        /// <summary>
        /// The two resource stylesheets are loaded with a second argument of true; the window
        /// stylesheet is loaded without it.
        /// </summary>
        protected override void InitializeComponent()
        {
            LoadStyleFile("res://TransApp/View/MainWindow.light.css");
            LoadStyleFile("res://TransApp/Resources/buttons.css", true);
            LoadStyleFile("res://TransApp/Resources/icons.css", true);

            Title = "编辑个人信息";
            Width = 400;
            Height = 350;
            CanResize = false;
            Background = null;

            Children.Add(new WindowFrame(this,
                new Panel
                {
                    Width = "100%",
                    Height = "100%",
                    Children =
                    {
                        new Panel
                        {
                            Width = "100%",
                            Height = "100%",
                            Attacheds = { { Grid.RowIndex, 1 } },
                            Children =
                            {
                                new StackPanel()
                                {
                                    MarginTop = 16,
                                    MarginLeft = 20,
                                    MarginRight = 20,
                                    Children =
                                    {
                                        new Grid()
                                        {
                                            Height = 112,
                                            ColumnDefinitions =
                                            {
                                                new ColumnDefinition() { Width = 72 },
                                                new ColumnDefinition() { Width = "*" }
                                            },
                                            Children =
                                            {
                                                new TextBlock()
                                                {
                                                    Text = "头像",
                                                    FontSize = 16,
                                                    FontStyle = FontStyles.Bold,
                                                    Foreground = "#374151",
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                },
                                                new Border()
                                                {
                                                    Width = 96, Height = 96,
                                                    CornerRadius = "8",
                                                    BorderFill = "#CBD5E1",
                                                    BorderStroke = "2",
                                                    Background = "#F9FAFB",
                                                    Attacheds = { { Grid.ColumnIndex, 1 } },
                                                    Child = new Picture()
                                                    {
                                                        Width = 72, Height = 72,
                                                        MarginLeft = 12, MarginTop = 12,
                                                        Stretch = Stretch.Fill,
                                                        Source = "res://TransApp/Resources/user.jpg",
                                                    }
                                                }
                                            }
                                        },
                                        CreateInputRow("姓名", CurrentUserUtil.Instance.CurrentUser.UserName),
                                        new ElButton
                                        {
                                            Width = 120, Height = 42,
                                            MarginTop = 18,
                                            MarginLeft = 174,
                                            Content = "保存",
                                            FontSize = 16,
                                            Foreground = "#FFFFFF",
                                            Background = "#14B8A6",
                                            BorderFill = "#14B8A6",
                                            CornerRadius = "10",
                                            Commands =
                                            {
                                                { "Click", (s, e) =>
                                                    {
                                                        Close();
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
        /// 创建标签 + 输入框的行
        /// </summary>
        private static Grid CreateInputRow(string label, string defaultValue)
        {
            var row = new Grid()
            {
                Height = 94,
                MarginTop = 10,
            };
            row.ColumnDefinitions.Add(new ColumnDefinition() { Width = 72 });
            row.ColumnDefinitions.Add(new ColumnDefinition() { Width = "*" });
            row.Children.Add(
                new TextBlock()
                {
                    Text = label,
                    FontSize = 16,
                    FontStyle = FontStyles.Bold,
                    Foreground = "#374151",
                    VerticalAlignment = VerticalAlignment.Center,
                });
            // A null defaultValue gives an empty box. The box sits in column 1, so it starts 72
            // units from the row's left edge.
            row.Children.Add(
                new TextBox()
                {
                    Height = 42, Width = 120,
                    FontSize = 16,
                    Text = defaultValue ?? string.Empty,
                    Foreground = "#111827",
                    BorderFill = "#D1D9E6",
                    BorderType = BorderType.BorderThickness,
                    BorderThickness = new Thickness(1),
                    CornerRadius = "8",
                    Background = "#FFFFFF",
                    Attacheds = { { Grid.ColumnIndex, 1 } },
                });

            return row;
        }
    }
}
