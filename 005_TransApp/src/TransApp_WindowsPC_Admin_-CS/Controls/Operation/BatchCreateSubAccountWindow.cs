/*
 * Runs the view model's batch creation; a lone failure without a username shows its error,
 * otherwise the success and failure counts are shown and the window closes.
 */
using System.Linq;
using CPF;
using CPF.Controls;
using CPF.Drawing;
using TransApp.ViewModel;

namespace TransApp.View;

/// <summary>
/// 批量创建子账户对话框：输入数量 / 前缀 → 创建完成后提示成功与失败数量。
/// </summary>
internal class BatchCreateSubAccountWindow : Window
{
    protected override void InitializeComponent()
    {
        LoadStyleFile("res://TransApp/View/MainWindow.light.css");
        LoadStyleFile("res://TransApp/Resources/buttons.css", true);
        LoadStyleFile("res://TransApp/Resources/icons.css", true);

        Title = "批量创建子账户";
        Width = 520;
        Height = 460;
        Background = null;

        Children.Add(
            new WindowFrame(this, new Panel
            {
                Width = "100%",
                Height = "100%",
                Background = "#F4F6FB",
                Children =
                {
                    new Border
                    {
                        Width = 460, MarginTop = 16, CornerRadius = "12",
                        Background = "#FFFFFF", BorderFill = "#E0E6F0", BorderThickness = "1",
                        ShadowBlur = 12, ShadowColor = "#00000022", Padding = "24,20,24,20",
                        Child = new StackPanel
                        {
                            Orientation = Orientation.Vertical,
                            Children =
                            {
                                new TextBlock
                                {
                                    Text = "批量创建子账户", FontSize = 16, FontStyle = FontStyles.Bold,
                                    Foreground = "#222222", MarginBottom = 10
                                },
                                new Label
                                {
                                    Width = 400,
                                    Text = "系统将自动生成指定数量的子账户，用户名格式为“前缀+编号”，密码随机生成。",
                                    FontSize = 12, Foreground = "#606266", MarginBottom = 16
                                },
                                new TextBlock { MarginLeft = 0, Text = "创建数量", FontSize = 12, Foreground = "#666A73", MarginBottom = 4 },
                                new TextBox
                                {
                                    Height = 36, Width = "100%", Classes = "singleLine", BorderType = BorderType.BorderThickness,
                                    BorderThickness = 1, BorderFill = "#E4E7ED",
                                    Text = "10",
                                    Commands =
                                    {
                                        {
                                            "Text", (s, e) =>
                                            {
                                                if (DataContext is not BatchCreateSubAccountWindowVM vm) return;
                                                if (s is TextBox tb && int.TryParse(tb.Text, out var n))
                                                    vm.Count = n;
                                            }
                                        }
                                    }
                                },
                                new TextBlock
                                {
                                    Text = "最多可一次创建 50 个子账户",
                                    FontSize = 11, Foreground = "#909399", MarginTop = 6
                                },
                                new TextBlock { MarginLeft = 0, Text = "用户名前缀", FontSize = 12, Foreground = "#666A73", MarginTop = 14, MarginBottom = 4 },
                                new TextBox
                                {
                                    Height = 36, Width = "100%", Classes = "singleLine", BorderType = BorderType.BorderThickness, BorderThickness = 1, BorderFill = "#E4E7ED",
                                    Bindings = { { "Text", "Prefix" } }
                                },
                                new Label
                                {
                                    Width = 400,
                                    Text = "示例：前缀为“team1”，数量为 5，将生成 team11001、team11002、…、team11005",
                                    FontSize = 11, Foreground = "#909399", MarginTop = 8
                                },
                                new StackPanel
                                {
                                    Orientation = Orientation.Horizontal, MarginTop = 22,
                                    Children =
                                    {
                                        new Button
                                        {
                                            Width = 120, Height = 34, MarginRight = 12, Content = "开始创建", Classes = "primary",
                                            Commands =
                                            {
                                                {
                                                    "Click", async (s, e) =>
                                                    {
                                                        if (DataContext is not BatchCreateSubAccountWindowVM vm) return;
                                                        var results = await vm.TryCreateAsync();
                                                        if (results.Count == 1 && !results[0].Ok && string.IsNullOrEmpty(results[0].UserName))
                                                        {
                                                            TransApp.Controls.MessageBox.MessageBox.Show(results[0].Error, "提示", null);
                                                            return;
                                                        }

                                                        var ok = results.Count(r => r.Ok);
                                                        var failed = results.Count - ok;
                                                        TransApp.Controls.MessageBox.MessageBox.Show($"创建完成：成功 {ok}，失败 {failed}。", "提示", null);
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

    private static string Csv(string? s)
    {
        if (s is null) s = string.Empty;
        // Quotes a field that contains a comma, quote or line break, and doubles any inner quotes.
        return s.Contains(',') || s.Contains('"') || s.Contains('\n') || s.Contains('\r')
            ? "\"" + s.Replace("\"", "\"\"") + "\""
            : s;
    }
}
