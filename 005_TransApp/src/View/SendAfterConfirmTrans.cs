/*
 * Shows a resizable window where the user picks source and target languages, ticks translation
 * services, enters text and starts translation. Each service then gets its own editable result
 * box. Every control binds to a `SendAfterConfirmTransVM` taken from `DataContext`. The translate
 * button sets `IsLoading` to swap itself for a spinner, and clears it again when
 * `StartTranslations` returns a non-empty message to show. A result's send button passes that
 * result and the original input to the main window's current app.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using CPF.Svg;

using System.Linq;
using TransApp.Controls;

namespace TransApp.View
{
    public class SendAfterConfirmTrans : CPF.Controls.Window
    {
        protected override void InitializeComponent()
        {
            this.Title = "翻译确认";
            this.Width = 720;
            this.Height = 670;
            this.Background = null;
            this.CanResize = true;
            this.MinWidth = 500;
            this.MinHeight = 300;
            this.Children.Add(new CPF.Controls.WindowFrame(this,
    new CPF.Controls.Panel
    {
        Width = "100%",
        Height = "100%",    // 必须撑满弹窗高度
        Children =
        {
            new Grid
            {
                Width = "96%",
                Height = "96%",
                RowDefinitions =
                {
                    new RowDefinition { Height = "*"}
                },
                Children =
                {
                    //内容区域
                    new Grid
                    {
                        Width = "100%",
                        Height = "100%",
                        ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = "*" },
                            new ColumnDefinition { Width = "*" }
                        },
                        Children =
                        {
                            // ========== 左侧 90% 固定面板==========
                            new Panel
                            {
                                Width = "90%",
                                Height = "100%",
                                Children =
                                {
                                    //翻译语言标题
                                    new TextBlock
                                    {
                                        MarginTop=10,
                                        MarginLeft=10,
                                        FontSize= 14,
                                        Foreground= "#303133",
                                        Text ="翻译语言",
                                    },
                                    //语言选择
                                    new ElSelect
                                    {
                                        IsEditable=true,
                                        Width="88",
                                        FontSize=14,
                                        Classes="el-textbox1",
                                         MarginLeft=10,
                                         MarginTop=40,
                                        Height=24,
                                        Foreground="#303133",
                                        Background="#F2FCFC",
                                        BorderFill="transparent",
                                        Items =Globals.Instance.GetLangCode(),
                                        Bindings = { { "SelectedValue", "lang" } },
                                    },
                                    // 选择语言互换方向
                                    new Panel
                                    {
                                        MarginTop=45,
                                        Width=16,
                                        Height=16,
                                        MarginLeft=120,
                                        CornerRadius="24",
                                        Background="#FFFFFF",
                                        Children=
                                        {
                                             new SVG
                                            {
                                                Height=15,
                                                Width=15,
                                                IsAntiAlias = true,
                                                Stretch= Stretch.UniformToFill,
                                                Source="res://TransApp/Resources/fast/zhuanhuan.svg",

                                            }
                                        }
                                    },
                                     //语言选择
                                    new ElSelect
                                    {
                                        IsEditable=true,
                                        Width="88",
                                        FontSize=14,
                                        Classes="el-textbox1",
                                        Height=24,
                                        Foreground="#303133",
                                        Background="#F2FCFC",
                                        BorderFill="transparent",
                                        Items =Globals.Instance.GetLangCode(),
                                        MarginLeft=160,
                                        MarginTop=40,
                                         Bindings = { { "SelectedValue", "langTarget" } },
                                    },
                                    // 翻译线路标题
                                    new TextBlock
                                    {
                                        MarginTop=110,
                                        MarginLeft=10,
                                        FontSize= 14,
                                        Foreground= "#303133",
                                        Text ="翻译线路",
                                    },
                                    // 线路选择
                                    new WrapPanel
                                    {
                                        MarginTop=150,
                                        MarginLeft=10,
                                        Width="90%",
                                        Orientation=Orientation.Horizontal,
                                        Children=
                                        {
                                            new CheckBox
                                            {
                                                MarginRight = 24,
                                                MarginBottom = 8,
                                                PresenterFor=this,
                                                Cursor = "Hand",
                                                IsChecked = true,
                                                CornerRadius = "4",
                                                BorderFill = "#E4E7ED",
                                                Bindings = { { "IsChecked", "YouDao" } },
                                                Content = "有道"
                                            },
                                            new CheckBox
                                            {
                                                MarginRight = 24,
                                                MarginBottom = 8,
                                                PresenterFor=this,
                                                Cursor = "Hand",
                                                IsChecked = true,
                                                Bindings = { { "IsChecked", "DeepL" } },
                                                Content = "DeepL"
                                            },
                                            new CheckBox
                                            {
                                                MarginRight = 24,
                                                MarginBottom = 8,
                                                PresenterFor=this,
                                                Cursor = "Hand",
                                                IsChecked = true,
                                                Bindings = { { "IsChecked", "Google" } },
                                                Content = "google"
                                            },
                                            new CheckBox
                                            {
                                                MarginRight = 24,
                                                MarginBottom = 8,
                                                PresenterFor=this,
                                                Cursor = "Hand",
                                                IsChecked = true,
                                                Bindings = { { "IsChecked", "Gpt5Mini" } },
                                                Content = "GPT-5 mini"
                                            },
                                            new CheckBox
                                            {
                                                MarginRight = 24,
                                                MarginBottom = 8,
                                                PresenterFor=this,
                                                Cursor = "Hand",
                                                IsChecked = true,
                                                Bindings = { { "IsChecked", "Gemini" } },
                                                Content = "gemini"
                                            }
                                        }

                                    },
                                     // 输入区域
                                     new TextBox
                                     {
                                         CornerRadius = "7",
                                         PresenterFor =this,
                                         MarginTop = 240,
                                         MarginLeft = 10,
                                         MarginBottom = 10,
                                         Width = "268",
                                         Height = "114",
                                         BorderThickness = new Thickness { Left = 1, Top = 1, Right = 1, Bottom = 1 },
                                         BorderFill = "#E4E7ED",
                                         BorderType = BorderType.BorderThickness,
                                         IsAllowPasteImage = true,
                                         WordWarp = true,
                                         Text = "请输入需要翻译的内容",
                                         Bindings = { { "Text", "Text" } },
                                     },
                                     new Picture
                                    {
                                         Stretch = Stretch.Fill,
                                         Source = "res://TransApp/Resources/loading.gif",
                                         MarginTop = 400,
                                         MarginLeft = 100,
                                         Width=30,
                                         Height=30,
                                         Bindings =
                                         {
                                             { "Visibility", "IsLoading", null, BindingMode.OneWay,
                                                 (bool a) => a ? Visibility.Visible : Visibility.Collapsed }
                                         }
                                     },
                                     new ElButton
                                    {
                                        MarginTop = 400,
                                        MarginLeft = 100,
                                        Height = 40,
                                        Width =94,
                                        Content = "翻译",
                                        FontSize = 16,
                                        Foreground = "#11998E",
                                        Background = "#EDFFFE",
                                        BorderFill = "#11998E",
                                        Cursor = "Hand",
                                        CornerRadius = "10",
                                        Bindings =
                                        {
                                            { "Visibility", "IsLoading", null, BindingMode.OneWay,
                                                (bool a) => !a ? Visibility.Visible : Visibility.Collapsed }
                                        },
                                        Commands =
                                        {
                                            { "Click", (s, e) =>
                                            {

                                                 var source = (TransApp.ViewModel.SendAfterConfirmTransVM)DataContext;
                                                 source.IsLoading = true;
                                                 var str = source.StartTranslations();
                                                 if (str != "")
                                                 {
                                                      source.IsLoading = false;
                                                      MessageBox.Show( str);
                                                 }

                                            } }
                                        }
                                    }

                                },
                                Attacheds = { { Grid.ColumnIndex, 0 } },
                            },
                            // ========== 右侧翻译结果栏 ==========
                            new Panel
                            {
                                Width = "90%",
                                Height = "100%",
                                Children =
                                {
                                   new Grid
                                   {

                                   },
                                    //翻译结果标题
                                    new TextBlock
                                    {
                                        MarginTop=10,
                                        MarginLeft=10,
                                        FontSize= 14,
                                        Foreground= "#303133",
                                        Text ="翻译结果",
                                    },
                                    // 已翻译的结果列表
                                    new StackPanel
                                    {
                                        MarginTop=40,
                                        MarginLeft=10,
                                        MarginRight=10,
                                        Width="100%",
                                        Children=
                                        {
                                            ResultBlock("有道","YouDao","YoudaoText"),
                                            ResultBlock("DeepL","DeepL","DeepLText"),
                                            ResultBlock("google","Google","GoogleText"),
                                            ResultBlock("GPT-5 mini","Gpt5Mini","Gpt5MiniText"),
                                            ResultBlock("gemini","Gemini","GeminiText")
                                        }
                                    },
                                },
                                Attacheds = { { Grid.ColumnIndex, 1 } },
                            }
                        }
                    }
                }
            }
        }
    }
) { MaximizeBox = false });
            LoadStyleFile("res://TransApp/View/MainWindow.light.css");
            LoadStyleFile("res://TransApp/Resources/buttons.css", true);
        }
        // 翻译结果
        private CPF.UIElement ResultBlock(string title, string checkedProperty,string textProperty) { 
            // One block per service: it is visible only while that service's checkbox flag is
            // true, so `ResultBlock("DeepL","DeepL","DeepLText")` hides when `DeepL` is unticked.
            var panel =  new StackPanel
            {
                Width = "100%",
                MarginBottom = 12,
                Bindings =
                {
                    { "Visibility", checkedProperty, null, BindingMode.OneWay,
                        (bool a) => a ? Visibility.Visible : Visibility.Collapsed }
                },
                Children =
                {
                    new TextBlock()
                    {
                        // The `TextBox` below is named after its bound property so the send button
                        // can look it up by name.
                        Width = "100%",
                        TextAlignment = CPF.Drawing.TextAlignment.Left,
                        FontSize = 12,
                        Foreground = "#909399",
                        Text = title,
                        MarginBottom=4,
                    },
                    new TextBox
                    {
                        PresenterFor =this,
                        Name = textProperty,
                        Width = "100%",
                        Height = 75,
                        CornerRadius = "7",
                        BorderThickness = new Thickness { Left = 1, Top = 1, Right = 1, Bottom = 1 },
                        BorderFill = "#E4E7ED",
                        BorderType = BorderType.BorderThickness,
                        IsAllowPasteImage = true,
                        WordWarp = true,
                        Bindings = { { "Text", textProperty } }
                    },
                    new ElButton
                    { 
                            MarginTop = 6,
                            Classes = "primary",
                            Height = 30,
                            Width =80,
                            Content = "发送",
                            FontSize = 16,
                            Cursor = "Hand",
                            CornerRadius = "8",
                        Commands =
                        {
                            { "Click", (s, e) =>
                            {
                                // Finds the box by the `Name` set to `textProperty` above.
                                var resultBox = FindPresenterByName<TextBox>(textProperty);
                                SendMsg(resultBox, null);
                               
                                // The window closes after the click even when `SendMsg` skipped
                                // sending empty text.
                                Close();
                            } }
                        }
                    }

                }

            };
            return panel;
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

        }

        void SendMsg(CpfObject obj, RoutedEventArgs eventArgs)
        {
            
            var textbox = (TextBox)obj;
            // Text made only of line feeds counts as empty, so "\n\n" becomes "" and nothing is
            // sent.
            if (textbox.Text.Replace("\n", "") == "") {//空值不发送
                return; }
            var vm = (TransApp.ViewModel.SendAfterConfirmTransVM)DataContext;
            // Sends the chosen result together with the view model's input text, and does nothing
            // when no `MainWindow` is open.
            GetAppCenterView()?.CurrentApp.SendAIMsg(textbox.Text, vm.Text);

        }

        //获取主窗口
        AppCenterView GetAppCenterView()
        {
            // Takes the first open `MainWindow`, or null when none exists.
            var presenter = (MainWindow)Window.Windows.FirstOrDefault(a => a is MainWindow);
            if (presenter != null)
            {

                return presenter.appCenterView;
            }
            return null;
        }
    }
}
