/*
 * Builds the main window as one grid: a title bar, an app list column, a centre cell, a right tool
 * panel and a vertical button strip. The centre cell stacks homeView, appCenterView and content,
 * and bindings on CurrentAppType and content.Visibility decide which one shows. Theme style sheets
 * load at startup and load again when DayMode changes or the theme button is clicked. The unread
 * count, bound from Globals, is drawn as an overlay badge.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using CPF.Svg;
using CPF.Input;
using CPF.Platform;
using CPF.Shapes;
using CPF.Styling;
using System;
using TransApp.ViewModel;
using TransApp.Utils;
using System.Runtime.InteropServices;
using TransApp.Controls;
using TransApp;


namespace TransApp.View
{
    class MainWindow : Window
    {
        /// <summary>
        /// Overlay page for settings, user and customer centres; while it is visible, appCenterView
        /// is collapsed by its binding.
        /// </summary>
        MainWindowContent content;
        HomeView homeView;
        public AppCenterView appCenterView;

        public void ShowNotity(string msg)
        {
            homeView.ShowNotity(msg);
        }

        public int UnreadAppCount
        {
            get => GetValue<int>();
            set => SetValue(value);
        }

        [PropertyChanged(nameof(UnreadAppCount))]
        async void RegisterIcon(object newValue, object oldValue, PropertyMetadataAttribute attribute)
        {
            if (newValue == null)
                return;

            if (Globals.Instance.OverlayIcon != null)
            {
                int num = Convert.ToInt32(newValue);
                var icon = BadgeIconHelper.CreateBadgeIcon(num, 32);
                Globals.Instance.OverlayIcon.SetOverlayIcon(this, icon, num.ToString());
            }
        }

        /// <summary>系统设置里的日间/夜间模式</summary>
        public bool DayMode
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        [PropertyChanged(nameof(DayMode))]
        void OnDayModeChanged(object newValue, object oldValue, PropertyMetadataAttribute attribute)
        {
            var vm = DataContext as MainWindowVM;
            // Skips the reload when the view model already holds the requested mode.
            if (vm == null || vm.LightOrDark == (bool)newValue)
                return;
            vm.LightOrDark = (bool)newValue;
            // The page sheet loads first with false, then the shared sheets with true, in the same
            // order as at startup.
            LoadStyleFile(vm.LightOrDark ? "res://TransApp/View/MainWindow.light.css" : "res://TransApp/View/MainWindow.dark.css", false);
            LoadStyleFile("res://TransApp/Resources/buttons.css", true);
            LoadStyleFile("res://TransApp/Resources/icons.css", true);
        }

        protected override void InitializeComponent()
        {
            var vm = DataContext as MainWindowVM;

            var hoverBackground = (ViewFill)"255,255,255,40";

            Bindings.Add(nameof(UnreadAppCount), nameof(Globals.Instance.UnreadAppCount), Globals.Instance);
            Bindings.Add(nameof(DayMode), nameof(CurrentUserUtil.Instance.DayMode), CurrentUserUtil.Instance);

            if (vm.LightOrDark)
                LoadStyleFile("res://TransApp/View/MainWindow.light.css", false);
            else
                LoadStyleFile("res://TransApp/View/MainWindow.dark.css", false);

            LoadStyleFile("res://TransApp/Resources/buttons.css", true);
            LoadStyleFile("res://TransApp/Resources/icons.css", true);


            CanResize = true;
            Title = "TransApp";
            Width = 1000;
            Height = 700;
            Background = null;
            FitScreen();

            content = new MainWindowContent
            {
                Height = "100%",
                Width = "100%",
                Visibility = Visibility.Collapsed,
                Attacheds =
                {
                    { Grid.ColumnIndex, 1 },
                    { Grid.RowIndex, 1 },
                    { Grid.ColumnSpan, 3 }
                }
            };

            homeView = new HomeView
            {
                Width = "100%",
                Height = "100%",
                Bindings =
                {
                    { "Visibility", "CurrentAppType", null, BindingMode.OneWay, (AppItemVM p) => p == null ? Visibility.Visible : Visibility.Collapsed }
                },
                Commands =
                {
                    { "FastTrackClick", (s, e) =>
                        {
                            var args = e as FastTrackClickEventArgs;
                            if (args.Content == T.L(this, "应用设置"))
                            {
                                content.HeaderContent = T.L(this, "系统设置");
                                content.MainContent = new SystemSettingCenter();
                                content.Visibility = Visibility.Visible;
                                return;
                            }
                            //产品价格与购买（ProductPay）
                            if (args.Content == T.L(this, "产品购买"))
                            {
                                content.HeaderContent = T.L(this, "产品购买");
                                content.MainContent = new ProductPay();
                                content.Visibility = Visibility.Visible;
                                return;
                            }
                            if (args.Content == T.L(this, "翻译设置"))
                            {
                                (DataContext as MainWindowVM).TranslationSettings(s, new RoutedEventArgs());
                                return;
                            }
                            if (args.Content == T.L(this, "代理设置"))
                            {
                                (DataContext as MainWindowVM).ProxySettings(s, new RoutedEventArgs());
                            }
                        }
                    }
                },
                Attacheds =
                {
                    { Grid.ColumnIndex, 1 },
                    { Grid.RowIndex, 1 },
                    { Grid.ColumnSpan, 3 }
                }
            };

            appCenterView = new AppCenterView
            {
                Height = "100%",
                Width = "100%",
                Bindings =
                {
                    { "CurrentAppType", "CurrentAppType", null, BindingMode.OneWay },
                    { "Visibility", "CurrentAppType", null, BindingMode.OneWay, (AppItemVM p) => p != null ? Visibility.Visible : Visibility.Collapsed },
                    { "Visibility", "Visibility", content, BindingMode.OneWay, (Visibility p) => p == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible }
                },
                Attacheds =
                {
                    { Grid.ColumnIndex, 1 },
                    { Grid.RowIndex, 1 }
                }
            };

            Children.Add(new Border
            {
                Width = "100%",
                Height = "100%",
                Background = null,
                BorderType = BorderType.BorderStroke,
                BorderStroke = new Stroke(0),
                ShadowBlur = 1,
                Child = new Decorator
                {
                    Classes = "MainBackground",
                    Width = "100%",
                    Height = "100%",
                    ClipToBounds = true,
                    MarginRight = 0,
                    Child = new Panel
                    {
                        Width = "100%",
                        Height = "100%",
                        Children =
                    {
                        //标题栏
                        new Grid
                        {
                             Width = "100%",
                             Height = "100%",
                             RowDefinitions=
                             {
                                 new RowDefinition{ Height=56 },
                                 new RowDefinition{ Height="*" }
                             },
                             ColumnDefinitions=
                             {
                                 new ColumnDefinition{ Width=77 },
                                 new ColumnDefinition{ Width="*" },
                                 new ColumnDefinition{ Width="auto" },
                                 new ColumnDefinition{ Width=80 }
                             },
                             Children=
                             {
                                 new Panel
                                 {
                                      Attacheds=
                                      {
                                          { Grid.ColumnIndex,0 },
                                          { Grid.RowIndex,0 },
                                          { Grid.ColumnSpan,4 }
                                      },
                                      Children=
                                      {
                                          new StackPanel
                                          {
                                              Orientation=Orientation.Horizontal,
                                              MarginRight="Auto",
                                              MarginLeft=1,
                                              MarginTop=0.3F,
                                              PresenterFor=this,
                                              Width=250,
                                              Height="100%",
                                              Children=
                                              {
                                                  new Picture
                                                  {
                                                      MarginLeft=11,
                                                      MarginTop=6,
                                                      Width=78,
                                                      Height=23,
                                                      Stretch=Stretch.UniformToFill,
                                                      Bindings=
                                                      {
                                                          { "Source", "Icon", Globals.Instance }
                                                      }
                                                  },
                                                  // Subsystem Selector - 路由选择器
                                                  new ElSelect
                                                  {
                                                     Classes="MainForeground",
                                                     IsEditable=true,
                                                     IsAntiAlias=true,
                                                     BorderFill="#DCDFE6",
                                                     CornerRadius="4,4,4,4",
                                                     BorderStroke="0",
                                                     MarginLeft=40,
                                                     Height=20,
                                                     Width=140.0F,
                                                     Bindings=
                                                     {
                                                         { "Items", "Routes", Globals.Instance },
                                                         { "SelectedValue", "CurrentRoute", Globals.Instance, BindingMode.TwoWay },
                                                         { "SelectedValue", "CurrentRoute", Globals.Instance },
                                                     },
                                                    Background=null
                                                  },
                                                  new FaButton
                                                  {
                                                      Classes="MainForeground",
                                                      Text="\uf021",
                                                      IconPostion=IconPostion.Left,
                                                      FontSize=12,
                                                      Width=20,
                                                      Height=20,
                                                      Background=null,
                                                      BorderFill=null,
                                                      MarginLeft=10,
                                                      ToolTip="刷新",
                                                      IsAntiAlias=true,
                                                      Commands=
                                                      {
                                                          {
                                                               "Click",(s,e)=>{
                                                                  Globals.Instance.getRootes();
                                                               }
                                                          }
                                                      }
                                                  }
                                              }
                                          },
                                          new StackPanel
                                          {
                                             MarginLeft=340,
                                             Orientation=Orientation.Horizontal,
                                             Children=
                                             {
                                                 new SVG
                                                 {
                                                     Height=20,
                                                     Width=20,
                                                     IsAntiAlias=true,
                                                     Fill="#11998E",
                                                     Stretch=Stretch.UniformToFill,
                                                     Source="res://TransApp/Resources/security.svg",
                                                     Bindings=
                                                     {
                                                         { "Visibility", "IsConnected", Globals.Instance, BindingMode.OneWay, (bool b) => b ? Visibility.Visible : Visibility.Collapsed }
                                                     }
                                                 },
                                                 new TextBlock
                                                 {
                                                     MarginLeft=4,
                                                     Text="加入安全加密链路，连接成功",
                                                     Foreground="#11998E",
                                                     Bindings=
                                                     {
                                                          { "Foreground", "IsConnected", Globals.Instance, BindingMode.OneWay, (bool b) => b ? "#11998E" : "#F56C6C" },
                                                          { "Text", "IsConnected", Globals.Instance, BindingMode.OneWay, (bool b) => b ? T.L(this,"加入安全加密链路，连接成功") : T.L(this,"加入安全加密链路失败，连接中...") }
                                                     }
                                                 }
                                             }
                                          },
                                          // Window buttons.
                                          new StackPanel
                                          {
                                              MarginRight=220,
                                              Height="100%",
                                              Orientation=Orientation.Horizontal,
                                              Children=
                                              {
                                                  //app窗口
                                                  new Panel
                                                  {
                                                      MarginLeft=15,
                                                      Height=50,
                                                      Width=40,
                                                      Background=null,
                                                      Cursor=Cursors.Hand,
                                                      Children=
                                                      {
                                                          new Border
                                                          {
                                                              MarginTop=10,
                                                              Height=30,
                                                              Width=30,
                                                              CornerRadius="10",
                                                              BorderFill=null,
                                                              IsAntiAlias=true,
                                                              ToolTip="一键唤醒",
                                                              Child=new TextBlock
                                                              {
                                                                  FontSize=18,
                                                                  Classes="el-icon,el-icon-s-grid,MainForeground",
                                                                  Triggers=
                                                                  {
                                                                       new Trigger
                                                                       {
                                                                            Property="IsMouseOver",
                                                                            PropertyConditions=a=>(bool)a,
                                                                            Setters={ { "Foreground", "229,243,251" }}
                                                                       }
                                                                  }
                                                              }
                                                          }
                                                      },
                                                      Commands=
                                                      {
                                                          { "MouseDown",(s,e)=>{
                                                              var vm = new AppWakeWindowVM();
                                                              var win = new AppWakeWindow
                                                              {
                                                                  DataContext=vm,
                                                                  CommandContext=vm,
                                                                  AppCenterView = appCenterView
                                                              };
                                                              win.LostFocus+=(a,i)=>{
                                                                   win.TopMost=true;
                                                              };
                                                              win.ShowDialog();
                                                              (e as RoutedEventArgs).Handled = true ;
                                                          } }
                                                      }
                                                  },
                                                  //用户中心
                                                  new Panel
                                                  {
                                                      MarginLeft=15,
                                                      Height=50,
                                                      Width=40,
                                                      Background=null,
                                                      Cursor=Cursors.Hand,
                                                      Children=
                                                      {
                                                          new Border
                                                          {
                                                              MarginTop=10,
                                                              Height=30,
                                                              Width=30,
                                                              CornerRadius="10",
                                                              BorderFill=null,
                                                              IsAntiAlias=true,
                                                              ToolTip="用户中心",
                                                              Child=new TextBlock
                                                              {
                                                                  FontSize=18,
                                                                  Classes="el-icon,el-icon-user,MainForeground",
                                                                  Triggers=
                                                                  {
                                                                       new Trigger
                                                                       {
                                                                            Property="IsMouseOver",
                                                                            PropertyConditions=a=>(bool)a,
                                                                            Setters={ { "Foreground", "229,243,251" }}
                                                                       }
                                                                  }
                                                              }
                                                          }
                                                      },
                                                      Commands=
                                                      {
                                                          { "MouseDown",(s,e)=>{
                                                              content.HeaderContent="用户中心";
                                                              var view = new UserCenter();
                                                              content.MainContent=view;
                                                              content.Visibility=Visibility.Visible;

                                                          } }
                                                      }
                                                  },
                                                  //客户中心
                                                  new Panel
                                                  {
                                                      MarginLeft=15,
                                                      Height=50,
                                                      Width=40,
                                                      Background=null,
                                                      Cursor=Cursors.Hand,
                                                      Children=
                                                      {
                                                          new Border
                                                          {
                                                              MarginTop=10,
                                                              Height=30,
                                                              Width=30,
                                                              CornerRadius="10",
                                                              BorderFill=null,
                                                              IsAntiAlias=true,
                                                              ToolTip="客户中心",
                                                              Child=new TextBlock
                                                              {
                                                                  FontSize=18,
                                                                  Classes="el-icon,el-icon-s-custom,MainForeground",
                                                                  Triggers=
                                                                  {
                                                                       new Trigger
                                                                       {
                                                                            Property="IsMouseOver",
                                                                            PropertyConditions=a=>(bool)a,
                                                                            Setters={ { "Foreground", "229,243,251" }}
                                                                       }
                                                                  }
                                                              }
                                                          }
                                                      },
                                                      Commands=
                                                      {
                                                          { "MouseDown",(s,e)=>{
                                                              content.HeaderContent=T.L(this,"客户中心");
                                                              var view = new CustomerCenter();
                                                              content.MainContent=view;
                                                              content.Visibility=Visibility.Visible;

                                                          } }
                                                      }
                                                  },
                                                  // 设置
                                                  new Panel
                                                  {
                                                      MarginLeft=15,
                                                      Height=50,
                                                      Width=40,
                                                      Background=null,
                                                      Cursor=Cursors.Hand,
                                                      Children=
                                                      {
                                                          new Border
                                                          {
                                                              MarginTop=10,
                                                              Height=30,
                                                              Width=30,
                                                              CornerRadius="10",
                                                              BorderFill=null,
                                                              IsAntiAlias=true,
                                                              ToolTip="系统设置",
                                                              Child=new TextBlock
                                                              {
                                                                  FontSize=18,
                                                                  Classes="el-icon,el-icon-setting,MainForeground",
                                                                  Triggers=
                                                                  {
                                                                       new Trigger
                                                                       {
                                                                            Property="IsMouseOver",
                                                                            PropertyConditions=a=>(bool)a,
                                                                            Setters={ { "Foreground", "229,243,251" }}
                                                                       }
                                                                  }
                                                              }
                                                          }
                                                      },
                                                      Commands=
                                                      {
                                                          { "MouseDown",(s,e)=>{
                                                              content.HeaderContent=T.L(this,"系统设置");
                                                              var view = new SystemSettingCenter();
                                                              content.MainContent=view;
                                                              content.Visibility=Visibility.Visible;

                                                          } }
                                                      }
                                                  },
                                                  // AI角色
                                                  new Panel
                                                  {
                                                      MarginLeft=15,
                                                      Height=50,
                                                      Width=40,
                                                      Background=null,
                                                      Cursor=Cursors.Hand,
                                                      Children=
                                                      {
                                                          new Border
                                                          {
                                                              MarginTop=10,
                                                              Height=30,
                                                              Width=30,
                                                              CornerRadius="10",
                                                              BorderFill=null,
                                                              IsAntiAlias=true,
                                                              ToolTip="AI角色",
                                                              Child=new TextBlock
                                                              {
                                                                  FontSize=18,
                                                                  Classes="el-icon,el-icon-chat-line-round,MainForeground",
                                                                  Triggers=
                                                                  {
                                                                       new Trigger
                                                                       {
                                                                            Property="IsMouseOver",
                                                                            PropertyConditions=a=>(bool)a,
                                                                            Setters={ { "Foreground", "229,243,251" }}
                                                                       }
                                                                  }
                                                              }
                                                          }
                                                      },
                                                      Commands=
                                                      {
                                                          { "MouseDown",(s,e)=>{
                                                              new OpenAiChat().Show();
                                                          } }
                                                      }
                                                  },
                                              }

                                          },

                                          //窗口按钮
                                          new FaButton
                                          {
                                             Classes="MainForeground",
                                             Text="\uf185",
                                             IconPostion=IconPostion.Left,
                                             FontSize=14,
                                             Foreground="#444d5b",
                                             Width=30,
                                             Height=30,
                                             Background=null,
                                             BorderFill=null,
                                             MarginRight=170,
                                             MarginLeft="Auto",
                                             ToolTip="日间模式/夜间模式",
                                             IsAntiAlias=true,
                                             Bindings=
                                             {
                                                 { "Text", "LightOrDark", null, BindingMode.OneWay, (bool p) => p ? "\uf186" : "\uf185" }
                                             },
                                             Commands=
                                             {
                                                 {
                                                      "Click",(s,e)=>{
                                                          var vm = DataContext as MainWindowVM;
                                                          if (vm.LightOrDark)
                                                          {
                                                              vm.LightOrDark =false;
                                                              LoadStyleFile("res://TransApp/View/MainWindow.dark.css", false);
                                                              LoadStyleFile("res://TransApp/Resources/buttons.css", true);
                                                              LoadStyleFile("res://TransApp/Resources/icons.css", true);
                                                          }
                                                          else{
                                                              vm.LightOrDark =true;
                                                              LoadStyleFile("res://TransApp/View/MainWindow.light.css", false);
                                                              LoadStyleFile("res://TransApp/Resources/buttons.css", true);
                                                              LoadStyleFile("res://TransApp/Resources/icons.css", true);
                                                          }

                                                      }
                                                 }
                                             }
                                          },
                                          // Always on top.
                                          new FaButton
                                          {
                                             Classes="MainForeground",
                                             Text="\uf08d",
                                             IconPostion=IconPostion.Left,
                                             FontSize=14,
                                             Foreground="#444d5b",
                                             Width=30,
                                             Height=30,
                                             Background=null,
                                             BorderFill=null,
                                             MarginRight=130,
                                             MarginLeft="Auto",
                                             ToolTip="置顶",
                                             IsAntiAlias=true,
                                             Bindings=
                                             {
                                                 { "Foreground", "TopMost", this, BindingMode.OneWay, (bool b) => b ? "#F56C6C" : "#000000" }

                                             },
                                             Commands=
                                             {
                                                 {
                                                      "Click",(s,e)=>{
                                                          TopMost = !TopMost;
                                                      }
                                                 }
                                             }
                                          },
                                          // Minimize
                                          new Panel
                                          {
                                             MarginRight=90,
                                             MarginLeft="Auto",
                                             ToolTip="最小化",
                                             Name="min",
                                             Width=30,
                                             Height=30,
                                             Children=
                                             {
                                                 new Line()
                                                 {
                                                     Classes="MainForeground",
                                                     MarginLeft=8,
                                                     MarginTop=5,
                                                     StartPoint= new Point(1,10),
                                                     EndPoint= new Point(14,10),
                                                     StrokeStyle="2",
                                                     IsAntiAlias=true,
                                                     StrokeFill="#444d5b"
                                                 }
                                             },
                                             Commands=
                                             {
                                                { "MouseDown",(s,e)=>{
                                                    (e as MouseButtonEventArgs).Handled=true;
                                                    WindowState=WindowState.Minimized;

                                                } }
                                             },
                                             Triggers=
                                             {
                                                 new Trigger("IsMouseOver",Relation.Me,null)
                                                 {
                                                     Setters={ { "Background", hoverBackground } }
                                                 }
                                             }
                                          },
                                          // Maxmize.
                                          new Panel
                                          {
                                             MarginRight=50,
                                             MarginLeft="Auto",
                                             ToolTip="最大化",
                                             Name="max",
                                             Width=30,
                                             Height=30,
                                             Children=
                                             {
                                                 new Rectangle
                                                 {
                                                    Classes="MainForeground",
                                                    Width=14,
                                                    Height=12,
                                                    StrokeStyle="2",
                                                    StrokeFill="#444d5b",

                                                 }
                                             },
                                             Commands=
                                             {
                                                { "MouseDown",(s,e)=>{
                                                    (e as MouseButtonEventArgs).Handled=true;
                                                    WindowState=WindowState.Maximized;
                                                } }
                                             },
                                             Bindings=
                                             {
                                                 { "Visibility", "WindowState", this, BindingMode.OneWay, a => (WindowState)a == WindowState.Maximized ? Visibility.Collapsed : Visibility.Visible }
                                             },
                                             Triggers=
                                             {
                                                 new Trigger("IsMouseOver",Relation.Me,null)
                                                 {
                                                     Setters={ { "Background", hoverBackground } }
                                                 }
                                             }
                                          },
                                          // Restore.
                                          new Panel
                                          {
                                             MarginRight=50,
                                             MarginLeft="Auto",
                                             ToolTip="向下还原",
                                             Name="nor",
                                             Width=30,
                                             Height=30,
                                             Children=
                                             {
                                                 new Rectangle
                                                 {
                                                    Classes="MainForeground",
                                                    MarginTop=15,
                                                    MarginLeft=8,
                                                    Width=11,
                                                    Height=8,
                                                    StrokeStyle="1.5",
                                                    StrokeFill="#444d5b",
                                                 },
                                                 new Polyline
                                                 {
                                                    Classes="MainForeground",
                                                    MarginTop=11,
                                                    MarginLeft=12,
                                                    Points=
                                                    {
                                                        new Point(0,3),new Point(0,0),
                                                        new Point(9,0),new Point(9,7),new Point(6,7)
                                                    },
                                                    StrokeFill="#444d5b",
                                                    StrokeStyle="2"
                                                 }
                                             },
                                             Commands=
                                             {
                                                { "MouseDown",(s,e)=>{
                                                    (e as MouseButtonEventArgs).Handled=true;
                                                    WindowState=WindowState.Normal;

                                                } }
                                             },
                                             Bindings=
                                             {
                                                 { "Visibility", "WindowState", this, BindingMode.OneWay, a => (WindowState)a == WindowState.Normal ? Visibility.Collapsed : Visibility.Visible }
                                             },
                                             Triggers=
                                             {
                                                 new Trigger("IsMouseOver",Relation.Me,null)
                                                 {
                                                     Setters={ { "Background", hoverBackground } }
                                                 }
                                             }
                                          },
                                          // Close.
                                          new Panel
                                          {
                                             MarginRight=10,
                                             MarginLeft="Auto",
                                             Name="close",
                                             ToolTip="关闭",
                                             Width=30,
                                             Height=30,
                                             Children=
                                             {
                                                 new Line()
                                                 {
                                                     Classes="MainForeground",
                                                     MarginTop=8,
                                                     MarginLeft=8,
                                                     StartPoint=new Point(1,1),
                                                     EndPoint=new Point(14,13),
                                                     StrokeStyle="2",
                                                     IsAntiAlias=true,
                                                     StrokeFill="#444d5b",

                                                 },
                                                 new Line()
                                                 {
                                                     Classes="MainForeground",
                                                     MarginTop=8,
                                                     MarginLeft=8,
                                                     StartPoint=new Point(14,1),
                                                     EndPoint=new Point(1,13),
                                                     StrokeStyle="2",
                                                     IsAntiAlias=true,
                                                     StrokeFill="#444d5b",

                                                 }
                                             },
                                             Commands=
                                             {
                                                { "MouseDown",(s,e)=>{
                                                    (e as MouseButtonEventArgs).Handled=true;
                                                    Hide();
                                                } }
                                             },
                                             Triggers=
                                             {
                                                 new Trigger("IsMouseOver",Relation.Me,null)
                                                 {
                                                     Setters={ { "Background", hoverBackground } }
                                                 }
                                             }
                                          }
                                      },
                                      Width="100%",
                                      Height="100%",
                                      Commands=
                                      {
                                          {"MouseDown",(s,e)=>{
                                              DragMove();
                                          }},
                                          {"DoubleClick",(o,e)=>{
                                              WindowState=WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized;
                                          }}
                                      }
                                 },
                                 appCenterView,
                                 //应用列表栏
                                 new Panel
                                 {
                                    Attacheds=
                                    {
                                        { Grid.ColumnIndex,0 },
                                        { Grid.RowIndex,1 }
                                    },
                                    MarginTop=0,
                                    MarginLeft=0,
                                    Height="100%",
                                    Width=77,
                                    Children=
                                    {
                                        new Border
                                        {
                                            MarginTop=0,
                                            Height=70,
                                            Width="100%",
                                            BorderFill=null,
                                            IsAntiAlias=true,
                                            ToolTip="主页",
                                            Child=new Panel
                                            {
                                                Width="100%",
                                                Height="100%",
                                                Children=
                                                {
                                                    new Picture
                                                    {
                                                        Height=46,
                                                        Width=46,
                                                        IsAntiAlias=true,
                                                        Stretch=Stretch.UniformToFill,
                                                        Source="res://TransApp/Resources/home.png"
                                                    }
                                                },
                                                Commands=
                                                {
                                                     {"MouseUp",(s,e)=>{
                                                         var vm = DataContext as MainWindowVM;
                                                         vm.CurrentAppType =null;
                                                         vm.CloseRightView();
                                                         content.Visibility= Visibility.Collapsed;
                                                         content.MainContent=null;
                                                         homeView.reflash();
                                                     }}
                                                },
                                                Triggers=
                                                {
                                                    new Trigger
                                                    {
                                                        Property="IsMouseOver",
                                                        PropertyConditions=a=>(bool)a,
                                                        Setters={{"Background","229,243,251"}}
                                                    }
                                                }
                                            }
                                        },
                                        new ListBox
                                        {
                                            SelectionMode=SelectionMode.Toggle,
                                            MarginTop=70,
                                            Width="100%",
                                            ItemTemplate =typeof(IconListBoxItemTemplate),
                                            MarginBottom=40,
                                            Bindings=
                                            {
                                                { "Items", "AppList", TransApp.Utils.CurrentAppUtil.Instance },
                                                { "SelectedValue", "CurrentAppType", null, BindingMode.TwoWay },
                                            },
                                            Commands=
                                            {
                                                { "SelectedValue",(s,e)=>{ 
                                                         content.Visibility=Visibility.Collapsed;
                                                         content.MainContent=null;
                                                } }
                                            }
                                        },
                                        new StackPanel
                                        {
                                            MarginBottom=0,
                                            MarginLeft=0,
                                            Height=40,
                                            Width="100%",
                                            Attacheds=
                                            {
                                                { Grid.ColumnIndex,0 },
                                                { Grid.RowIndex,1 }
                                            },
                                            BorderType=BorderType.BorderThickness,
                                            BorderThickness=new Thickness(0,1,0,0),
                                            BorderFill="#DCDFE6",
                                            Children=
                                            {
                                              new FaButton
                                              {
                                                  Text="\uf009",
                                                  MarginTop=5,
                                                  IconPostion=IconPostion.Left,
                                                  FontSize=26,
                                                  MarginRight="Auto",
                                                  Foreground="#409EFF",
                                                  ToolTip="编辑分组",
                                                  Width=30,
                                                  Height=30,
                                                  Background=null,
                                                  BorderFill=null,
                                                  IsAntiAlias=true,
                                                  Triggers=
                                                  {
                                                      new Trigger
                                                      {
                                                           Property="IsMouseOver",
                                                           PropertyConditions=a=>(bool)a,
                                                           Setters={ { "Foreground", "#11998E" }}
                                                      }
                                                  },
                                                  Commands=
                                                  {
                                                      {
                                                           "Click",(s,e)=>{
                                                              var vm = DataContext as MainWindowVM;
                                                              if (vm!=null)
                                                              {
                                                                  var groupVM = new EditGroupWindowVM(vm);
                                                                  var window = new EditGroupWindow { DataContext= groupVM ,CommandContext= groupVM };
                                                                  window.ShowDialogSync();
                                                                  if(appCenterView.CurrentAppType!=null &&appCenterView.CurrentAppType.AppName== TransApp.Utils.CurrentAppUtil.Ungrouped)
                                                                  {
                                                                      appCenterView.AppListHeader.Clear();
                                                                      foreach (var item in appCenterView.AppList)
                                                                      {
                                                                          if(appCenterView.CurrentAppType.IsGroup)
                                                                          {
                                                                               if ((item.DataContext as BaseAppVM).AppGroup==null)
                                                                               {
                                                                                   item.Visibility=Visibility.Collapsed;
                                                                                   appCenterView.AppListHeader.Add(item);
                                                                               }
                                                                          }

                                                                      }
                                                                  }
                                                                  appCenterView.AppListHeader.Sort((x,y)=> (x.DataContext as BaseAppVM).AppOrder.CompareTo((y.DataContext as BaseAppVM).AppOrder));
                                                                  appCenterView.AppListHeader = appCenterView.AppListHeader;
                                                              }

                                                          }
                                                      }
                                                  }
                                              },
                                            }
                                        }
                                    }
                                 },
                                 // 快捷回复栏
                                 new Panel
                                 {
                                    Width=200,
                                    Height="100%",
                                    CornerRadius="10",
                                    Background="#FFFFFF",
                                    MarginLeft=10,
                                    Attacheds=
                                    {
                                        { Grid.ColumnIndex,2 },
                                        { Grid.RowIndex,1 }
                                    },
                                    Bindings =
                                    {
                                        { "Visibility", "RightViewVisibility" }
                                    },
                                    Children =
                                    {
                                        new Panel
                                        {
                                            MarginTop=0,
                                            MarginLeft=0,
                                            Width="100%",
                                            Height=40,
                                            Children=
                                            {
                                                new TextBlock
                                                {
                                                     MarginLeft=20,
                                                     FontSize=18,
                                                     Width=150,
                                                     Bindings=
                                                     {
                                                        { "Text", "RightViewTitle" }

                                                     }
                                                },
                                                new SVG
                                                {
                                                    Width=10,
                                                    Height=10,
                                                    Fill="#415058",
                                                    MarginRight=10,
                                                    Stretch=Stretch.Fill,
                                                    ToolTip="关闭",
                                                    Source="res://TransApp/Resources/goback.svg",
                                                    Commands=
                                                    {
                                                      { "MouseUp","CloseRightView" }
                                                    },
                                                    Triggers=
                                                    {
                                                        { "IsMouseOver", Relation.Me, null, ("Fill", "#11998E") }
                                                    }
                                                }

                                            }
                                        },
                                        new Panel
                                        {
                                            MarginTop=40,
                                            Height="100%",
                                            Width="100%",
                                            Background="#FFFFFF",
                                            Children=
                                            {
                                                new QuickReplyView
                                                {
                                                    CommandContext = appCenterView.CurrentApp,
                                                    Bindings=
                                                    {
                                                        { "Visibility", "RightViewType", null, BindingMode.OneWay, (enumRightView e) => e == enumRightView.QuickReply ? Visibility.Visible : Visibility.Collapsed }
                                                        ,
                                                        { "CommandContext", "CurrentApp", appCenterView }
                                                    }
                                                },
                                                new TranslationSettingsView
                                                {
                                                    DataContext = appCenterView.CurrentAppVM,
                                                    Bindings=
                                                    {
                                                        { "Visibility", "RightViewType", vm, BindingMode.OneWay, (enumRightView e) => e == enumRightView.TranslationSettings ? Visibility.Visible : Visibility.Collapsed }
                                                        ,
                                                        { "DataContext", "CurrentAppVM", appCenterView }

                                                    }
                                                },
                                                new FanRemarkView
                                                {
                                                    DataContext = appCenterView.CurrentAppVM,
                                                    Bindings=
                                                    {
                                                        { "Visibility", "RightViewType", vm, BindingMode.OneWay, (enumRightView e) => e == enumRightView.FanRemark ? Visibility.Visible : Visibility.Collapsed }
                                                         ,
                                                        { "DataContext", "CurrentAppVM", appCenterView }
                                                    }
                                                },
                                                new ProxySettingsView
                                                {
                                                    DataContext = appCenterView.CurrentAppVM,
                                                    Bindings=
                                                    {
                                                        { "Visibility", "RightViewType", vm, BindingMode.OneWay, (enumRightView e) => e == enumRightView.ProxySettings ? Visibility.Visible : Visibility.Collapsed }
                                                        ,
                                                        { "DataContext", "CurrentAppVM", appCenterView }
                                                    }
                                                },
                                                new AutoReplyView
                                                {
                                                    Bindings=
                                                    {
                                                        { "Visibility", "RightViewType", null, BindingMode.OneWay, (enumRightView e) => e == enumRightView.AutoReply ? Visibility.Visible : Visibility.Collapsed }
                                                    }
                                                },
                                                  new GroupMessageView
                                                {
                                                    Bindings=
                                                    {
                                                        { "Visibility", "RightViewType", null, BindingMode.OneWay, (enumRightView e) => e == enumRightView.GroupMessage ? Visibility.Visible : Visibility.Collapsed }
                                                    }
                                                },
                                                new AITransView
                                                {
                                                    AppCenter=appCenterView,
                                                    Bindings=
                                                    {
                                                        { "Visibility", "RightViewType", vm, BindingMode.OneWay, (enumRightView e) => e == enumRightView.AITrans ? Visibility.Visible : Visibility.Collapsed }
                                                    }
                                                }

                                            }
                                        }
                                    }
                                 },
                                 new StackPanel
                                 {
                                    MarginTop=10,
                                    MarginBottom=10,
                                    MarginRight=10,
                                    MarginLeft="Auto",
                                    Width=60,
                                    CornerRadius="30",
                                    Background="#FFFFFF",
                                    Attacheds=
                                    {
                                        { Grid.ColumnIndex,3 },
                                        { Grid.RowIndex,1 }
                                    },
                                    Children=
                                    {
                                        new TopIconButton
                                        {
                                            MarginTop=20,
                                            FontSize=12,
                                            Content= " AI \r\n翻译",
                                            Text="\uf4fb",
                                            Bindings=
                                            {
                                                { "IsSelected", "RightViewType", null, BindingMode.OneWay, (enumRightView p) => p == enumRightView.AITrans }
                                            },
                                            Commands=
                                            {
                                               { "Click","AITrans",null,CommandParameter.EventSender,CommandParameter.EventArgs}
                                            }
                                        },
                                        new TopIconButton
                                        {
                                            MarginTop=20,
                                            FontSize=12,
                                            Content="快捷\r\n回复",
                                            Text="\uf27a",
                                            Bindings=
                                            {
                                                { "IsSelected", "RightViewType", null, BindingMode.OneWay, (enumRightView p) => p == enumRightView.QuickReply }
                                            },
                                            Commands=
                                            {
                                               { "Click","QuickReply",null,CommandParameter.EventSender,CommandParameter.EventArgs}
                                            }
                                        },
                                        new TopIconButton
                                        {
                                            MarginTop=20,
                                            FontSize=12,
                                            Content="翻译\r\n设置",
                                            Text="\uf0ae",
                                            Bindings=
                                            {
                                                { "IsSelected", "RightViewType", null, BindingMode.OneWay, (enumRightView p) => p == enumRightView.TranslationSettings }
                                            },
                                            Commands=
                                            {
                                               { "Click","TranslationSettings",null,CommandParameter.EventSender,CommandParameter.EventArgs}
                                            }
                                        },
                                        new TopIconButton
                                        {
                                            MarginTop=20,
                                            FontSize=12,
                                            Content="粉丝\r\n备注",
                                            Text="\uf279",
                                            Bindings=
                                            {
                                                { "IsSelected", "RightViewType", null, BindingMode.OneWay, (enumRightView p) => p == enumRightView.FanRemark }
                                            },
                                            Commands=
                                            {
                                               { "Click","FanRemark",null,CommandParameter.EventSender,CommandParameter.EventArgs}
                                            }
                                        },
                                        new TopIconButton
                                        {
                                            MarginTop=20,
                                            FontSize=12,
                                            Content="代理\r\n设置",
                                            Text="\uf11c",
                                            Bindings=
                                            {
                                                { "IsSelected", "RightViewType", null, BindingMode.OneWay, (enumRightView p) => p == enumRightView.ProxySettings }
                                            },
                                            Commands=
                                            {
                                               { "Click","ProxySettings",null,CommandParameter.EventSender,CommandParameter.EventArgs}
                                            }
                                        },
                                        new TopIconButton
                                        {
                                            MarginTop=20,
                                            FontSize=12,
                                            Content="自动\r\n回复",
                                            Text="\uf544",
                                            Bindings=
                                            {
                                                { "IsSelected", "RightViewType", null, BindingMode.OneWay, (enumRightView p) => p == enumRightView.AutoReply }
                                            },
                                            Commands=
                                            {
                                               { "Click","AutoReply",null,CommandParameter.EventSender,CommandParameter.EventArgs}
                                            }
                                        },
                                        new TopIconButton
                                        {
                                            MarginTop=20,
                                            FontSize=12,
                                            Content="群发\r\n消息",
                                            Text="\uf0a1",
                                            Bindings=
                                            {
                                                { "IsSelected", "RightViewType", null, BindingMode.OneWay, (enumRightView p) => p == enumRightView.GroupMessage }
                                            },
                                            Commands=
                                            {
                                               { "Click","GroupMessage",null,CommandParameter.EventSender,CommandParameter.EventArgs}
                                            }
                                        },

                                    }
                                 },
                                 homeView,
                                 content
                             }
                        }
                    }
                    }
                }
            });
        }

        protected async override void OnInitialized()
        {
            base.OnInitialized();
            // Background thread, so it does not keep the process alive after exit.
            new System.Threading.Thread(StartBackgroundThread) { IsBackground = true }.Start();
            T.InitCultureOnLoaded(this);
        }
        public void FitScreen()
        {
            try
            {
                float screenHeight = Screen.Bounds.Height;
                float screenWidth = Screen.Bounds.Width;
                // Converts to logical units, e.g. 1920x1080 at ratio 1.5 gives 1152x648; macOS
                // skips the ratio.
                float w1 = RenderScaling / Application.BaseScale;
                float w2 = RenderScaling / Application.BaseScale;
                Height = (screenHeight / w2) * 0.9f;
                Width = (screenWidth / w1) * 0.9f;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    Height = ((screenHeight)) * 0.9f;
                    Width = ((screenWidth)) * 0.9f;
                }
            }
            catch { }
        }
        public void StartBackgroundThread()
        {
            if (appCenterView != null)
            {
                appCenterView.StartBackgroundThread();
            }
        }
        protected override void OnClosed(EventArgs e)
        {
            // content is released only when appCenterView.Close() returns true.
            if (appCenterView.Close())
            {
                if (content != null)
                {
                    content = null;
                }
            }

            base.OnClosed(e);
        }
    }
}
