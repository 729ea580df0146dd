/*
 * Builds a scrollable settings page with sections for the app list, language, layout, proxy,
 * day/night mode, shortcuts, updates and cache. One view model, resolved at construction, is the
 * data context for most bindings, and the radio handlers set a flag on it and then call Save.
 * After the tree is built, OnInitialized initialises the view model, locates the app-list
 * WrapPanel and adds one card per app through AddApp. Dragging a card carries the app name as
 * text. Dropping it moves that entry in both the AppList collection and the panel's children, then
 * persists the new order.
 */
using System;
using CommunityToolkit.Mvvm.DependencyInjection;
using TransApp.Controls;
using TransApp.Utils;
using TransApp.ViewModel;
using CPF;
using CPF.Controls;
using CPF.Drawing;
using CPF.Input;
using CPF.Platform;
using CPF.Styling;

namespace TransApp.View
{
    internal class SystemSettingCenter : Control
    {
        private WrapPanel appListPanel;
        /// <summary>
        /// Resolved once from the container and shared by the page's bindings and event handlers.
        /// </summary>
        private SystemSettingCenterVM settingCenterVM = TransApp.Core.Utils.IocUtil.Instance.Resolve<SystemSettingCenterVM>();

        private Collection<AppItemVM> AppList
        {
            get { return GetValue<Collection<AppItemVM>>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The day and landscape flags are copied from the current user before the tree is built,
        /// so the radio bindings start from the stored values.
        /// </summary>
        protected override async void InitializeComponent()
        {
            Width = "100%";
            Height = "100%";
            Background = null;

            settingCenterVM.DayMode = CurrentUserUtil.Instance.DayMode;
            settingCenterVM.LandscapeMode = CurrentUserUtil.Instance.LandscapeMode;


            Children.Add(
                new Panel()
                {
                    Width = "100%",
                    Height = "100%",
                    DataContext = settingCenterVM,
                    Children =
                    {
                        new ScrollViewer()
                        {
                            Width="100%",
                            Height="100%",
                            VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
                            HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,
                            Content=new StackPanel()
                            {
                                Height=1811,
                                Width="100%",
                                Children=
                                {
                                    //显示
                                    new Grid()
                                    {
                                        Width="100%",
                                        Height="100%",
                                        Background="#fff",
                                        RowDefinitions={
                                            new RowDefinition(){Height=(GridLength)50},
                                            new RowDefinition(){Height=(GridLength)40},
                                            new RowDefinition(){Height=(GridLength)"Auto"},
                                           new RowDefinition(){Height=(GridLength)"*"},},
                                        Children=
                                        {
                                            new TextBlock()
                                            {   MarginLeft="40",
                                                Text="应用设置",
                                                FontSize=20
                                                },                                            
                                          new StackPanel()
                                          {
                                              Width="100%",
                                              MarginLeft=40,
                                              Attacheds={{Grid.RowIndex,1}},
                                              Orientation=Orientation.Horizontal,
                                              Children=
                                              {
                                                  new TextBlock()
                                                  {
                                                      Text="自定义左侧栏平台展示，鼠标拖拽可以更换显示顺序，如需要支持其他平台，可与我们联系。",
                                                     FontSize=14,
                                                     TextAlignment=TextAlignment.Center
                                                  },
                                                  new TextBlock()
                                                  {
                                                     MarginLeft=40,
                                                      Width=100,
                                                     Text="",
                                                     FontSize=14
                                                  },
                                              }
                                          },                                        
                                          new WrapPanel()
                                            {
                                                PresenterFor=this,
                                                Name="appListPanel",
                                                Attacheds={{Grid.RowIndex,2}},
                                                 MarginLeft=40,
                                                 MarginRight=40
                                              }
                                        }
                                    },
                                    new Border()
                                {
                                   BorderFill="#E4E7ED",
                                    MarginTop=20,
                                    MarginLeft=40,
                                    MarginRight=200,
                                    Height=1
                                },
                                  new Grid()
                                    {
                                        Width="100%",
                                        Height="100%",
                                        Background="#fff",
                                        RowDefinitions={
                                            new RowDefinition(){Height=(GridLength)50},
                                            new RowDefinition(){Height=(GridLength)40},
                                            new RowDefinition(){Height=(GridLength)"Auto"},
                                           new RowDefinition(){Height=(GridLength)"*"},},
                                        Children=
                                        {
                                            new TextBlock()
                                            {   MarginLeft="40",
                                                Text="系统语言",
                                                FontSize=20
                                                },                                            
                                          new StackPanel()
                                          {
                                              Width="100%",
                                              MarginLeft=40,
                                              Attacheds={{Grid.RowIndex,1}},
                                              Orientation=Orientation.Horizontal,
                                              Children=
                                              {
                                                  new ElSelect()
                                                  {
                                                    
                                                      Classes="el-textbox",
                                                      MarginLeft=4,
                                                      MarginRight=4,
                                                      Height=30,
                                                      Width=300,
                                                      IsEditable=false,
                                                      DisplayMemberPath="Key",
                                                      SelectedValuePath="Value",
                                                      Bindings=
                                                      {
                                                          {nameof(ElSelect.Items),nameof(Globals.Instance.CultureNames),Globals.Instance,BindingMode.OneWay},
                                                          {nameof(ElSelect.SelectedValue),nameof(Globals.Instance.GlobalCultureName),Globals.Instance,BindingMode.TwoWay}
                                                      }
                                                  }
                                              }
                                          }
                                        }
                                    },
                                new Border()
                                {
                                   BorderFill="#E4E7ED",
                                    MarginTop=20,
                                    MarginLeft=40,
                                    MarginRight=200,
                                    Height=1
                                },
                                  new Grid()
                                    {
                                        Width="100%",
                                        Height="100%",
                                        Background="#fff",
                                        RowDefinitions={
                                            new RowDefinition(){Height=(GridLength)50},
                                            new RowDefinition(){Height=(GridLength)40},
                                            new RowDefinition(){Height=(GridLength)"Auto"},
                                           new RowDefinition(){Height=(GridLength)"*"},},
                                        Children=
                                        {
                                            new TextBlock()
                                            {   MarginLeft="40",
                                                Text="显示设置",
                                                FontSize=20
                                                },                                            
                                            new StackPanel()// 应用列表位置
                                          {
                                              
                                              Width="100%",
                                              MarginLeft=40,
                                              Attacheds={{Grid.RowIndex,1}},
                                              Orientation=Orientation.Horizontal,
                                              Children=
                                              {
                                                   new RadioButton()
                                                  {
                                                      MarginLeft=40,
                                                      Bindings={{nameof(RadioButton.IsChecked),nameof(settingCenterVM.LandscapeMode),settingCenterVM,BindingMode.OneWay,(bool b) => !b}},
                                                      Classes="el-radio",
                                                      Content="应用列表置于顶部",
                                                      GroupName="gsize11",
                                                      Commands={{nameof(RadioButton.IsChecked),(s,e)=>{
                                                          if(e is CPFPropertyChangedEventArgs args && (bool)args.NewValue)
                                                          {
                                                              settingCenterVM.LandscapeMode=false;
                                                              settingCenterVM.Save();
                                                          }
                                                      }}}
                                                   },
                                                 new RadioButton()
                                                  {
                                                      MarginLeft=80,
                                                      Bindings={{nameof(RadioButton.IsChecked),nameof(settingCenterVM.LandscapeMode),settingCenterVM,BindingMode.OneWay,(bool b) => b}},
                                                      Classes="el-radio",
                                                      Content="应用列表置于左侧",
                                                      GroupName="gsize11",
                                                      Commands={{nameof(RadioButton.IsChecked),(s,e)=>{
                                                          if(e is CPFPropertyChangedEventArgs args && (bool)args.NewValue)
                                                          {
                                                              settingCenterVM.LandscapeMode=true;
                                                              settingCenterVM.Save();
                                                          }
                                                      }}}
                                                   }
                                              }
                                          },  
                                        }
                                    },
                                new Border()
                                {
                                   BorderFill="#E4E7ED",
                                    MarginTop=20,
                                    MarginLeft=40,
                                    MarginRight=200,
                                    Height=1
                                },
                                    new Border()
                                {
                                   BorderFill="#E4E7ED",
                                    MarginTop=20,
                                    MarginLeft=40,
                                    MarginRight=200,
                                    Height=1
                                },
                                  new Grid()
                                    {
                                        Width="100%",
                                        Height="100%",
                                        Background="#fff",
                                        RowDefinitions={
                                            new RowDefinition(){Height=(GridLength)50},
                                            new RowDefinition(){Height=(GridLength)40},
                                            new RowDefinition(){Height=(GridLength)"Auto"},
                                           new RowDefinition(){Height=(GridLength)"*"},},
                                        Children=
                                        {
                                            new TextBlock()
                                            {   MarginLeft="40",
                                                Text="代理设置（全局）",
                                                FontSize=20
                                                },                                            
                                          new StackPanel()
                                          {
                                              Width="100%",
                                              MarginLeft=40,
                                              Attacheds={{Grid.RowIndex,1}},
                                              Orientation=Orientation.Horizontal,
                                              Children=
                                              {
                                                 new TextBlock()
                                                  {
                                                      Text="全局代理设置，对于未进行单独设置的会话，代理设置和全局代理设置一致。",
                                                     FontSize=14,
                                                     TextAlignment=TextAlignment.Center
                                                  },
                                                  new TextBlock()
                                                  {
                                                     MarginLeft=40,
                                                      Width=100,
                                                     Text="",
                                                     FontSize=14
                                                  },
                                              }
                                          },
                                            new StackPanel()
                                          {
                                              Width="100%",
                                              MarginLeft=40,
                                              Attacheds={{Grid.RowIndex,2}},
                                              Children=
                                              {
                                                 new Panel()
                                                 {
                                                     Height=40,
                                                     Width=300,
                                                     MarginLeft=4,
                                                     MarginTop=4,
                                                     Children=
                                                     {
                                                        new TextBlock()
                                                        {
                                                            MarginLeft=0,
                                                            Text="开启代理"
                                                        },  new ElSwitch()
                                                        {
                                                            Bindings={{"IsChecked","UseProxy"}},
                                                            MarginRight=0
                                                        },
                                                        
                                                     }
                                                 },
                                               new TextBlock()
                                                  {
                                                      Height=30,MarginLeft=4,MarginTop=4,
                                                     Text="*代理协议"
                                                  },new ElSelect()
                                                  {
                                                      Placeholder="请选择代理协议",
                                                      Classes="el-textbox",
                                                      MarginLeft=4,
                                                      MarginRight=4,
                                                      Height=30,
                                                      Width=300,
                                                      IsEditable=true,
                                                      Items={"HTTP","HTTPS"},
                                                      Bindings={{nameof(ElSelect.SelectedValue),"ProxyProtocol"}},
                                                  },
                                                 new TextBlock()
                                                  {
                                                     Height=30,MarginLeft=4,MarginTop=4,
                                                     Text="*主机"
                                                  },new ElTextBox()
                                                  {
                                                      Placeholder="请输入主机",
                                                      Classes="single,el-textbox",
                                                      MarginLeft=4,
                                                      MarginRight=4,
                                                      Height=30,
                                                      Width=300,
                                                      Bindings={{nameof(TextBox.Text),"Host"}},
                                                  },
                                                new TextBlock()
                                                  {
                                                     Height=30,MarginLeft=4,MarginTop=4,
                                                     Text="*端口"
                                                  },new NumericUpDown()
                                                  {
                                                      Classes="el-input-number,el-textbox",
                                                      MarginLeft=10,
                                                      MarginRight=10,
                                                      Height=30,
                                                      Width=300,
                                                      Maximum=65536,
                                                      Bindings={{nameof(NumericUpDown.Value),"Port"}},
                                                  },
                                                 new TextBlock()
                                                  {
                                                     Height=30,MarginLeft=4,MarginTop=4,
                                                     Text="用户名"
                                                  },new ElTextBox()
                                                  {
                                                      Placeholder="请输入用户名",
                                                      Classes="single,el-textbox",
                                                      MarginLeft=4,
                                                      MarginRight=4,
                                                      Height=30,
                                                      Width=300,
                                                      Bindings={{nameof(TextBox.Text),"UserName"}},
                                                  },
                                                 new TextBlock()
                                                  {
                                                     Height=30,MarginLeft=4,MarginTop=4,
                                                     Text="密码"
                                                  },new ElTextBox()
                                                  {
                                                      Placeholder="请输入密码",
                                                      Classes="single,el-textbox",
                                                      MarginLeft=4,
                                                      MarginRight=4,
                                                      Height=30,
                                                      Width=300,
                                                      Bindings={{nameof(TextBox.Text),"Password"}},
                                                  },
                                                  new StackPanel()
                                                  {
                                                     Height=30,MarginLeft=4,MarginTop=4,
                                                     Orientation=Orientation.Horizontal,
                                                     Children=
                                                     {
                                                         new TextBlock()
                                                         {
                                                             Text="本机IP："
                                                         },
                                                         new TextBlock()
                                                         {
                                                             MarginLeft=4,
                                                             Text="0.0.0.0",
                                                             Bindings={{nameof(TextBlock.Text),"localIP",null,BindingMode.OneWay}}
                                                         },
                                                     }
                                                 },
                                                 
                                                  new StackPanel()
                                                  {
                                                     Height=30,MarginLeft=4,MarginTop=4,
                                                     Orientation=Orientation.Horizontal,
                                                     Children=
                                                     {
                                                         new TextBlock()
                                                         {
                                                             Text="代理IP："
                                                         },
                                                         new TextBlock()
                                                         {
                                                             MarginLeft=4,
                                                             Bindings={{nameof(TextBlock.Text),"ProxyIP",null,BindingMode.OneWay}}

                                                         },
                                                     }
                                                 },
                                                 new StackPanel()
                                                 {
                                                     Height=30,MarginLeft=4,MarginTop=4,
                                                     Orientation=Orientation.Horizontal,
                                                     Children=
                                                     {
new ElButton()
                                                  {
                                                      MarginTop=4,
                                                      MarginLeft=20,
                                                      MarginRight=20,
                                                      Classes="primary",
                                                      Width=80,
                                                      IconPostion=Controls.IconPostion.None,
                                                     Content="测试代理",
                                                     Height=30,Foreground="#303133",FontSize=14,
                                                     Commands={{nameof(UIElement.MouseDown),async (s,e)=>
                                                     {
                                                         CPF.Controls.MessageBox.Show(await settingCenterVM.TestPoxy());
                                                           (e as RoutedEventArgs)!.Handled=true;
                                                     }}}
                                                  },
                                                new ElButton()
                                                  {
                                                      MarginTop=4,
                                                      MarginLeft=20,
                                                      MarginRight=20,
                                                      Width=80,
                                                      Classes="primary",
                                                      IconPostion=Controls.IconPostion.None,
                                                     Content="应用",
                                                     Height=30,Foreground="#303133",FontSize=14,
                                                  },
                                                     }
                                                 }
                                              }
                                          }
                                        }
                                    },
                                new Border()
                                {
                                   BorderFill="#E4E7ED",
                                    MarginTop=20,
                                    MarginLeft=40,
                                    MarginRight=200,
                                    Height=1
                                },
                                  new Grid()
                                    {
                                        Width="100%",
                                        Height="100%",
                                        Background="#fff",
                                        RowDefinitions={
                                            new RowDefinition(){Height=(GridLength)50},
                                            new RowDefinition(){Height=(GridLength)40},
                                            new RowDefinition(){Height=(GridLength)"Auto"},
                                           new RowDefinition(){Height=(GridLength)"*"},},
                                        Children=
                                        {
                                            new TextBlock()
                                            {   MarginLeft="40",
                                                Text="系统设置",
                                                FontSize=20
                                                },                                            
                                          new StackPanel()
                                          {
                                              
                                              Width="100%",
                                              MarginLeft=40,
                                              Attacheds={{Grid.RowIndex,1}},
                                              Orientation=Orientation.Horizontal,
                                              Children=
                                              {
                                                   new RadioButton()
                                                  {
                                                      MarginLeft=40,
                                                      Bindings={{nameof(RadioButton.IsChecked),nameof(settingCenterVM.DayMode),null,BindingMode.OneWay}},
                                                      Classes="el-radio",
                                                      Content="日间模式",
                                                      GroupName="gsize1",
                                                      Commands={{nameof(RadioButton.IsChecked),(s,e)=>{
                                                       if(e is CPFPropertyChangedEventArgs args && (bool)args.NewValue)
                                                       {
                                                       settingCenterVM.DayMode=true;
                                                           settingCenterVM.Save();
                                                       }
                                                      }}}
                                                   },
                                                 new RadioButton()
                                                  {
                                                      MarginLeft=80,
                                                      Bindings={{nameof(RadioButton.IsChecked),nameof(settingCenterVM.DayMode),null,BindingMode.OneWay,(bool b) => !b}},
                                                      Classes="el-radio",
                                                      Content="夜间模式",
                                                      GroupName="gsize1",
                                                      Commands={{nameof(RadioButton.IsChecked),(s,e)=>{
                                                       if(e is CPFPropertyChangedEventArgs args && (bool)args.NewValue)
                                                       {
                                                       settingCenterVM.DayMode=false;
                                                           settingCenterVM.Save();
                                                       }
                                                      }}}
                                                   },
                                                  new TextBlock()
                                                  {
                                                      MarginLeft=80,Text="创建桌面快捷方式",FontSize=16,
                                                     Cursor="Hand",
                                                     Foreground="#409eff",
                                                     Commands=
                                                     {
                                                         {nameof(UIElement.MouseDown),(s,e)=>{
                                                             try
                                                             {
                                                                 if(TransApp.Core.AppBuilder.AddToDeskTop==null)
                                                                 {
                                                                     MessageBox.Show(T.L(this,"当前平台暂不支持创建桌面快捷方式"), T.L(this,"提示"));
                              return;
                                                                 }
                                                                 TransApp.Core.AppBuilder.AddToDeskTop.Invoke();
                              MessageBox.Show(T.L(this,"桌面快捷方式创建完成"), T.L(this,"提示"));
                              
                                                             }
                                                             catch(Exception ex)
                                                             {
                               MessageBox.Show(T.L(this,"创建桌面快捷方式失败：")+ex.Message, T.L(this,"提示"));
                                                             }
                                                         }}
                                                     }
                                                  }
                                              }
                                          },
                                        }
                                    },
                                new Border()
                                {
                                   BorderFill="#E4E7ED",
                                    MarginTop=20,
                                    MarginLeft=40,
                                    MarginRight=200,
                                    Height=1
                                },
                                  new Grid()
                                    {
                                        Width="100%",
                                        Height="100%",
                                        Background="#fff",
                                        RowDefinitions={
                                            new RowDefinition(){Height=(GridLength)50},
                                            new RowDefinition(){Height=(GridLength)30},
                                            new RowDefinition(){Height=(GridLength)30},new RowDefinition(){Height=(GridLength)30},
                                           new RowDefinition(){Height=(GridLength)"*"},},
                                        Children=
                                        {
                                            new TextBlock()
                                            {   MarginLeft="40",
                                                Text="关于",
                                                FontSize=20
                                                },                                            
                                           new StackPanel()
                                          {
                                              Width="100%",
                                              MarginLeft=40,
                                              Attacheds={{Grid.RowIndex,1}},
                                              Orientation=Orientation.Horizontal,
                                              Children=
                                              { new TextBlock()
                                                  {
                                                      Width=100,
                                                      Text="版本号",
                                                     FontSize=14,
                                                     TextAlignment=TextAlignment.Center
                                                  },
                                                  new TextBlock()
                                                  {
                                                     MarginLeft=40,
                                                      Width=100,
                                                     Text="1.2.6",
                                                     FontSize=14
                                                  },
                                                  new TextBlock()
                                                  {
                                                  MarginLeft=45,
                                                     FontSize=16,
                                                     Cursor="Hand",
                                                     Foreground="#409eff",
                                                     Text="检查更新", 
                                                     Commands=
                                                     {
                                                         {nameof(UIElement.MouseDown),async (s,e)=>{
                                                             try
                                                             {
                                                                 var updateManager = Globals.CreateUpdateManager();
                                                                 var updateInfo = await updateManager.CheckForUpdatesAsync();
                                                                 if (updateInfo != null)
                                                                 {
                                                                     var vm = new UpdateWindowVM(updateManager, updateInfo);
                                                                     var win = new UpdateWindow()
                                                                     {
                                                                         DataContext = vm,
                                                                         CommandContext = vm
                                                                     };
                                                                     await win.ShowDialog();
                                                                     return;
                                                                 }
                                                                     CPF.Controls.MessageBox.Show(T.L(this,"已经是最新版本!"), T.L(this,"提示"));
                              return;

                                                             }
                                                             catch(Velopack.Exceptions.NotInstalledException)
                                                             {
                                                                   MessageBox.Show(T.L(this,"当前程序不是通过安装包安装，无法自动升级。"),T.L(this,"提示"));

                                                             }
                                                             catch(Exception ex)
                                                             {
                                                                 MessageBox.Show(T.L(this,"检查更新失败：")+ex.Message,T.L(this,"提示"));
                                                             }
                                                         }},
                                                     }
                                                  }
                                                  
                                              }
                                          },
                                          new StackPanel()
                                          {
                                              Width="100%",
                                              MarginLeft=40,
                                              Attacheds={{Grid.RowIndex,2}},
                                              Orientation=Orientation.Horizontal,
                                              Children=
                                              { new TextBlock()
                                                  {
                                                      Width=100,
                                                      Text="清理缓存",
                                                     FontSize=14,
                                                     TextAlignment=TextAlignment.Center
                                                  },
                                                  new TextBlock()
                                                  {
                                                     MarginLeft=40,
                                                     Text="当前缓存",
                                                     FontSize=14
                                                  },
                                                    new TextBlock()
                                                  {
                                                     MarginLeft=4,
                                                     FontSize=14,
                                                     Bindings=
                                                     {
                                                         {nameof(TextBlock.Text),"totalCount"}
                                                     }
                                                  },
                                                   new TextBlock()
                                                  {
                                                  MarginLeft=40,
                                                     FontSize=16,
                                                     Cursor="Hand",
                                                     Foreground="#409eff",
                                                     Text="立即清理", 
                                                     Commands=
                                                     {
                                                         {nameof(UIElement.MouseDown),(s,e)=>{
                                                            if(settingCenterVM.ClearTempFilesInRoaming())
                                                            {
                                                                MessageBox.Show(T.L(this,"清理缓存完成"));
                                                                settingCenterVM.RefreshCacheSize();
                                                            }
                                                         }}
                                                     }
                                                  }
                                              }
                                          },
                                        }
                                    },
                                }
                            }
                        }
                    }
                }
            );
        }

        

        protected override async void OnInitialized()
        {
            base.OnInitialized();
            settingCenterVM.Init();

            // The WrapPanel is found by its Name because it was declared with PresenterFor=this.
            // The lookup needs the tree from InitializeComponent, and it must come before AddApp,
            // which uses appListPanel.
            appListPanel = FindPresenterByName<WrapPanel>("appListPanel")!;
            AppList = CurrentAppUtil.AppListItem(false);
            foreach (var item in AppList)
            {
                AddApp(item);
            }
            T.InitCultureOnLoaded(this);
        }
        /// <summary>
        /// Returns true only when both strings parse as Version and the client is lower. For
        /// example, "1.2.6" vs "1.3.0" gives true, while "1.2" vs "abc" gives false.
        /// </summary>
        private bool IsUpgrade(string clientVersion, string serverVersion)
        {
            if (string.IsNullOrWhiteSpace(clientVersion) || string.IsNullOrWhiteSpace(serverVersion))
            {

                return false;
            }
            bool clientParsed = Version.TryParse(clientVersion, out var clientVer);
            bool serverParsed = Version.TryParse(serverVersion, out var serverVer);
            if (!clientParsed || !serverParsed)
            {
                return false;
            }
            if (clientVer < serverVer)
            {
                return true;
            }

            return false;
        }
        private void AddApp(AppItemVM vm, int index = -1)
        {
            // On Windows a drag starts only from the icon or name with the left button pressed. On
            // other systems it starts from a mouse-down anywhere on the card.
            bool iswindow = Application.OperatingSystem == OperatingSystemType.Windows;

            var startDrag = new Action<object?, object?>((s, e) =>
         {
             if (!(e is MouseButtonEventArgs arg && arg.LeftButton == MouseButtonState.Pressed))
                 return;
             DragDrop.DoDragDrop(DragDropEffects.Move, (DataFormat.Text, vm.AppName));

         });
            var img = new Picture()
            {
                IsAntiAlias=true,
                MarginLeft=10,
                Height=20,Width=20,
                Stretch=CPF.Controls.Stretch.UniformToFill,
                Bindings={{nameof(Picture.Source),"AppImage",null,BindingMode.OneWay}}
            };
            if (iswindow)
            {
                img.Cursor = Cursors.SizeAll;
                img.Commands.Add(nameof(UIElement.MouseDown), startDrag);
            }
            var text = new TextBlock()
            {
                MarginLeft=40,
                Bindings={{nameof(TextBlock.Text),"AppName",null,BindingMode.OneWay}}
            };
            if (iswindow)
            {
                text.Cursor = Cursors.SizeAll;
                text.Commands.Add(nameof(UIElement.MouseDown), startDrag);
            }
            var controlBase = new Border()
            {
                AllowDrop = true,
                Width = 200,
                Height = 60,
                MarginLeft=10,
                ShadowBlur = 2,
                BorderFill = "#DCDFE6",
                DataContext = vm,
                Child = new Panel()
                {
                    Width="100%",
                    Children =
                        {
                            img,text,
                             new ElSwitch()
                             {
                                Bindings={{"IsChecked","IsUsed"}},
                                 MarginRight=4,
                                 Commands={{"IsChecked",(s,e)=>
                                 {
                                 // Each toggle of the enable switch persists the item's settings
                                 // immediately.
                                 vm.SaveTranslationSettings();
                                 }}}
                             }
                        }
                }
            };
            // While a drag hovers over the card, its border turns red.
            controlBase.Triggers.Add(new Trigger("IsDragOver", Relation.Me)
            { Setters = { { nameof(controlBase.BorderFill), "#f00" } } });
            var control = controlBase;
            if (!iswindow)
            {
                control.Commands.Add(nameof(UIElement.MouseDown), (s, e) =>
                {
                    DragDrop.DoDragDrop(DragDropEffects.Move, (DataFormat.Text, vm.AppName));
                });
            }
            control.Commands.Add(nameof(UIElement.Drop), (s, e) =>
            {
                // index is the target card's slot in the panel, and toindex is the target's slot
                // in AppList. The dragged entry is removed and then inserted at those slots. For
                // example, with A,B,C, dropping A on C gives index 2; removing A leaves B,C, and
                // inserting at 2 gives B,C,A.
                var index = appListPanel.Children.FindIndex(p => (p.DataContext as AppItemVM)!.AppName == vm.AppName);
                var appname = (e as DragEventArgs)!.Data.GetData(DataFormat.Text)!;
                if (appname == null) return;

                var itemVM = AppList.Find(p => p != null && p.AppName == appname.ToString());


                var toindex = AppList.FindIndex(p => p != null && p.AppName == vm.AppName);
                var item = appListPanel.Children.Find(p => (p.DataContext as AppItemVM)!.AppName == appname.ToString());
                if (itemVM != null && item != null)
                {
                    AppList.Remove(itemVM);
                    AppList.Insert(toindex, itemVM);

                    appListPanel.Children.Remove(item);
                    appListPanel.Children.Insert(index, item);
                    CurrentAppUtil.Instance.UpdateList(AppList);
                }
            });
            // Marking the drag as Move on enter lets the card accept the drop.
            control.Commands.Add(nameof(UIElement.DragEnter), (s, e) =>
            {
                (e as DragEventArgs)!.DragEffects = DragDropEffects.Move;
            });


            // The default of -1 appends the card; any other value inserts it at that position.
            if (index == -1)
            {
                appListPanel.Children.Add(control);

                return;
            }
            appListPanel.Children.Insert(index, control);
        }
    }

}
