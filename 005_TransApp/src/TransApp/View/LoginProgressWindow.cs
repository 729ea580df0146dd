// 路径：TransApp/View/LoginProgressWindow.cs
using CPF;
using CPF.Controls;
using CPF.Drawing;
using CPF.Effects;
using CPF.Platform;
using CPF.Shapes;
using CPF.Styling;
using TransApp.Core.Utils;

namespace TransApp.View;

/// <summary>
/// 登录过渡进度窗口：负责在窗口中展示自动登录与更新的进度信息。
/// </summary>
internal class LoginProgressWindow : Window
{
    // 启动进度条控件
    private ProgressBar progressBar;
    // 启动进度文字
    private TextBlock progressText;
    // 启动状态文字
    private TextBlock statusText;

    /// <summary>
    /// 构建登录进度窗口的可视化结构：在浅色主题下展示进度条、百分比文本与状态文字。
    /// 无入参；不做异步操作。
    /// </summary>
    protected override void InitializeComponent()
    {
        LoadStyleFile("res://TransApp/View/MainWindow.light.css");

        Title = "正在登录";
        Width = 400;
        Height = 220;
        Background = null;
        CanResize = false;

        progressBar = new ProgressBar
        {
            Width = 310,
            Height = 14,
            Maximum = 100,
            Value = 10
        };

        progressText = new TextBlock
        {
            Width = 310,
            MarginTop = 8,
            Text = "10%",
            TextAlignment = TextAlignment.Right,
            Foreground = "#11998E",
            FontSize = 12
        };

        statusText = new TextBlock
        {
            Width = 310,
            MarginTop = 14,
            Text = "正在检查更新，请稍候……",
            TextAlignment = TextAlignment.Center,
            Foreground = "#606266",
            FontSize = 14
        };

        Children.Add(new WindowFrame(this, new Panel
        {
            Width = "100%",
            Height = "100%",
            Background = "#F4F6FB",
            Children =
            {
                new Border
                {
                    Width = 350,
                    Height = 150,
                    CornerRadius = "12",
                    Background = "#FFFFFF",
                    BorderFill = "#E0E6F0",
                    BorderThickness = "1",
                    ShadowBlur = 12,
                    ShadowColor = "#00000022",
                    Child = new StackPanel
                    {
                        Width =310,
                        Orientation=Orientation.Vertical,
                        Children=
                        {
                            new TextBlock
                            {
                                Text="正在登录",
                                TextAlignment=TextAlignment.Center,
                                Foreground="#303133",
                                FontStyle = FontStyles.Bold,
                                FontSize=18,
                                MarginBottom=18
                            },
                             progressBar ,
                             progressText,
                             statusText
                        }
                    }
                }
            }
        }));
    }

    /// <summary>
    /// 更新进度条、百分比文本与状态描述。
    /// 入参 value：进度百分比（0~100）；status：当前步骤说明。无返回值；同步调用。
    /// </summary>
    public void UpdateProgress(float value, string status)
    {
        // The value goes to the bar unchanged, and the bar's Maximum of 100 makes it a percentage.
        progressBar.Value = value;
        // The "0" format rounds to a whole number, so 42.6 shows as "43%".
        progressText.Text = $"{value:0}%";
        // This replaces the initial update-check message with the caller's current step.
        statusText.Text = status;
    }
}
