/*
 * Builds a window whose progress text, progress bar and status line bind to its view model, and
 * hides the wake button while OneKeyWake runs.
 */
using System;
using CPF;
using CPF.Controls;
using CPF.Drawing;
using CPF.Shapes;
using TransApp.ViewModel;

namespace TransApp.View
{
    /// <summary>
    /// 应用一键唤醒窗口
    /// </summary>
    public class AppWakeWindow : CPF.Controls.Window
    {
        internal TransApp.View.AppCenterView AppCenterView { get; set; }
        protected override void InitializeComponent()
        {
            //加载本窗体使用到的皮肤风格文件
            LoadStyleFile("res://TransApp/View/MainWindow.light.css", false);
            LoadStyleFile("res://TransApp/Resources/buttons.css", true);
            LoadStyleFile("res://TransApp/Resources/icons.css", true);

            Title = "应用一键唤醒";
            Width = 480;
            Height = 300;
            Background = null;

            Children.Add(new WindowFrame(this, new Panel
            {
                Width = "100%",
                Height = "100%",
                Background = "#F4F6FB",
                Children =
                {
                    new Border
                    {
                        Width = 420,
                        Height = 250,
                        CornerRadius = "18",
                        Background = "#FFFFFF",
                        BorderFill = "#E0E6F0",
                        BorderThickness = "1",
                        ShadowBlur = 18,
                        ShadowColor = "#00000033",
                        Padding = "24,20,24,20",
                        Child = new Grid
                        {
                            RowDefinitions =
                            {
                                new RowDefinition { Height = 60f },
                                new RowDefinition { Height = 80f },
                                new RowDefinition { Height = 60f }
                            },
                            Children =
                            {
                                new StackPanel
                                {
                                    Attacheds =
                                    {
                                        { Grid.RowIndex, 0 }
                                    },
                                    Orientation = Orientation.Vertical,
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            Text = "应用一键唤醒",
                                            FontSize = 18,
                                            FontStyle = FontStyles.Bold,
                                            Foreground = "#222222",
                                            TextAlignment = TextAlignment.Center
                                        },
                                        new TextBlock
                                        {
                                            MarginTop = 6,
                                            Text = "可一键启动或关闭相关应用，进度与状态将在下方实时显示。",
                                            Foreground = "#666A73",
                                            FontSize = 12,
                                            TextAlignment = TextAlignment.Center
                                        }
                                    }
                                },
                                new StackPanel
                                {
                                    Width = "100%",
                                    Attacheds =
                                    {
                                        { Grid.RowIndex, 1 }
                                    },
                                    Orientation = Orientation.Vertical,
                                    MarginTop = 8,
                                    Children =
                                    {
                                        new StackPanel
                                        {
                                            Orientation = Orientation.Horizontal,
                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    Text = "当前进度",
                                                    Foreground = "#444A55",
                                                    FontSize = 12
                                                },
                                                new TextBlock
                                                {
                                                    Name = "progressPercent",
                                                    PresenterFor = this,
                                                    MarginLeft = 8,
                                                    Foreground = "#11998E",
                                                    FontSize = 12,
                                                    Text = "0%",
                                                    Bindings =
                                                    {
                                                        {"Text", "ProgressPercent"}
                                                    }
                                                }
                                            }
                                        },
                                        new ProgressBar
                                        {
                                            Name = "wakeProgressBar",
                                            PresenterFor = this,
                                            MarginTop = 10,
                                            Width = "100%",
                                            Height = 16,
                                            Maximum = 100,
                                            Value = 0,
                                            Bindings =
                                            {
                                                {"Value", "Progress"}
                                            }
                                        },
                                        new TextBlock
                                        {
                                            Name = "statusText",
                                            PresenterFor = this,
                                            MarginTop = 10,
                                            Text = "准备就绪，可开始一键唤醒。",
                                            Foreground = "#6B7280",
                                            FontSize = 12,
                                            Bindings =
                                            {
                                                {"Text", "StatusText"}
                                            }

                                        }
                                    }
                                },

                                new StackPanel
                                {
                                    Attacheds =
                                    {
                                        { Grid.RowIndex, 2 }
                                    },
                                    Orientation = Orientation.Horizontal,
                                    MarginTop = 10,
                                    Children =
                                    {
                                        new Button
                                        {
                                            Name = "btnOneKeyWake",
                                            Width = 110,
                                            Height = 34,
                                            MarginRight = 10,
                                            Content = "一键唤醒",
                                            Classes = "primary",
                                            ToolTip = "开始一键唤醒应用",
                                            Commands =
                                            {
                                                {"Click",  async(s, e) => {
                                                    (s as Button).Visibility = Visibility.Collapsed;
                                                    await (DataContext as AppWakeWindowVM).OneKeyWake(this, AppCenterView);
                                                    (s as Button).Visibility = Visibility.Visible;
                                                }}
                                            }
                                        },
                                        new Button
                                        {
                                            Name = "btnCancel",
                                            Width = 90,
                                            Height = 34,
                                            Content = "关 闭",
                                            Classes = "secondary",
                                            ToolTip = "关闭",
                                            Commands =
                                            {
                                                {"Click",  (s, e) => {
                                                    (DataContext as AppWakeWindowVM).CancelOneKeyWake();
                                                    Close();
                                                }}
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
