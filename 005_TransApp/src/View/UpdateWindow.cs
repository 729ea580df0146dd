/*
 * Builds an update prompt with two panels bound to UpdateWindowVM visibility flags, switching
 * between version details and download progress with cancel.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using TransApp.Controls;
using TransApp.ViewModel;

namespace TransApp.View
{
    /// <summary>
    /// 新版本提示与下载进度（UpdateWindowVM）
    /// </summary>
    class UpdateWindow : Window
    {
        protected override void InitializeComponent()
        {
            LoadStyleFile("res://TransApp/View/MainWindow.light.css", false);
            LoadStyleFile("res://TransApp/Resources/buttons.css", true);
            Title = "版本更新";
            Width = 420;
            Height = 260;
            Background = null;
            Children.Add(new WindowFrame(this, new Panel
            {
                Width = "100%",
                Height = "100%",
                Background = "#FFFFFF",
                Children =
                {
                    new StackPanel
                    {
                        Name = "updatePanel",
                        Bindings = { { nameof(Visibility), nameof(UpdateWindowVM.UpdatePanelVisibility) } },
                        Children =
                        {
                            new TextBlock { Text = "发现新版本", FontSize = 16, FontStyle = FontStyles.Bold },
                            new TextBlock { Name = "currentVersion", MarginTop = 12, Bindings = { { nameof(TextBlock.Text), nameof(UpdateWindowVM.CurrentVersion), null, BindingMode.OneWay, (string v) => T.L("UpdateWindow", "当前版本：") + v } } },
                            new TextBlock { Name = "newVersion", MarginTop = 6, Bindings = { { nameof(TextBlock.Text), nameof(UpdateWindowVM.NewVersion), null, BindingMode.OneWay, (string v) => T.L("UpdateWindow", "最新版本：") + v } } },
                            new TextBlock { Name = "size", MarginTop = 6, Bindings = { { nameof(TextBlock.Text), nameof(UpdateWindowVM.DownLoadCount), null, BindingMode.OneWay, (long n) => T.L("UpdateWindow", "大小：") + (n / 1024.0 / 1024.0).ToString("0.0") + "MB" } } },
                            new StackPanel
                            {
                                MarginTop = 20,
                                Orientation = Orientation.Horizontal,
                                Children =
                                {
                                    new ElButton { Name = "update", Content = "立即更新", Classes = "primary", IconPostion = IconPostion.None, Width = 90, Height = 30, Commands = { { nameof(Button.Click), nameof(UpdateWindowVM.UpdateDataClick), null, this } } },
                                    new ElButton { Name = "later", Content = "以后再说", IconPostion = IconPostion.None, MarginLeft = 12, Width = 90, Height = 30, Commands = { { nameof(Button.Click), (s, e) => Close() } } }
                                }
                            }
                        }
                    },
                    new StackPanel
                    {
                        Name = "downloadPanel",
                        Bindings = { { nameof(Visibility), nameof(UpdateWindowVM.DownloadPanelVisibility) } },
                        Children =
                        {
                            new TextBlock { Name = "status", Bindings = { { nameof(TextBlock.Text), nameof(UpdateWindowVM.DownloadStatus) } } },
                            new ProgressBar { Name = "progress", MarginTop = 12, Width = 300, Height = 12, Maximum = 100, Bindings = { { nameof(ProgressBar.Value), nameof(UpdateWindowVM.DownLoadProcess) } } },
                            new TextBlock { Name = "ratio", MarginTop = 6, Bindings = { { nameof(TextBlock.Text), nameof(UpdateWindowVM.DownLoadRatio) } } },
                            new ElButton { Name = "cancel", Content = "取消更新", IconPostion = IconPostion.None, MarginTop = 16, Width = 90, Height = 30, Commands = { { nameof(Button.Click), nameof(UpdateWindowVM.CancelUpdateDataClick), null, this } } }
                        }
                    }
                }
            }));
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            T.InitCultureOnLoaded(this);
        }
    }
}
