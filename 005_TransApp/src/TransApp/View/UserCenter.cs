/*
 * Builds the user-center screen in code: a header showing the current account and its balances,
 * over tabs for translation history, sub-accounts and quick replies. Each tab binds its filters
 * two-way to one UserCenterVM, and its query buttons call that view model to refill the bound
 * grids.
 */
using CPF.Controls;
using CPF.Shapes;
using CPF.Drawing;
using CPF;
using CPF.Styling;
using TransApp.Utils;
using TransApp.Controls;
using System;
using System.Linq;
using TranslateHistory = TransApp.ViewModel.UserCenterTranslateHistoryItemVM;
using UserProfile = TransApp.SupabaseClient.Models.UserProfilesModel;
using QuickReply = TransApp.SupabaseClient.Models.QuickReplyModel;
using TransApp.SupabaseClient;
using TransApp.ViewModel;

namespace TransApp.View
{
    class UserCenter : CPF.Controls.Control
    {
        private static string L(string text) => T.L("UserCenter", text);
        /// <summary>
        /// The header's account type, user name and balances are read from CurrentUserUtil.Instance
        /// once, when the view is built. Only the avatar is bound, so it is the only header item
        /// that updates afterwards.
        /// </summary>
        protected async override void InitializeComponent()
        {
            Width = "100%";
            Height = "100%";
            Background = null;
            var userCenterVM = new UserCenterVM();
            this.Children.Add(new Panel()
            {
                Width = "100%",
                Height = "100%",
                PresenterFor = this,
                DataContext = userCenterVM,
                CommandContext = userCenterVM,
                Children =
                {
                    new Grid()
                    {
                        Width="100%",
                        Height="100%",
                        RowDefinitions=
                        {
                            new RowDefinition(){ Height=230},
                            new RowDefinition(){ Height="*"}},
                        Children=
                        {
                            new Grid()
                            {
                                Background="#11998E",
                                Width="100%",
                                Height="100%",
                                ColumnDefinitions=
                                {
                                    new ColumnDefinition(){ Width=420},
                                    new ColumnDefinition(){ Width="*"},
                                    new ColumnDefinition(){ Width=360}
                                },
                                Children=
                                {
                                    new Panel()
                                    {
                                        MarginLeft=24,
                                        Width="100%",
                                        Height="100%",
                                        Children=
                                        {
                                            new Border()
                                            {
                                                MarginLeft = 30,
                                               BorderFill="#fff",
                                                BorderType=BorderType.BorderStroke,
                                                BorderStroke="1",
                                                IsAntiAlias=true,
                                                Height=80,
                                                Width=80,
                                                Background=Color.White,
                                                CornerRadius=new CornerRadius(40),
                                               Child=new Panel()
                                               {
                                                   Width="100%",
                                                   Height="100%",
                                                   Children=
                                                   {
                                                       new Ellipse()
                                                       {
                                                           IsAntiAlias=true,
                                                           Height=60,
                                                           Width=60,
                                                           Fill="url(res://TransApp/Resources/user.jpg) Clamp Fill",
                                                           StrokeFill=null,
                                                           Bindings=
                                                           {
                                                               {nameof(Ellipse.Fill),nameof(CurrentUserUtil.Instance.UserAvatar),CurrentUserUtil.Instance}
                                                           }
                                                       }
                                                   }
                                               }
                                            },
                                            new StackPanel()
                                            {
                                                MarginLeft=64,
                                                Width="100%",
                                                Children=
                                                {
                                                    new Panel()
                                                    {
                                                        Width="Auto",
                                                        Height="25",
                                                        Background="#DBB292",
                                                        CornerRadius="13",
                                                        Children=
                                                        {
                                                            new TextBlock()
                                                            {
                                                                MarginLeft=5,
                                                                MarginRight=5,
                                                                FontSize=14,
                                                                Foreground="#875940",
                                                                Text=string.IsNullOrEmpty(CurrentUserUtil.Instance.CurrentUser.parent)?L("主账号"):L("子账号")
                                                            }
                                                        }
                                                    },
                                                    new TextBlock()
                                                    {
                                                        Foreground="#FFFFFF",
                                                        FontSize=18,
                                                        Text=L("登录账户：")+CurrentUserUtil.Instance.CurrentUser.UserName
                                                    },
                                                    new TextBlock()
                                                    {
                                                        MarginTop=6,
                                                        Foreground="#CFF8F1",
                                                        FontSize=13,
                                                        Text=L("会员状态：会员已过期")
                                                    },
                                                    new TextBlock()
                                                    {
                                                        MarginTop=4,
                                                        Foreground="#BDEEE6",
                                                        FontSize=12,
                                                        Text=L("免费用户（字符包月过期）")
                                                    }
                                                }
                                            }
                                        }
                                    },
                                    new Panel()
                                    {
                                        Width="100%",
                                        Height="100%",
                                        MarginTop=26,
                                        Children=
                                        {
                                            new Border()
                                            {
                                                MarginTop=0,
                                                Width=460,
                                                Height=76,
                                                CornerRadius="10",
                                                Background="#FFFFFF1F",
                                                BorderFill="#FFFFFF33",
                                                BorderType=BorderType.BorderStroke,
                                                BorderStroke="1",
                                                Child=new Grid()
                                                {
                                                    Width="100%",
                                                    Height="100%",
                                                    ColumnDefinitions=
                                                    {
                                                        new ColumnDefinition(){Width="*"},
                                                        new ColumnDefinition(){Width=130}
                                                    },
                                                    Children=
                                                    {
                                                        new StackPanel()
                                                        {
                                                            MarginLeft=16,
                                                            MarginTop=10,
                                                            Children=
                                                            {
                                                                new TextBlock()
                                                                {
                                                                    MarginLeft=0,
                                                                    Foreground="#FFFFFF",
                                                                    FontSize=16,
                                                                    Text=L("自动分配子账户字符")
                                                                },
                                                                new TextBlock()
                                                                {
                                                                    MarginLeft=0,
                                                                    MarginTop=4,
                                                                    Foreground="#DFFCF7",
                                                                    FontSize=12,
                                                                    Text=L("字符额度低于10000将自动分配至50000")
                                                                }
                                                            }
                                                        },
                                                        new StackPanel()
                                                        {
                                                            Orientation=Orientation.Horizontal,
                                                            MarginTop=18,
                                                            MarginLeft=8,
                                                            Attacheds={{Grid.ColumnIndex,1}},
                                                            Children=
                                                            {
                                                                new TextBlock()
                                                                {
                                                                    MarginRight=10,
                                                                    Foreground="#E8FFFB",
                                                                    FontSize=14,
                                                                    Text=L("开启"),
                                                                    VerticalAlignment=VerticalAlignment.Center
                                                                },
                                                                new ElSwitch()
                                                                {
                                                                    IsChecked=true
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            },
                                              new StackPanel()
                                              {
                                                  Orientation=Orientation.Horizontal,
                                                  MarginTop=92,
                                                  Children=
                                                  {
                                                      new Border()
                                                      {
                                                          Width=220,
                                                          Height=76,
                                                          CornerRadius="10",
                                                          Background="#FFFFFF1F",
                                                          BorderFill="#FFFFFF33",
                                                          BorderType=BorderType.BorderStroke,
                                                          BorderStroke="1",
                                                          Child=new StackPanel()
                                                          {
                                                              MarginLeft=16,
                                                              MarginTop=10,
                                                              Children=
                                                              {
                                                                  new TextBlock()
                                                                  {
                                                                      Foreground="#E8FFFB",
                                                                      FontSize=12,
                                                                      Text=L("AI翻译剩余token")
                                                                  },
                                                                  new TextBlock()
                                                                  {
                                                                      MarginTop=6,
                                                                      Foreground="#FFFFFF",
                                                                      FontSize=20,
                                                                      Text=CurrentUserUtil.Instance.AiChar.ToString()+L("个")
                                                                  }
                                                              }
                                                          }
                                                      },
                                                      new Border()
                                                      {
                                                          MarginLeft=20,
                                                          Width=220,
                                                          Height=76,
                                                          CornerRadius="10",
                                                          Background="#FFFFFF1F",
                                                          BorderFill="#FFFFFF33",
                                                          BorderType=BorderType.BorderStroke,
                                                          BorderStroke="1",
                                                          Child=new StackPanel()
                                                          {
                                                              MarginLeft=16,
                                                              MarginTop=10,
                                                              Children=
                                                              {
                                                                  new TextBlock()
                                                                  {
                                                                      Foreground="#E8FFFB",
                                                                      FontSize=12,
                                                                      Text=L("机器翻译剩余字符")
                                                                  },
                                                                  new TextBlock()
                                                                  {
                                                                      MarginTop=6,
                                                                      Foreground="#FFFFFF",
                                                                      FontSize=20,
                                                                       Text=CurrentUserUtil.Instance.AvailableChar.ToString()+L("个")
                                                                  }
                                                              }
                                                          }
                                                      }
                                                  }
                                              }
                                        },
                                        Attacheds=
                                        {
                                            {Grid.ColumnIndex,1}
                                        }
                                    },
                                    new StackPanel()
                                    {
                                        Orientation=Orientation.Horizontal,
                                        MarginRight=14,
                                        Children=
                                        {
                                             new ElButton()
                                             {
                                                Content=L("编辑个人信息"),
                                                Width=120,
                                                Height=40,
                                                MarginLeft=14,
                                                Background="#FFFFFF",
                                                BorderFill="#FFFFFF33",
                                                CornerRadius="8",
                                                Visibility=CPF.Visibility.Hidden,
                                                 Commands=
                                                 {
                                                     {"Click",(s,e)=>
                                                     {
                                                         new EditProfileWindow().ShowDialog();
                                                     }}
                                                 },
                                                Triggers=
                                                {
                                                    new Trigger()
                                                    {
                                                        Property="IsMouseOver",
                                                        PropertyConditions=a=>(bool)a,
                                                        Setters=
                                                        {
                                                            {"Background","#FFFFFF1F"},
                                                        }
                                                    },
                                                    new Trigger()
                                                    {
                                                    Property="IsMouseOver",
                                                        PropertyConditions=a=>(bool)a,
                                                        Setters=
                                                        {
                                                            {"Foreground","#FFFFFF"},
                                                        }
                                                    }
                                                }
                                            },
                                            new ElButton()
                                            {
                                                MarginLeft=14,
                                                Content=L("修改密码"),
                                                Width=110,
                                                Height=40,
                                                Background="#FFFFFF",
                                                BorderFill="#FFFFFF33",
                                                CornerRadius="8",
                                                Commands=
                                                {
                                                    {"Click",(s,e)=>
                                                    {
                                                        if(this.DataContext is not MainWindowVM mwm)
                                                            return;
                                                        var lmw=new ChangePasswordWindowVM(mwm);
                                                        new ChangePasswordWindow()
                                                        {
                                                            DataContext=lmw,
                                                             CommandContext=lmw,
                                                        }.ShowDialog();
                                                    }}
                                                },
                                                Triggers=
                                                {
                                                    new Trigger()
                                                    {
                                                        Property="IsMouseOver",
                                                        PropertyConditions=a=>(bool)a,
                                                        Setters=
                                                        {
                                                            {"Background","#FFFFFF1F"},
                                                        }
                                                    },
                                                    new Trigger()
                                                    {
                                                    Property="IsMouseOver",
                                                        PropertyConditions=a=>(bool)a,
                                                        Setters=
                                                        {
                                                            {"Foreground","#FFFFFF"},
                                                        }
                                                    }
                                                }
                                            },
                                            new ElButton()
                                            {
                                                MarginLeft=14,
                                                Content=L("退出登录"),
                                                Height=40,
                                                Width=120,
                                                Background="#FFFFFF",
                                                BorderFill="#FFFFFF33",
                                                CornerRadius="8",
                                                Commands=
                                                {
                                                    {"Click",(s,e)=>
                                                    {
                                                        Window.Windows.FirstOrDefault(a=>a.Type==typeof(MainWindow)).Close();
                                                    }}
                                                },
                                                 Triggers=
                                                {
                                                    new Trigger()
                                                    {
                                                        Property="IsMouseOver",
                                                        PropertyConditions=a=>(bool)a,
                                                        Setters=
                                                        {
                                                            {"Background","#FFFFFF1F"},
                                                        }
                                                    },
                                                    new Trigger()
                                                    {
                                                    Property="IsMouseOver",
                                                        PropertyConditions=a=>(bool)a,
                                                        Setters=
                                                        {
                                                            {"Foreground","#FFFFFF"},
                                                        }
                                                    }
                                                }
                                            }
                                        },
                                        Attacheds=
                                        {
                                            {Grid.ColumnIndex,2}
                                        }
                                    }
                                }
                            },
                            new TabControl()
                            {
                                Height="100%",
                                Width="100%",
                                MarginTop=0,
                                MarginLeft=0,
                                TabStripPlacement=CPF.Controls.Dock.Top,
                                Items=
                                {
                                     new TabItem()
                                     {
                                         Header = L("本地历史消息"),
                                         Content=new Panel()
                                         {
                                             Width="100%",
                                             Height="100%",
                                             Background="#F6F7FB",
                                             Attacheds={{Grid.RowIndex,2}},
                                             Children=
                                             {
                                                 new Panel()
                                                 {
                                                     Width=520,
                                                     MarginLeft=19,
                                                     MarginTop=15,
                                                     Classes="oneLine",
                                                     IsGroup=true,
                                                     Children=
                                                     {
                                                         new TextBlock()
                                                         {
                                                             Classes="label",
                                                             MarginLeft =7,
                                                             Text=L("应用名称：")
                                                         },
                                                         new ElTextBox()
                                                         {
                                                             Placeholder=L("请输入应用名称"),
                                                             Classes="single,el-textbox",
                                                             MarginLeft=72,
                                                             Height=30,
                                                             Width=150,
                                                             Bindings=
                                                             {
                                                                 {nameof(TextBox.Text),nameof(userCenterVM.QueryAppName),null,BindingMode.TwoWay}
                                                             }
                                                         },
                                                         new CheckBox()
                                                         {
                                                             Content=L("成功"),
                                                             MarginLeft=232,
                                                             MarginTop=6,
                                                             PresenterFor=this,
                                                             IsChecked=true,
                                                             Cursor="Hand",
                                                             Bindings=
                                                             {
                                                                 {nameof(CheckBox.IsChecked),nameof(userCenterVM.QuerySuccess),null,BindingMode.TwoWay}
                                                             }
                                                         },
                                                         new CheckBox()
                                                         {
                                                             Content=L("失败"),
                                                             MarginLeft=300,
                                                             MarginTop=6,
                                                             PresenterFor=this,
                                                             IsChecked=true,
                                                             Cursor="Hand",
                                                             Bindings=
                                                             {
                                                                 {nameof(CheckBox.IsChecked),nameof(userCenterVM.QueryFailure),null,BindingMode.TwoWay}
                                                             }
                                                         },
                                                         new ElButton()
                                                         {
                                                             MarginLeft=400,
                                                             Classes="primary",
                                                             Commands=
                                                             {
                                                                 {"Click",(s,e)=>
                                                                 {
                                                                     userCenterVM.QueryTranslateHistory();
                                                                 }}
                                                             },
                                                             Height=26,
                                                             Width=60,
                                                             Content=L("查询")
                                                         }
                                                     },
                                                     Height=38
                                                 },
                                                  new Border()
                                                 {
                                                     Width="100%",
                                                     MarginBottom=0,
                                                     MarginTop=53,
                                                     Child=new DataGrid()
                                                     {
                                                         AlternationCount = 2,
                                                         Bindings=
                                                         {
                                                             {nameof(DataGrid.Items),nameof(userCenterVM.TranslateHistoryItems)}
                                                         },
                                                         Columns=
                                                         {
                                                             new DataGridTextColumn()
                                                             {
                                                                 Header=L("应用类型"),
                                                                 Binding=new DataGridBinding(nameof(TranslateHistory.AppType)),
                                                                 Width="*"
                                                             },
                                                             new DataGridTextColumn()
                                                             {
                                                                 Header=L("应用名称"),
                                                                 Binding=new DataGridBinding(nameof(TranslateHistory.AppName)),
                                                                 Width="*"
                                                             },
                                                             new DataGridTextColumn()
                                                             {    
                                                                  Header=L("客户"),
                                                                 Binding=new DataGridBinding(nameof(TranslateHistory.CustomerName)),
                                                                 Width="*"
                                                             },
                                                             new DataGridTextColumn()
                                                             {
                                                                  Header=L("翻译路由"),
                                                                 Binding=new DataGridBinding(nameof(TranslateHistory.TranslationRoute)),
                                                                 Width="*"
                                                             },
                                                              new DataGridTextColumn()
                                                             {
                                                                  Header=L("原文"),
                                                                 Binding=new DataGridBinding(nameof(TranslateHistory.OriginalText)),
                                                                 Width="*"
                                                             },
                                                              new DataGridTextColumn()
                                                             {
                                                                  Header=L("译文"),
                                                                 Binding=new DataGridBinding(nameof(TranslateHistory.TranslatedText)),
                                                                 Width="*"
                                                             },   new DataGridTextColumn()
                                                             {
                                                                  Header=L("字符数"),
                                                                 Binding=new DataGridBinding(nameof(TranslateHistory.SourceCharCount)),
                                                                 Width="*"
                                                             },
                                                              new DataGridTextColumn()
                                                             {
                                                                  Header="Tokens",
                                                                 Binding=new DataGridBinding(nameof(TranslateHistory.Tokens)),
                                                                 Width="*"
                                                             },
                                                              new DataGridTextColumn()
                                                             {
                                                                  Header=L("耗时（毫秒）"),
                                                                 Binding=new DataGridBinding(nameof(TranslateHistory.ElapsedMilliseconds)),
                                                                 Width="*"
                                                             },
                                                               new DataGridTextColumn()
                                                             {
                                                                  Header=L("创建时间"),
                                                                 Binding=new DataGridBinding(nameof(TranslateHistory.createdAt)),
                                                                 Width="*"
                                                             },
                                                               new DataGridTextColumn()
                                                             {
                                                                  Header=L("是否成功"),
                                                                 Binding=new DataGridBinding(nameof(TranslateHistory.Succeeded)),
                                                                 Width="*"
                                                             }
                                                         },
                                                         MarginBottom=15,
                                                         MarginTop=8,
                                                         MarginRight=2,
                                                         MarginLeft=2
                                                     },
                                                     ShadowColor="#00000033",
                                                     ShadowBlur=10,
                                                     Classes="widget"
                                                 }
                                             }
                                         }
                                     },
                                            new TabItem()
                                            {
                                                Header = L("子账户"),
                                                Content=new Panel()
                                                {
                                                    Width="100%",
                                                    Height="100%",
                                                    Background="#F6F7FB",
                                                    Attacheds={{Grid.RowIndex,2}},
                                                    Children=
                                                    {
                                                        new Grid()
                                                        {
                                                            Width="100%",
                                                            Height=38,
                                                            MarginTop=12,
                                                            ColumnDefinitions=
                                                            {
                                                                new ColumnDefinition()
                                                                { Width="*" },
                                                                new ColumnDefinition()
                                                                {
                                                                    Width=210
                                                                }
                                                            },
                                                            Children=
                                                            {
                                                                new Panel()
                                                                {
                                                                    Width="100%",
                                                                    Height="100%",
                                                                    Children=
                                                                    {
                                                                        new ElButton()
                                                                        {
                                                                            MarginLeft=19,
                                                                            Classes="primary",
                                                                             Commands=
                                                                             {
                                                                                 {"Click",(s,e)=>
                                                                                 {
                                                                                      var lcs=new CreateSubAccountWindowVM(userCenterVM);
                                                                                      new CreateSubAccountWindow()
                                                                                      {
                                                                                          DataContext=lcs,
                                                                                          CommandContext=lcs,
                                                                                      }.ShowDialog();
                                                                                 }}
                                                                             },
                                                                             Height=30,
                                                                             Width=95,
                                                                             Content=L("新建子账号")
                                                                        },
                                                                        new ElButton()
                                                                        {
                                                                            MarginLeft=122,
                                                                            Classes="primary",
                                                                             Commands=
                                                                             {
                                                                                 {"Click",(s,e)=>
                                                                                 {
                                                                                      var lcs=new BatchCreateSubAccountWindowVM(userCenterVM);
                                                                                      new BatchCreateSubAccountWindow()
                                                                                      {
                                                                                          DataContext=lcs,
                                                                                          CommandContext=lcs,
                                                                                      }.ShowDialog();
                                                                                 }}
                                                                             },
                                                                             Height=30,
                                                                             Width=85,
                                                                             Content=L("批量创建")
                                                                        },
                                                                        new ElButton()
                                                                        {
                                                                            MarginLeft=235,
                                                                           Classes="primary",
                                                                           Commands=
                                                                           {
                                                                               {"Click",(s,e)=>
                                                                               {
                                                                                    userCenterVM.UserProfilesByParentId(CurrentUserUtil.Instance.CurrentUser.userId);
                                                                               }}
                                                                           },
                                                                           Height=26,
                                                                           Width=60,
                                                                           Content=L("查询")
                                                                        }
                                                                    },
                                                                    Attacheds={{Grid.ColumnIndex,0}}
                                                                }
                                                            }
                                                        },
                                                        new Border()
                                                        {
                                                            Width="100%",
                                                            MarginBottom=0,
                                                            MarginTop=60,
                                                            Child=new DataGrid()
                                                            {
                                                                AlternationCount=2,
                                                                Bindings=
                                                                {
                                                                    {nameof(DataGrid.Items),nameof(userCenterVM.UserProfiles)}
                                                                },
                                                                Columns=
                                                                {
                                                                    new DataGridTextColumn()
                                                                    {
                                                                        Header=L("子账户名称"),
                                                                        Binding=new DataGridBinding(nameof(UserProfile.userName)),
                                                                        Width="*"
                                                                    },
                                                                    new DataGridTextColumn()
                                                                    {
                                                                        Header=L("可用字符"),
                                                                        Binding=new DataGridBinding(nameof(UserProfile.available_characters)),
                                                                        Width="*"
                                                                    },
                                                                    new DataGridTextColumn()
                                                                    {
                                                                        Header=L("已用字符"),
                                                                        Binding=new DataGridBinding(nameof(UserProfile.used_characters)),
                                                                        Width="*"
                                                                    },
                                                                    new DataGridTextColumn()
                                                                    {
                                                                        Header=L("可用TOKEN"),
                                                                        Binding=new DataGridBinding(nameof(UserProfile.available_token)),
                                                                        Width="*"
                                                                    },
                                                                      new DataGridTextColumn()
                                                                    {
                                                                        Header=L("已用TOKEN"),
                                                                        Binding=new DataGridBinding(nameof(UserProfile.used_token)),
                                                                        Width="*"
                                                                    },
                                                                    new DataGridTextColumn()
                                                                    {
                                                                        Header=L("创建时间"),
                                                                        Binding=new DataGridBinding(nameof(UserProfile.created_at)),
                                                                        Width="*"
                                                                    },
                                                                    new DataGridTextColumn()
                                                                    {
                                                                        Header=L("是否启用"),
                                                                        Binding=new DataGridBinding(nameof(UserProfile.Client_isOnline)),
                                                                        Width="*"
                                                                    },
                                                                     new DataGridTemplateColumn()
                                                                    {
                                                                        Header=L("操作"),
                                                                        Width=180,
                                                                        CellTemplate=typeof(UserSubAccountOperationCellTemplate)
                                                                    }
                                                                },
                                                                MarginBottom=15,
                                                                MarginTop=10,
                                                                MarginRight=1,
                                                                MarginLeft=0
                                                            },
                                                            ShadowColor="#00000033",
                                                            ShadowBlur=10,
                                                            Classes="widget"
                                                        },
                                                         new PageControl()
                                                         {
                                                             MarginLeft=5,
                                                              MarginBottom=3,
                                                         }
                                                    }
                                                }
                                            },
                                                new TabItem()
                                                {
                                                     Header = L("快捷回复"),
                                                     Content=new Panel()
                                                     {
                                                         Width="100%",
                                                         Height="100%",
                                                         Background="#F6F7FB",
                                                         Attacheds={{Grid.RowIndex,2}},
                                                         Children=
                                                         {
                                                             new Panel()
                                                             {
                                                                 Width=690,
                                                                 MarginLeft=19,
                                                                 MarginTop=15,
                                                                 Classes="oneLine",
                                                                 IsGroup=true,
                                                                 Children=
                                                                 {
                                                                     new TextBlock()
                                                                     {
                                                                         Classes="label",
                                                                         MarginLeft =7,
                                                                         Text=L("标题：")
                                                                     },
                                                                     new ElTextBox()
                                                                     {
                                                                         Placeholder=L("请输入标题"),
                                                                         Classes="single,el-textbox",
                                                                         MarginLeft=52,
                                                                         Height=30,
                                                                         Width=140,
                                                                         Bindings=
                                                                         {
                                                                             {nameof(TextBox.Text),nameof(userCenterVM.QueryQuickReplyName),null,BindingMode.TwoWay}
                                                                         }
                                                                     },
                                                                     new TextBlock()
                                                                     {
                                                                         Classes="label",
                                                                         MarginLeft =205,
                                                                         Text=L("标签：")
                                                                     },
                                                                     new ElTextBox()
                                                                     {
                                                                         Placeholder=L("请输入标签"),
                                                                         Classes="single,el-textbox",
                                                                         MarginLeft=250,
                                                                         Height=30,
                                                                         Width=140,
                                                                         Bindings=
                                                                         {
                                                                             {nameof(TextBox.Text),nameof(userCenterVM.QueryQuickReplyLabel),null,BindingMode.TwoWay}
                                                                         }
                                                                     },
                                                                     new CheckBox()
                                                                     {
                                                                         Content=L("公用模板"),
                                                                         MarginLeft=405,
                                                                         MarginTop=6,
                                                                         PresenterFor=this,
                                                                         Cursor="Hand",
                                                                         Bindings=
                                                                         {
                                                                             {nameof(CheckBox.IsChecked),nameof(userCenterVM.QueryQuickReplyIsPublic),null,BindingMode.TwoWay}
                                                                         }
                                                                     },
                                                                     new ElButton()
                                                                     {
                                                                         MarginLeft=505,
                                                                         Classes="primary",
                                                                         Commands=
                                                                         {
                                                                             {"Click",(s,e)=>
                                                                             {
                                                                                 userCenterVM.QueryQuickReplyList();
                                                                             }}
                                                                         },
                                                                         Height=26,
                                                                         Width=60,
                                                                         Content=L("查询")
                                                                     },
                                                                     new ElButton()
                                                                     {
                                                                         MarginLeft=580,
                                                                         Classes="primary",
                                                                         Commands=
                                                                         {
                                                                             {"Click",(s,e)=>
                                                                             {
                                                                                     var lcs=new QuickReplyEditWindowVM(userCenterVM,null);
                                                                                      new QuickReplyEditWindow()
                                                                                      {
                                                                                          DataContext=lcs,
                                                                                          CommandContext=lcs,
                                                                                      }.ShowDialog();
                                                                             }}
                                                                         },
                                                                         Height=26,
                                                                         Width=70,
                                                                         Content=L("新增")
                                                                     }
                                                                 },
                                                                 Height=38
                                                             },
                                                              new Border()
                                                             {
                                                                 Width="100%",
                                                                 MarginBottom=0,
                                                                 MarginTop=53,
                                                                 Child=new DataGrid()
                                                                 {
                                                                     AlternationCount=2,
                                                                     Bindings=
                                                                     {
                                                                         {nameof(DataGrid.Items),nameof(userCenterVM.QuickReplyItems)}
                                                                     },
                                                                     Columns=
                                                                     {
                                                                         new DataGridTextColumn()
                                                                         {
                                                                             Header=L("标题"),
                                                                             Binding=new DataGridBinding(nameof(QuickReply.name)),
                                                                             Width="*"
                                                                         },
                                                                         new DataGridTextColumn()
                                                                         {
                                                                             Header=L("标签"),
                                                                             Binding=new DataGridBinding(nameof(QuickReply.label)),
                                                                             Width="*"
                                                                         },
                                                                         new DataGridTextColumn()
                                                                         {
                                                                             Header=L("类型"),
                                                                             Binding=new DataGridBinding(nameof(QuickReply.type)),
                                                                             Width=80,
                                                                         },
                                                                         new DataGridTextColumn()
                                                                         {
                                                                              Header=L("内容"),
                                                                             Binding=new DataGridBinding(nameof(QuickReply.content)),
                                                                             Width="2*"
                                                                         },
                                                                              new DataGridTextColumn()
                                                                         {
                                                                              Header=L("公用模板"),
                                                                             Binding=new DataGridBinding(nameof(QuickReply.is_public)),
                                                                             Width=90
                                                                         },
                                                                          new DataGridTextColumn()
                                                                         {
                                                                              Header=L("创建时间"),
                                                                             Binding=new DataGridBinding(nameof(QuickReply.created_at)),
                                                                             Width="*"
                                                                         },
                                                                          new DataGridTemplateColumn()
                                                                         {
                                                                              Header=L("操作"),
                                                                             Width=120,
                                                                             CellTemplate=typeof(UserQuickReplyOperationCellTemplate)
                                                                         }
                                                                     },
                                                                     MarginBottom=15,
                                                                     MarginTop=8,
                                                                     MarginRight=2,
                                                                     MarginLeft=2
                                                                 },
                                                                 ShadowColor="#00000033",
                                                                 ShadowBlur=10,
                                                                 Classes="widget"
                                                             },
                                                         }
                                                     }
                                                }
                                            },
                                Attacheds={{Grid.RowIndex,1}}
                            }
                        }
                    }
                }
            });
        }
        protected async override void OnInitialized()
        {
            base.OnInitialized();
        }
    }

}
