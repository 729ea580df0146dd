/*
 * Password reset dialog; confirm closes only when TrySubmitAsync returns true, cancel always
 * closes.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using TransApp.ViewModel;

namespace TransApp.View
{
    internal class ResetSubAccountPasswordWindow : Window
    {
        protected override void InitializeComponent()
        {
            this.LoadStyleFile("res://TransApp/View/MainWindow.light.css", false);
            this.LoadStyleFile("res://TransApp/Resources/buttons.css", true);
            this.LoadStyleFile("res://TransApp/Resources/icons.css", true);

            this.Title = "重置子账户密码";
            this.Width = 420;
            this.Height = 360;
            this.Background = null;

            this.Children.Add(new WindowFrame(this, new Panel
            {
                Width = "100%",
                Height = "100%",
                Background = "#F4F6FB",
                Children =
                {
                    new Border
                    {
                        Width = 360,
                        MarginTop = 16,
                        CornerRadius = "12",
                        Background = "#FFFFFF",
                        BorderFill = "#E0E6F0",
                        BorderThickness = "1",
                        ShadowBlur = 12,
                        ShadowColor = "#00000022",
                        Padding = "24,20,24,20",
                        Child = new StackPanel
                        {
                            Orientation = Orientation.Vertical,
                            Children =
                            {
                                new TextBlock
                                {
                                    Text = "重置子账户密码",
                                    FontSize = 16f,
                                    FontStyle = FontStyles.Bold,
                                    Foreground = "#222222",
                                    MarginBottom = 16
                                },
                                new TextBlock
                                {
                                    Text = "新密码",
                                    FontSize = 12f,
                                    Foreground = "#666A73",
                                    MarginBottom = 4
                                },
                                new TextBox
                                {
                                    Height = 36,
                                    Width = "100%",
                                    PasswordChar = '*',
                                    Classes = "singleLine",
                                    BorderType = BorderType.BorderThickness,
                                    BorderThickness = 1,
                                    BorderFill = "#E4E7ED",
                                    Bindings =
                                    {
                                        { "Text", nameof(ResetSubAccountPasswordWindowVM.NewPassword), null, BindingMode.TwoWay, default, default, default, default }
                                    }
                                },
                                new TextBlock
                                {
                                    Text = "确认密码",
                                    FontSize = 12f,
                                    Foreground = "#666A73",
                                    MarginTop = 12,
                                    MarginBottom = 4
                                },
                                new TextBox
                                {
                                    Height = 36,
                                    Width = "100%",
                                    PasswordChar = '*',
                                    Classes = "singleLine",
                                    BorderType = BorderType.BorderThickness,
                                    BorderThickness = 1,
                                    BorderFill = "#E4E7ED",
                                    Bindings =
                                    {
                                        { "Text", nameof(ResetSubAccountPasswordWindowVM.ConfirmPassword), null, BindingMode.TwoWay, default, default, default, default }
                                    }
                                },
                                new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    MarginTop = 20,
                                    Children =
                                    {
                                        new Button
                                        {
                                            Width = 100,
                                            Height = 34,
                                            MarginRight = 12,
                                            Content = "确 定",
                                            Classes = "primary",
                                            Commands =
                                            {
                                                { "Click", async (s, e) =>
                                                    {
                                                        if (this.DataContext is ResetSubAccountPasswordWindowVM vm &&
                                                            await vm.TrySubmitAsync())
                                                        {
                                                            Close();
                                                        }
                                                    }
                                                }
                                            }
                                        },
                                        new Button
                                        {
                                            Width = 100,
                                            Height = 34,
                                            Content = "取 消",
                                            Classes = "secondary",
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
                }
            }));
        }
    }
}
