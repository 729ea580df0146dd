/*
 * Builds a dashboard control with three areas: a wrap panel of app cards, usage figures bound to a
 * MainWindowVM resolved through IocUtil, and an account card beside a list bound to the view
 * model's Datas. InitializeComponent builds the whole tree first. OnInitialized then finds the
 * named WrapPanel, adds one card per item from CurrentAppUtil.AppListItem, awaits homeVM.Init and
 * may show a popup about low remaining amounts. reflash clears and refills the cards and calls
 * Init again. The quick-entry buttons raise the routed FastTrackClick event instead of opening
 * anything, so a containing element decides what each click does.
 */
namespace TransApp.View
{
    using CPF;
    using CPF.Controls;
    using CPF.Drawing;
    using CPF.Effects;
    using CPF.Shapes;
    using CPF.Styling;
    using System;
    using System.Linq;
    using TransApp.Controls;
    using TransApp.Core.Utils;
    using TransApp.Utils;
    using TransApp.ViewModel;

    /// <summary>
    /// FastTrack界面
    /// </summary>
    class HomeView : Control
	{
        /// <summary>
        /// Found by name only after the tree exists, so it is null until OnInitialized or reflash
        /// sets it; AddApp must not run before then.
        /// </summary>
        private WrapPanel appListPanel;
        /// <summary>
        /// Created by the first ShowNotity call and reused afterwards; textBlock is the message
        /// line inside it and is rewritten on every call.
        /// </summary>
        private Popup notify;
        private TextBlock textBlock;

        /// <summary>
        /// Handlers are stored through AddHandler and RemoveHandler and are invoked when
        /// OnFastTrackClick calls RaiseEvent.
        /// </summary>
        public event EventHandler<FastTrackClickEventArgs> FastTrackClick { add => AddHandler(value); remove => RemoveHandler(value); }
        protected void OnFastTrackClick(FastTrackClickEventArgs e) => RaiseEvent(ref e);
        /// <summary>
        /// Resolved once per instance; the usage bindings name it as their explicit source, so they
        /// read this object rather than the DataContext.
        /// </summary>
        private MainWindowVM homeVM = IocUtil.Instance.Resolve<MainWindowVM>();
        protected override async void OnInitialized()
        {
            base.OnInitialized();
            appListPanel = FindPresenterByName<WrapPanel>("appListPanel");
            var list = CurrentAppUtil.AppListItem();

            foreach (var item in list)
            {
                AddApp(item);
            }
            // Cards are added before Init is awaited, so they appear while the figures load; the
            // checks below read the values Init has set.
            await homeVM.Init();
            var str = string.Empty;
            // If both amounts are below 1000, the second assignment replaces the first, so
            // aiuseToken 500 with useChar 200 shows only the character message.
            if (Convert.ToInt32(homeVM.aiuseToken) < 1000)
            {
                str = T.L("MainWindow", "AI翻译可用量为：") + homeVM.aiuseToken;
            }
            if (Convert.ToInt32(homeVM.useChar) < 1000)
            {
                str = T.L("MainWindow", "字符翻译可用量为：") + homeVM.useChar;
            }
            // An empty string means both amounts are at least 1000, so no popup appears.
            if (!string.IsNullOrEmpty(str))
            {
                ShowNotity(str);
            }
        }

        /// <summary>
        /// An index of -1 appends the card; any other value inserts it at that position among
        /// appListPanel's children.
        /// </summary>
        private void AddApp(AppItemVM vm, int index = -1)
        {
            var item = new Border()
            {
                Width = 240,
                Height = 120,
                MarginLeft = 8,
                MarginTop = 8,
                BorderFill = "#E0E0E0",
                CornerRadius = "12",
                ShadowBlur = 10,
                ShadowColor = "#00000033",
                BorderThickness = "1",
                Background = "#FFF",
                DataContext = vm,
                Child = new Panel()
                {
                    Width = "100%",
                    Children =
                    {
                        new Picture
                        {
                            IsAntiAlias = true,
                            MarginLeft = 10,
                            Height = 40,
                            Width = 40,
                            Stretch = Stretch.UniformToFill,
                            Bindings = { { "Source", "AppImage" } }
                        },
                        new TextBlock
                        {
                            MarginLeft = 60,
                            Bindings = { { "Text", "AppName" } }
                        },
                        new ElSwitch
                        {
                            MarginRight=4,
                            Bindings = { { "IsChecked", "IsUsed", null, BindingMode.TwoWay } },
                            Commands =
                            {
                                { "IsChecked", (s,e)=>
                                    {
                                        // Saves settings whenever the switch's IsChecked changes;
                                        // the two-way binding keeps IsUsed in step with the
                                        // switch.
                                        vm.SaveTranslationSettings();
                                    }
                                }
                            }
                        }
                    }
                }
            };

            item.Triggers.Add(new Trigger("IsMouseOver", Relation.Me)
            {
                Setters =
                {
                    { "Background", "#11998E" }
                }
            });

            item.Effect = new OpacityEffect()
            {
                Opacity = 0.9f
            };

            if (index == -1)
                appListPanel.Children.Add(item);
            else
                appListPanel.Children.Insert(index, item);
        }

        /// <summary>
        /// Two columns: a star-width left part holds the app cards and the usage grid, and a fixed
        /// 320-wide right part holds the account card and the list. PresenterFor and Name on the
        /// WrapPanel let OnInitialized and reflash find it.
        /// </summary>
        protected override void InitializeComponent()
        {
            this.Width = "100%";
            this.Height = "100%";
            this.Classes = "MainBackground";
            
            this.Children.Add(new ScrollViewer
            {
                Width = "100%",
                Height = "100%",
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = new Grid
                {
                    MarginTop = 20,
                    MarginLeft = 0,
                    Width = "98%",
                    ColumnDefinitions = { new ColumnDefinition { Width = "*" }, new ColumnDefinition { Width = 320 } },
                    Children =
                    {
                        new Grid
                        {
                            Width = "100%",
                            RowDefinitions = { new RowDefinition() { Height = "Auto" }, new RowDefinition() { Height = "*" } },
                            Children =
                            {
                                new WrapPanel
                                {
                                    CornerRadius = "10",
                                    Background = "#fff",
                                    PresenterFor = this,
                                    Name = "appListPanel",
                                    Width = "98%",
                                },
                                new Panel
                                {
                                    MarginTop=20,
                                    MinHeight=240,
                                    CornerRadius = "10",
                                    Background = "#fff",
                                    Width = "98%",
                                    Children =
                                    {
                                        new Grid
                                        {
                                            Height="100%",
                                            Width = "100%",
                                            RowDefinitions = { new RowDefinition() { Height = 30 }, new RowDefinition() { Height = "*" } },
                                            Children =
                                            {
                                                new Panel
                                                {
                                                    MarginLeft="40",
                                                    Children=
                                                    {
                                                        new TextBlock
                                                        {
                                                            Foreground="#5e5e5e",
                                                            FontSize=18,
                                                            Text="实时数据"
                                                        },
                                                        FastTrack(),
                                                    }
                                                },
                                                
                                                new Grid
                                                {
                                                    Height="100%",
                                                    Width = "100%",
                                                    ColumnDefinitions =
                                                    {
                                                        new ColumnDefinition { Width = "*" },
                                                        new ColumnDefinition { Width = "*" }
                                                    },
                                                    Children =
                                                    {
                                                        new Grid
                                                        {
                                                            Height="100%",
                                                            Width = "100%",
                                                            RowDefinitions =
                                                            {
                                                                new RowDefinition { Height = "*" },
                                                                new RowDefinition { Height = "*" },
                                                                new RowDefinition { Height = "*" }
                                                            },
                                                            Children =
                                                            {
                                                                new Grid
                                                                {
                                                                    Height="100%",
                                                                    Width = "100%",
                                                                    ColumnDefinitions =
                                                                    {
                                                                        new ColumnDefinition { Width = "*" },
                                                                        new ColumnDefinition { Width = "*" }
                                                                    },
                                                                    Children =
                                                                    {
                                                                        new TextBlock
                                                                        {
                                                                            FontSize=18,
                                                                            Foreground="#5e5e5e",
                                                                            FontFamily="SourceHanSansCN",
                                                                            TextAlignment = CPF.Drawing.TextAlignment.Right,
                                                                            Text="机器翻译套餐",
                                                                        },
                                                                       
                                                                        new TextBox()
                                                                        {
                                                                            Width="80%",
                                                                            TextAlignment=CPF.Drawing.TextAlignment.Right,
                                                                            FontSize=14,
                                                                            FontFamily="SourceHanSansCN",
                                                                            Foreground="#5e5e5e",
                                                                            Bindings = { { "Text", "product", homeVM } },
                                                                            Attacheds = { { Grid.ColumnIndex, 1 } }
                                                                        }
                                                                    }
                                                                },
                                                                new Grid
                                                                {
                                                                    Height="100%",
                                                                    Width = "100%",
                                                                    ColumnDefinitions =
                                                                    {
                                                                        new ColumnDefinition { Width = "*" },
                                                                        new ColumnDefinition { Width = "*" }
                                                                    },
                                                                    Children =
                                                                    {
                                                                        new TextBlock
                                                                        {
                                                                            TextAlignment = CPF.Drawing.TextAlignment.Right,
                                                                            FontSize=18,
                                                                            FontFamily="SourceHanSansCN",
                                                                            Foreground="#5e5e5e",
                                                                            Text="今日消耗（字符）",
                                                                        },
                                                                       
                                                                        new TextBox()
                                                                        {
                                                                            Width="80%",
                                                                            TextAlignment=CPF.Drawing.TextAlignment.Right,
                                                                            FontFamily="SourceHanSansCN",
                                                                            FontSize=14,
                                                                            Foreground="#5e5e5e",
                                                                            Bindings = { { "Text", "todayChar", homeVM } },
                                                                            Attacheds = { { Grid.ColumnIndex, 1 } }
                                                                        }
                                                                    },
                                                                    Attacheds = { { Grid.RowIndex, 1 } }
                                                                },
                                                                new Grid
                                                                {
                                                                    Height="100%",
                                                                    Width = "100%",
                                                                    ColumnDefinitions =
                                                                    {
                                                                        new ColumnDefinition { Width = "*" },
                                                                        new ColumnDefinition { Width = "*" }
                                                                    },
                                                                    Children =
                                                                    {
                                                                        new TextBlock
                                                                        {
                                                                            TextAlignment = CPF.Drawing.TextAlignment.Right,
                                                                            FontSize=18,
                                                                            Foreground="#5e5e5e",
                                                                            FontFamily="SourceHanSansCN",
                                                                            Text="剩余（字符）",
                                                                        },
                                                                       
                                                                        new TextBox()
                                                                        {
                                                                            Width="80%",
                                                                            TextAlignment=CPF.Drawing.TextAlignment.Right,
                                                                            FontSize=14,
                                                                            FontFamily="SourceHanSansCN",
                                                                            Foreground="#5e5e5e",
                                                                            Bindings = { { "Text", "useChar", homeVM } },
                                                                            Attacheds = { { Grid.ColumnIndex, 1 } }
                                                                        }
                                                                    },
                                                                    Attacheds = { { Grid.RowIndex, 2 } }
                                                                }
                                                            },
                                                            Attacheds = { { Grid.ColumnIndex, 1 } }
                                                        },
                                                        new Grid
                                                        {
                                                            Height="100%",
                                                            Width = "100%",
                                                            RowDefinitions =
                                                            {
                                                                new RowDefinition { Height = "*" },
                                                                new RowDefinition { Height = "*" },
                                                                new RowDefinition { Height = "*" }
                                                            },
                                                            Children =
                                                            {
                                                                new Grid
                                                                {
                                                                    Height="100%",
                                                                    Width = "100%",
                                                                    ColumnDefinitions =
                                                                    {
                                                                        new ColumnDefinition { Width = "*" },
                                                                        new ColumnDefinition { Width = "*" }
                                                                    },
                                                                    Children =
                                                                    {
                                                                        new TextBlock
                                                                        {
                                                                            FontSize=18,
                                                                            Foreground="#5e5e5e",
                                                                            TextAlignment = CPF.Drawing.TextAlignment.Right,
                                                                            FontFamily="SourceHanSansCN",
                                                                            Text="AI套餐",
                                                                        },
                                                                       
                                                                        new TextBox()
                                                                        {
                                                                            Width="80%",
                                                                            TextAlignment=CPF.Drawing.TextAlignment.Right,
                                                                            FontFamily="SourceHanSansCN",
                                                                            FontSize=14,
                                                                            Foreground="#5e5e5e",
                                                                            Bindings = { { "Text", "aiProduct", homeVM } },
                                                                            Attacheds = { { Grid.ColumnIndex, 1 } }
                                                                        }
                                                                    }
                                                                },
                                                                new Grid
                                                                {
                                                                    Height="100%",
                                                                    Width = "100%",
                                                                    ColumnDefinitions =
                                                                    {
                                                                        new ColumnDefinition { Width = "*" },
                                                                        new ColumnDefinition { Width = "*" }
                                                                    },
                                                                    Children =
                                                                    {
                                                                        new TextBlock
                                                                        {
                                                                            TextAlignment = CPF.Drawing.TextAlignment.Right,
                                                                            FontFamily="SourceHanSansCN",
                                                                            FontSize=18,
                                                                            Foreground="#5e5e5e",
                                                                            Text="今日消耗（Token）",
                                                                        },
                                                                       
                                                                        new TextBox()
                                                                        {
                                                                            Width="80%",
                                                                            TextAlignment=CPF.Drawing.TextAlignment.Right,
                                                                            FontFamily="SourceHanSansCN",
                                                                            FontSize=14,
                                                                            Foreground="#5e5e5e",
                                                                            Bindings = { { "Text", "aiTodayChar", homeVM } },
                                                                            Attacheds = { { Grid.ColumnIndex, 1 } }
                                                                        }
                                                                    },
                                                                    Attacheds = { { Grid.RowIndex, 1 } }
                                                                },
                                                                new Grid
                                                                {
                                                                    Height="100%",
                                                                    Width = "100%",
                                                                    ColumnDefinitions =
                                                                    {
                                                                        new ColumnDefinition { Width = "*" },
                                                                        new ColumnDefinition { Width = "*" }
                                                                    },
                                                                    Children =
                                                                    {
                                                                        new TextBlock
                                                                        {
                                                                            TextAlignment = CPF.Drawing.TextAlignment.Right,
                                                                            FontFamily="SourceHanSansCN",
                                                                            FontSize=18,
                                                                            Foreground="#5e5e5e",
                                                                            Text="剩余(Token)",
                                                                        },
                                                                       
                                                                        new TextBox()
                                                                        {
                                                                            Width="80%",
                                                                            TextAlignment=CPF.Drawing.TextAlignment.Right,
                                                                            FontFamily="SourceHanSansCN",
                                                                            FontSize=14,
                                                                            Foreground="#5e5e5e",
                                                                            Bindings = { { "Text", "aiuseToken", homeVM } },
                                                                            Attacheds = { { Grid.ColumnIndex, 1 } }
                                                                        }
                                                                    },
                                                                    Attacheds = { { Grid.RowIndex, 2 } }
                                                                }
                                                            }
                                                        },
                                                    },
                                                    Attacheds = { { Grid.RowIndex, 1 } }
                                                },
                                            }
                                        },
                                    },
                                    Attacheds = { { Grid.RowIndex, 1 } }
                                },
                            }
                        },
                        new Grid
                        {
                            Height = "100%",
                            Width = "100%",
                            RowDefinitions =
                            {
                                new RowDefinition(){Height="1*" },
                                new RowDefinition(){Height="3*" },
                                new RowDefinition(){Height="1*" }
                            },
                            Children =
                            {
                                new Panel()
                                {
                                    CornerRadius="20",
                                    Background = "url(res://TransApp/Resources/fast/zhanghuxinxi.png) Clamp Fill",
                                    Width="100%",
                                    Height="100%",
                                    Children=
                                    {
                                       new Grid()
                                       {
                                           RowDefinitions=
                                           {
                                             new RowDefinition() { Height = 50 },
                                             new RowDefinition() { Height = "*" }
                                           },
                                           ColumnDefinitions=
                                           {
                                            new ColumnDefinition() { Width =80 },
                                            new ColumnDefinition() { Width = "*" }
                                           },
                                           Children=
                                           {
                                                new Border()
                                                {
                                                    BorderFill = "#fff",
                                                    BorderType = BorderType.BorderStroke,
                                                    BorderStroke = "1",
                                                    IsAntiAlias = true,
                                                    Height = 80,
                                                    Width = 80,
                                                    Background = Color.White,
                                                    CornerRadius = new CornerRadius(40),
                                                    Child = new Panel
                                                    {
                                                        Width = "100%",
                                                        Height = "100%",
                                                        Children =
                                                        {
                                                            new Ellipse
                                                            {
                                                                IsAntiAlias = true,
                                                                Height = 60,
                                                                Width = 60,
                                                                Fill = "url(res://TransApp/Resources/user.jpg) Clamp Fill",
                                                                StrokeFill = null,
                                                                Bindings = { { "Fill", "UserAvatar", homeVM } }
                                                            }
                                                        }
                                                    },
                                                 },
                                                new StackPanel
                                                {
                                                    Orientation=CPF.Controls.Orientation.Horizontal,
                                                    MarginTop = 15,
                                                    Children=
                                                    {
                                                        new Panel()
                                                        {
                                                            Width="Auto",
                                                            Height="25",
                                                            Background="#DBB292",
                                                            CornerRadius = "13",
                                                            Children =
                                                            {
                                                                 new TextBlock
                                                                {
                                                                    MarginLeft = 5,
                                                                    MarginRight = 5,
                                                                    FontSize=14,
                                                                    Foreground="#875940",
                                                                    Text=(string.IsNullOrEmpty(CurrentUserUtil.Instance.CurrentUser.parent))? T.L("MainWindow","主账号"):T.L("MainWindow", "子账号")
                                                                },
                                                            }
                                                        },
                                                        new ElButton
                                                        {
                                                            Content="密码",
                                                            MarginTop=5,
                                                            IconPostion=IconPostion.None,
                                                            FontSize=14,
                                                            MarginLeft=15,
                                                            Foreground="#FFFFFF",
                                                            ToolTip="修改密码",
                                                            Width=14,
                                                            Height=14,
                                                            Background=null,
                                                            BorderFill=null,
                                                            IsAntiAlias=true,
                                                            Commands =
                                                            {
                                                                { "Click", (s,e)=>
                                                                    {
                                                                        var vm = DataContext as MainWindowVM;
                                                                        
                                                                        if (vm == null)
                                                                            return;
                                                                        
                                                                        var changepassWindowVM = new ChangePasswordWindowVM(vm);
                                                                        var changepass = new ChangePasswordWindow()
                                                                        {
                                                                            DataContext = changepassWindowVM,
                                                                            CommandContext = changepassWindowVM,
                                                                         };

                                                                        changepass.ShowDialog();
                                                                    }
                                                                }
                                                            }
                                                        },
                                                         new ElButton
                                                        {
                                                            Content="退出",
                                                            MarginTop=5,
                                                            IconPostion=IconPostion.None,
                                                            FontSize=14,
                                                            MarginLeft=30,
                                                            Foreground="#FFFFFF",
                                                            ToolTip="退出登录",
                                                            Width=14,
                                                            Height=14,
                                                            Background=null,
                                                            BorderFill=null,
                                                            IsAntiAlias=true,
                                                            Commands =
                                                            {
                                                                { "Click", (s,e)=>
                                                                    {
                                                                        Window.Windows.FirstOrDefault(a=>a.GetType()==typeof(MainWindow)).Close();
                                                                    }
                                                                }
                                                            }
                                                        },
                                                    },
                                                    Attacheds = { { Grid.ColumnIndex, 1 }, { Grid.RowIndex, 0 } }
                                                },
                                                new Panel(){Children={new TextBlock(){Foreground="#FFFFFF",FontSize=18,Text=CurrentUserUtil.Instance.CurrentUser.UserName} },MarginLeft=6,MarginTop=5,Attacheds = { { Grid.ColumnIndex, 1 }, { Grid.RowIndex, 2 } }},
                                           }
                                       }
                                    }
                                },
                                new Panel
                                {
                                    MarginTop=20,
                                    MarginBottom=0,
                                    CornerRadius = "10",
                                    Background = "#fff",
                                    Width = "100%",

                                    Children =
                                    {
                                        new Panel()
                                        {
                                            CornerRadius="8",
                                            Background="#fff",
                                            Width="100%",
                                            Height="100%",
                                            Children=
                                            {
                                                new Grid()
                                                {
                                                        Width = "100%",
                                                        Height = "100%",
                                                        RowDefinitions = { new RowDefinition() { Height = 50}, new RowDefinition() { Height = "*" } },
                                                        Children =
                                                        {
                                                            new TextBlock
                                                            {
                                                                MarginTop=30,
                                                                MarginLeft=30,
                                                                FontSize=18,
                                                                Text="公告"
                                                            },
                                                             new Panel
                                                             {
                                                                MarginTop=20,
                                                                CornerRadius="8",
                                                                Width="85%",
                                                                Height="135",
                                                                Attacheds = { { Grid.RowIndex, 1 } }
                                                             },
                                                             new ListBox
                                                             {
                                                                MarginTop=20,
                                                                MarginBottom = 0,
                                                                Width="85%",
                                                                ItemTemplate = typeof(HomeListBoxTemplate),
                                                                Bindings = { { "Items", "Datas", homeVM } },
                                                                Attacheds = { { Grid.RowIndex, 1 } }
                                                             }
                                                        }
                                                 }
                                             }
                                         }
                                      },
                                    Attacheds = { { Grid.RowIndex, 1 }, { Grid.RowSpan, 2 } }
                                   },

                            },
                            Attacheds = { { Grid.ColumnIndex, 1 } }
                        }
                    }
                }
            });
        }

        //快捷入口：主窗口按内容打开对应的设置或购买页
        private StackPanel FastTrack()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, MarginLeft = "Auto", MarginRight = 40 };
            // Each lambda captures its own loop variable, so a click raises FastTrackClick with
            // T.L applied to that button's own name.
            foreach (var name in new[] { "应用设置", "翻译设置", "代理设置", "产品购买" })
            {
                panel.Children.Add(new ElButton
                {
                    Content = name,
                    MarginLeft = 10,
                    IconPostion = IconPostion.None,
                    FontSize = 14,
                    Foreground = "#409eff",
                    Background = null,
                    BorderFill = null,
                    Cursor = "Hand",
                    Commands = { { "Click", (s, e) => OnFastTrackClick(new FastTrackClickEventArgs(T.L("MainWindow", name))) } }
                });
            }
            return panel;
        }

        #region 页面提示
        public void ShowNotity(string msg)
        {
            // The popup and its contents are built only on the first call; later calls replace the
            // message and show it again.
            if (notify == null)
            {
                notify = new Popup()
                {
                    CanActivate = false,
                    Placement = PlacementMode.Padding,
                    MarginBottom = 0,
                    MarginRight = 0,
                    Background = null
                };
                var common = new StackPanel();
                textBlock = new TextBlock()
                {
                    Text = msg,
                };
                common.Children.Add(textBlock);
                common.Children.Add(new TextBlock()
                {
                    Text = "产品购买",
                    FontSize = 16,
                    Cursor = "Hand",
                    Foreground = "#409eff",
                    Commands =
                    {
                        { "MouseDown", (s, e) => { CefHelper.OpenCefPopup("https://www.shop.example/user/price", "CEF Popup"); (e as CPF.RoutedEventArgs).Handled = true; } }
                    }
                });
                notify.Children.Add(new notify
                {
                    Content = common
                });
                // Styles come from whichever window holds keyboard focus, and are skipped when no
                // window does.
                var parent = Window.Windows.FirstOrDefault(a => a.IsKeyboardFocusWithin);
                if (parent != null)
                    notify.LoadStyle(parent);
                notify.LoadStyleFile("res://CPF_ElementUI/icons.css");
            }
            textBlock.Text = msg;
            (notify.Children[0] as notify).Show();
            notify.Show();
        }
        #endregion

        /// <summary>
        /// Looks the panel up again, so this works even when the field is not yet set; clearing
        /// first keeps repeated calls from adding duplicate cards.
        /// </summary>
        internal void reflash()
        {
            appListPanel = FindPresenterByName<WrapPanel>("appListPanel");
            appListPanel.Children.Clear();
            var list = CurrentAppUtil.AppListItem();

            foreach (var item in list)
            {
                AddApp(item);
            }
            // Init is not awaited, so this returns before the figures reload, and the low-amount
            // popup check is not repeated.
            homeVM.Init();
        }
    }
}
