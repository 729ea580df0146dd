/*
 * Binds both password fields to the view model; the confirm button closes the dialog only when
 * TrySubmit returns true.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using TransApp.ViewModel;

namespace TransApp.View;

/// <summary>
/// 修改密码对话框：输入新密码并确认 → 提交成功后关闭。
/// </summary>
internal class ChangePasswordWindow : Window
{
    protected override void InitializeComponent()
    {
        LoadStyleFile("res://TransApp/View/MainWindow.light.css");
        LoadStyleFile("res://TransApp/Resources/buttons.css", true);
        LoadStyleFile("res://TransApp/Resources/icons.css", true);

        Title = "修改密码";
        Width = 420;
        Height = 360;
        Background = null;

        Children.Add(
            new WindowFrame(this, new Panel
            {
                Width = "100%", Height = "100%",
                Background = "#F4F6FB",
                Children =
                {
                    new Border
                    {
                        Width = 360, MarginTop = 16, CornerRadius = "12",
                        Background = "#FFFFFF", BorderFill = "#E0E6F0", BorderThickness = "1",
                        ShadowBlur = 12, ShadowColor = "#00000022", Padding = "24,20,24,20",
                        Child = new StackPanel
                        {
                            Orientation = Orientation.Vertical,
                            Children =
                            {
                                new TextBlock
                                {
                                    Text = "修改密码", FontSize = 16, FontStyle = FontStyles.Bold,
                                    Foreground = "#222222", MarginBottom = 16
                                },
                                new TextBlock { Text = "新密码", FontSize = 12, Foreground = "#666A73", MarginBottom = 4 },
                                new TextBox
                                {
                                    Height = 36, Width = "100%", PasswordChar = '*',
                                    Classes = "singleLine", BorderType = BorderType.BorderThickness,
                                    BorderThickness = 1,
                                    BorderFill = "#E4E7ED",
                                    Bindings = { { "Text", "NewPassword" } }
                                },
                                new TextBlock { Text = "确认密码", FontSize = 12, Foreground = "#666A73", MarginTop = 12, MarginBottom = 4 },
                                new TextBox
                                {
                                    Height = 36, Width = "100%", PasswordChar = '*',
                                    Classes = "singleLine", BorderType = BorderType.BorderThickness,
                                    BorderThickness = 1,
                                    BorderFill = "#E4E7ED",
                                    Bindings = { { "Text", "ConfirmPassword" } }
                                },
                                new StackPanel
                                {
                                    Orientation = Orientation.Horizontal, MarginTop = 20,
                                    Children =
                                    {
                                        new Button
                                        {
                                            Width = 100, Height = 34, MarginRight = 12, Content = "确 定", Classes = "primary",
                                            Commands =
                                            {
                                                {
                                                    "Click", (s, e) =>
                                                    {
                                                        if (DataContext is ChangePasswordWindowVM vm && vm.TrySubmit())
                                                            Close();
                                                    }
                                                }
                                            }
                                        },
                                        new Button
                                        {
                                            Width = 100, Height = 34, Content = "取 消", Classes = "secondary",
                                            Commands = { { "Click", (s, e) => Close() } }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }));
    }
}
