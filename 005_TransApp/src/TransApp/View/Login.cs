/*
 * Shows the start window: a tray icon with show and exit items, a welcome panel, and a draggable
 * header with minimize, maximize, restore, close and theme buttons. The theme button flips
 * WelcomeVM.LightOrDark and reloads the matching CSS, then buttons.css. Auto-login or a Welcome
 * click opens MainWindow and hides this window. MainWindow's close result then decides whether
 * this window closes or comes back.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using System;
using System.Linq;
using TransApp.ViewModel;
using CPF.Styling;
using TransApp.Core.Utils;
using TransApp.Controls;
using CPF.Shapes;
using CPF.Input;
using CPF.Effects;

namespace TransApp.View
{
    public class Login : Window
    {
        NotifyIcon notifyIcon = new NotifyIcon();

        protected override async void InitializeComponent()
        {
            notifyIcon.Text = "通译达翻译";
            notifyIcon.Icon = "res://TransApp/Resources/App.png";
            notifyIcon.DoubleClick += NotifyIcon_DoubleClick;
            ContextMenu contextMenu = new ContextMenu()
            {
                Items =
                {
                    new MenuItem()
                    {
                        Header="显示",
                        Commands={{"MouseDown",(s,e)=>NotifyIcon_DoubleClick(null,null) } }
                    },
                    new MenuItem()
                    {
                        Header="退出",
                        Commands={{"MouseDown",(s,e)=>
                            {
                                Environment.Exit(0);
                            } }
                        }
                    }
                }
            };
            notifyIcon.ContextMenu = contextMenu;
            notifyIcon.Visible = true;

            Title = "通译达翻译";

            Width = 1294;
            Height = 800;
            AllowDrop = true;
            CanResize = true;
            Background = null;
            var welcomeVM =this.DataContext as WelcomeVM;
            if (welcomeVM.LightOrDark)
                LoadStyleFile("res://TransApp/View/Login.light.css");
            else
                LoadStyleFile("res://TransApp/View/Login.dark.css");

            Children.Add(new Border()
            {
                Width = "100%",
                Height = "100%",
                Background = null,
                BorderType = BorderType.BorderStroke,
                BorderStroke = new Stroke(0),
                ShadowBlur = 1,
                Child = new Decorator()
                {
                    Classes = "MainBackground",
                    Child = new Panel()
                    {
                        Width = "100%",
                        Height = "100%",
                        Children =
                        {
                            new Panel()
                            {
                                Width="100%",
                                Height="100%",
                                PresenterFor=this,
                                Name="content",
                                Children =
                                {
                                    new Welcome()
                                    {Commands={{"Click",
                        (s,e)=>
                        {
                            OpenMainWindow();
                        }
                    }
                    }
                                    }
                                }
                            },
                            //表头
                            new Panel()
                            {
                                Children=
                                {
                                    //夜间模式图标
                                    new FaButton()
                                    {
                                        Classes = "MainForeground",
                                        MarginTop = 0f,
                                        IconPostion = IconPostion.Left,
                                        FontSize=14,
                                        Text = (char)0xf185 + "",
                                        Width=30,
                                        Height=30,
                                        Background = null,
                                        BorderFill = null,
                                        MarginRight =120,
                                        MarginLeft="Auto",
                                        ToolTip = "日间模式/夜间模式",
                                        IsAntiAlias = true,
                                        Bindings =
                                        {
                                            {
                                                "Text","LightOrDark", p=>p?(char)0xf186+"":(char)0xf185+""
                                            }
                                        },
                                        Commands={
                                            {
                                                "Click",
                                                (s,e)=>
                                                {
                                                    var welcomeVM = this.DataContext as WelcomeVM;
                                                    if(welcomeVM.LightOrDark)
                                                    {
                                                        welcomeVM.LightOrDark = false;
                                                        this.LoadStyleFile("res://TransApp/View/Login.dark.css");
                                                        this.LoadStyleFile("res://TransApp/Resources/buttons.css",true);
                                                    }
                                                    else
                                                    {
                                                        welcomeVM.LightOrDark = true;
                                                        this.LoadStyleFile("res://TransApp/View/Login.light.css");
                                                        this.LoadStyleFile("res://TransApp/Resources/buttons.css",true);
                                                    }
                                                }
                                            }
                                        }
                                    },
                                      //最小化图标
                                    new Panel()
                                    {
                                        MarginRight =80,
                                        MarginLeft="Auto",
                                        MarginTop=0.3f,
                                        ToolTip = "最小化",
                                        Name="min",
                                        Width=30,
                                        Height=30,
                                        Children=
                                        {
                                            new Line()
                                            {
                                                Classes = "MainForeground",
                                                StartPoint =new Point(1,13),
                                                EndPoint=new Point(14,13),
                                                StrokeStyle="2",
                                                MarginLeft=8,
                                                MarginTop=5,
                                                IsAntiAlias = true,
                                            }
                                        },
                                        Commands={
                                            {
                                                "MouseDown",
                                                (s,e)=>
                                                {
                                                    (e as MouseButtonEventArgs).Handled = true;
                                                    WindowState = WindowState.Minimized;
                                                }
                                            }
                                        }
                                    },
                                     //最大化图标
                                    new Panel()
                                    {
                                        MarginRight =40,
                                        MarginLeft="Auto",
                                        MarginTop=0.3f,
                                        ToolTip = "最大化",
                                        Name="max",
                                        Width=30,
                                        Height=30,
                                        Children=
                                        {
                                            new Rectangle()
                                            {
                                                Classes = "MainForeground",
                                                Width=14,
                                                Height=12,
                                                StrokeStyle="2",
                                            }
                                        },
                                        Commands={
                                            {
                                                "MouseDown",
                                                (s,e)=>
                                                {
                                                    (e as MouseButtonEventArgs).Handled = true;
                                                    WindowState = WindowState.Maximized;
                                                }
                                            }
                                        },
                                        Bindings=
                                        { {"Visibility", "WindowState",this, p=>(WindowState)p==WindowState.Maximized?Visibility.Collapsed:Visibility.Visible } }
                                    },

                                    //实际化图标
                                    new Panel()
                                    {
                                        MarginRight =40,
                                        MarginLeft="Auto",
                                        MarginTop=0.3f,
                                        ToolTip = "向下还原",
                                        Name="nor",
                                        Width=30,
                                        Height=30,
                                        Children=
                                        {
                                            new Rectangle()
                                            {
                                                Classes = "MainForeground",
                                                MarginTop=15,
                                                MarginLeft=8,
                                                Width=11,
                                                Height=8,
                                                StrokeStyle="1.5",
                                            },
                                            new Polyline()
                                            {
                                                Classes = "MainForeground",
                                                MarginTop=11,
                                                MarginLeft=12,
                                                Points=
                                                {
                                                    new Point(0,3),
                                                    new Point(0,0),
                                                    new Point(9,0),
                                                    new Point(9,7),
                                                    new Point(6,7)
                                                },
                                                StrokeStyle="2",
                                            }
                                        },
                                        Commands={
                                            {
                                                "MouseDown",
                                                (s,e)=>
                                                {
                                                    (e as MouseButtonEventArgs).Handled = true;
                                                    WindowState = WindowState.Normal;
                                                }
                                            }
                                        },
                                        Bindings=
                                       { {"Visibility", "WindowState",this, p=>(WindowState)p==WindowState.Normal?Visibility.Collapsed:Visibility.Visible } }
                                    },
                                    //关闭图标
                                    new Panel()
                                    {
                                        MarginRight =0,
                                        MarginLeft="Auto",
                                        MarginTop=0,
                                        Name="close",
                                        ToolTip = "关闭",
                                        Width=30,
                                        Height=30,
                                        Children=
                                        {
                                            new Line()
                                            {
                                                Classes = "MainForeground",
                                                StartPoint =new Point(1,1),
                                                EndPoint=new Point(14,13),
                                                StrokeStyle="2",
                                                MarginTop=8,
                                                MarginLeft=8,
                                                IsAntiAlias = true,
                                            },
                                            new Line()
                                            {
                                                Classes = "MainForeground",
                                                StartPoint =new Point(14,1),
                                                EndPoint=new Point(1,13),
                                                StrokeStyle="2",
                                                MarginTop=8,
                                                MarginLeft=8,
                                                IsAntiAlias = true,
                                            }
                                        },
                                        Commands={
                                            {
                                                "MouseDown",
                                                (s,e)=>
                                                {

                                                }
                                            },
                                            {
                                                "MouseDown",
                                                (s,e)=>
                                                {
                                                    (e as MouseButtonEventArgs).Handled = true;
                                                    Close();
                                                }
                                            }
                                        }
                                    }
                                },
                                MarginTop=0,
                                MinWidth= "100%",
                                Height=190,
                                Commands ={
                                    {
                                        "MouseDown",
                                        (s,e)=>
                                        {
                                            DragMove();
                                        }
                                    }
                                }
                            }
                        }
                    },
                    Width = "100%",
                    Height = "100%",
                    ClipToBounds = true,
                    Background="#fff",
                    MarginRight=0,
                }
            });

            LoadStyleFile("res://TransApp/Resources/buttons.css", true);

            this.Bindings.Add("Icon", "Icon", Globals.Instance);
        }

        //初始化后自动登录并加载语言与图标
        protected override async void OnInitialized()
        {
            base.OnInitialized();
            var welcomeVM = this.CommandContext as WelcomeVM;
            var logined = await welcomeVM.AutoLoginAsync();
            // A successful auto-login skips the welcome page, but culture and the header icon are
            // still set afterwards.
            if (logined)
            {
                OpenMainWindow();
            }
            T.InitCultureOnLoaded(this);

            //区分图标
            if (Globals.Instance.GlobalCultureName == "zh-CN")
                Globals.Instance.Icon = await ResourceManager.GetImage("res://TransApp/Resources/head.png", true);
            else
                Globals.Instance.Icon = await ResourceManager.GetImage("res://TransApp/Resources/head_en.png", true);
        }

        //页面内容切换
        public void OpenMainWindow()
        {
            //从IoC容器解析主窗体视图模型
            var mainWindowVM = IocUtil.Instance.Resolve<MainWindowVM>();

            mainWindowVM.LightOrDark = Utils.CurrentUserUtil.Instance.DayMode;

            //打开主窗体
            if (Window.Windows.FirstOrDefault(a => a is MainWindow) == null)
            {
                // A MainWindow is created only when none exists, so a second call just hides this
                // window again.
                var mw = new MainWindow();
                mw.Closed += OnMainWindowClose;
                mw.DataContext = mainWindowVM;
                mw.CommandContext = mainWindowVM;
                // Opacity 0 keeps this window unseen while MainWindow is up, and OnMainWindowClose
                // restores it.
                Effect = new OpacityEffect() { Opacity = 0 };
                mw.Show();
            }

            //将当前窗体（登录窗体）隐藏
            this.Visibility = Visibility.Collapsed;
        }

        //根据主窗体的退出方式来对当前的窗体进行处理
        public void OnMainWindowClose(object sender, EventArgs e)
        {
            // A null DialogResult, or any value other than "Close", shows this window again
            // instead of closing it.
            if ((sender as MainWindow).DialogResult?.ToString() == "Close")
            {
                Close();
            }
            else
            {
                Effect = new OpacityEffect() { Opacity = 100 };
                Show();
            }
        }

        //显示窗体
        private void NotifyIcon_DoubleClick(object sender, EventArgs e)
        {
            // An open MainWindow takes precedence, and the return keeps the login window hidden.
            Window mw = Window.Windows.FirstOrDefault(a => a is MainWindow);
            if (mw != null)
            {
                mw.WindowState = WindowState.Normal;
                mw.Show();
                return;
            }
            Window lw = Window.Windows.FirstOrDefault(a => a is Login);
            if (lw != null)
            {
                lw.WindowState = WindowState.Normal;
                lw.Show();
            }
        }

    }
}
