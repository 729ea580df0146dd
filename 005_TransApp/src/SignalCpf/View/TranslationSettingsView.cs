/*
 * Shows translation settings for either the current contact or the whole app, with each control
 * bound two-way to a TranslationSettingsVM resolved from the IoC container. Two radio buttons set
 * UseUserConfig and UseGlobelConfig, which decide which section is visible. When SendLangTarget
 * changes on the DataContext, the new value goes to the private or global settings depending on
 * HasCurrentUserConfig.
 */
using System;
using CPF;
using CPF.Controls;
using CPF.Drawing;
using TransApp.Controls;
using TransApp.View;
using TransApp.ViewModel;

namespace TransApp.View
{
    class TranslationSettingsView : Control
    {
        public bool UseUserConfig
        {
            get { return GetValue<bool>();  }
            set { SetValue(value); }
        }
        /// <summary>
        /// Defaults to true so the global section is visible before any radio button is clicked.
        /// </summary>
        [PropertyMetadata(true)]
        public bool UseGlobelConfig
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }
        protected override void InitializeComponent()
        {
            Width = "100%";
            Height = "100%";
            Background = null;

            var settingsGlobel = Core.Utils.IocUtil.Instance.Resolve<TranslationSettingsVM>();
            var settingsPrivate = Core.Utils.IocUtil.Instance.Resolve<TranslationSettingsVM>();
            settingsGlobel.InitGlobel(DataContext as BaseAppVM);
            Action<string> updateSendLangTarget = (propertyName) =>
            {
                if (propertyName == "SendLangTarget")
                {
                    BaseAppVM t = DataContext as BaseAppVM;

                    if (t.HasCurrentUserConfig)
                    {
                        settingsPrivate.SendLangTarget = t.SendLangTarget;
                    }else{
                        settingsGlobel.SendLangTarget = t.SendLangTarget;
                    }
                }
            };
            if (DataContext is BaseAppVM) (DataContext as BaseAppVM).PropertyChanged += (s, e) =>
            {
                updateSendLangTarget(e.PropertyName);
            };
            Commands.Add(nameof(DataContext), (s, e) =>
            {
                settingsGlobel.InitGlobel(DataContext as BaseAppVM);
                if (DataContext is BaseAppVM) (DataContext as BaseAppVM).PropertyChanged += (a, b) =>
                {
                    updateSendLangTarget(b.PropertyName);
                };
            });
            var grid = new Grid
            {
                Width = "100%",
                Height = "100%",
                RowDefinitions =
                {
                    new RowDefinition { Height = "50" },
                    new RowDefinition { Height = "*" }
                },
                Children =
                {
                    new StackPanel()
                    {
                        Orientation = Orientation.Horizontal,
                        Children =
                        {
                            new RadioButton()
                            {
                                Content="当前联系人",
                                GroupName = "翻译设置",
                                Commands =
                                {
                                    {
                                        nameof(RadioButton.IsChecked),
                                        (s, e) =>
                                        {
                                            var evt = e as CPFPropertyChangedEventArgs;
                                            if (evt!=null && (bool)evt.NewValue)
                                            {
                                                BaseAppVM t = DataContext as BaseAppVM;
                                                if (t!=null)
                                                {
                                                    var contact = t.CurrentContact;

                                                    if(contact!=null){
                                                        settingsPrivate.Init(t.ID, contact,t);
                                                    }
                                                }
                                                UseGlobelConfig= false;
                                                UseUserConfig = true;
                                            }
                                        }
                                    }
                                },
                                Bindings = {
                                    { nameof(Visibility), nameof(DataContext), this, BindingMode.OneWay, (object b) => b == null ? Visibility.Hidden : Visibility.Visible },
                                    new Binding(nameof(RadioButton.IsChecked), nameof(BaseAppVM.HasCurrentUserConfig), null, BindingMode.OneWay)
                                }
                            },
                            new RadioButton()
                            {
                                IsChecked=true,
                                Content="全局联系人",
                                GroupName = "翻译设置",
                                Commands =
                                {
                                    {
                                        nameof(RadioButton.IsChecked),
                                        (s, e) =>
                                        {
                                            var evt = e as CPFPropertyChangedEventArgs;
                                            if (evt!=null && (bool)evt.NewValue)
                                            {
                                                BaseAppVM t = DataContext as BaseAppVM;
                                                if (t!=null)
                                                {
                                                   settingsGlobel.InitGlobel(t);
                                                }
                                                UseUserConfig = false;
                                                UseGlobelConfig= true;
                                            }
                                        }
                                    }
                                },
                                Bindings = {
                                    { nameof(Visibility), nameof(BaseAppVM.HasCurrentUserConfig), null, BindingMode.OneWay, (bool b) => b ? Visibility.Hidden : Visibility.Visible },
                                    { nameof(RadioButton.IsChecked), nameof(BaseAppVM.HasCurrentUserConfig), null, BindingMode.OneWay, (bool b) => !b }
                                }
                            }
                        },
                        Classes = "el-radio-group"
                    }.Attach(Grid.RowIndex, 0),
                    new ScrollViewer()
                    {
                        VerticalOffset=80,
                        Width="100%",
                        Height="100%",
                        HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        Content=new StackPanel()
                        {
                            MarginTop=0,
                            Width="100%",
                            Children= {
                                new StackPanel()
                                {
                                    Width="100%",
                                    Children= {
                                        //为号码定制翻译
                                        new StackPanel()
                                        {
                                            Width="100%",
                                            Children= {
                                                 new StackPanel()
                                                 {
                                                     MarginLeft=4,
                                                     Width="100%",
                                                     Orientation= Orientation.Horizontal,
                                                     Children= {
                                                        new TextBlock()
                                                        {
                                                            MarginLeft=4,
                                                            Bindings=
                                                            {
                                                                new Binding(nameof(TextBlock.Text),$"{nameof(BaseAppVM.CurrentContact)}")
                                                            },
                                                            Commands = {
                                                                {
                                                                    nameof(TextBlock.Text),
                                                                    (s,e) =>
                                                                    {
                                                                        var t = DataContext as BaseAppVM;
                                                                        var c =  t?.CurrentContact;
                                                                        if(t != null && c != null)
                                                                        {
                                                                            settingsPrivate.Init(t.ID,c,t);
                                                                            settingsGlobel.InitGlobel(DataContext as BaseAppVM);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        },
                                                        new TextBlock()
                                                        {
                                                            Text="的翻译设置",
                                                            Height=20,
                                                            MarginLeft=4,
                                                            MarginTop=4
                                                        },
                                                     },
                                                 },
                                                 new ElButton()
                                                 {
                                                     Content="删除翻译设置",
                                                     MarginTop = 4,
                                                     MarginLeft = 20,
                                                     MarginRight = 20,
                                                     Height = 30,
                                                     Foreground="#303133",
                                                     IconPostion = IconPostion.None,
                                                     FontSize = 14,
                                                     Commands = {
                                                        {"Click",(s, e) => {
                                                            var t = DataContext as BaseAppVM;
                                                            settingsPrivate.DeleteTranslateSetting(t.ID,t.CurrentContact);

                                                            var x = t.CurrentContact;
                                                            t.CurrentContact=default;
                                                            t.CurrentContact=x;
                                                            t.SendLangTarget=settingsGlobel.SendLangTarget;
                                                            t.TranslateSend=settingsGlobel.TranslateSend;
                                                            t.Placeholder();
                                                        }}
                                                     }
                                                 },
                                                 new Border()
                                                 {
                                                    BorderFill="#DCDFE6",
                                                    MarginTop=4,
                                                    MarginLeft=4,
                                                    MarginRight=4,
                                                    Height=120,
                                                    Child=new StackPanel()
                                                    {
                                                        Width="100%",
                                                        Height="100%",
                                                        Children ={
                                                            new TextBlock()
                                                            {
                                                                Text="对方语言⇓",
                                                                Height=20,
                                                                MarginLeft=4,
                                                                MarginTop=4
                                                            },
                                                            new ElSelect()
                                                            {
                                                                IsEditable = true,
                                                                Width = "96%",
                                                                Classes = "el-textbox",
                                                                Items = Globals.Instance.GetLangCodeWithAuto(),
                                                                MarginLeft = 4,
                                                                MarginRight=4,
                                                                Height=30,
                                                                Bindings={
                                                                    {"SelectedValue","Lang",settingsPrivate,null,null,null,null,null,BindingMode.TwoWay},


                                                                }
                                                            },
                                                            new TextBlock()
                                                            {
                                                                Text="接收信息翻译为⇓显示",
                                                                Height=20,
                                                                MarginLeft=4,
                                                                MarginTop=4
                                                            },
                                                            new ElSelect()
                                                            {
                                                                IsEditable = true ,
                                                                Width = "96%",
                                                                Classes = "el-textbox",
                                                                Items = Globals.Instance.GetLangCode(),
                                                                MarginLeft = 4,
                                                                MarginRight=4,
                                                                 Height=30,
                                                                Bindings={
                                                                    {"SelectedValue","LangTarget",settingsPrivate,null,null,null,null,null,BindingMode.TwoWay},

                                                                }
                                                            },
                                                        },
                                                    },
                                                 },
                                                new TextBlock()
                                                 {
                                                     Text="输入内容翻译为⇓发送",
                                                     Height=20,
                                                     MarginLeft=4,
                                                     MarginTop=10
                                                 },
                                                 new ElSelect()
                                                 {
                                                     IsEditable = true,
                                                     Width = "96%",
                                                     Classes = "el-textbox",
                                                     Items = Globals.Instance.GetLangCode(),
                                                     MarginLeft = 4,
                                                     MarginRight=4,
                                                      Height=30,
                                                     Bindings={
                                                         {"SelectedValue","SendLangTarget",settingsPrivate,null,null,null,null,null,BindingMode.TwoWay},

                                                     }
                                                 },
                                                 new StackPanel()
                                                 {
                                                     MarginLeft=4,
                                                     MarginTop=4,
                                                     Height=40,
                                                     Orientation= Orientation.Horizontal,
                                                     Children= {
                                                        new TextBlock()
                                                        {
                                                            Text="接收消息自动翻译",
                                                        },
                                                        new ElSwitch()
                                                        {
                                                           MarginLeft=4,
                                                           Bindings={
                                                               {"IsChecked","AutoTranslateReceive",settingsPrivate,null,null,null,null,null,BindingMode.TwoWay}
                                                           }
                                                        }
                                                     },
                                                 },
                                                 new StackPanel()
                                                 {
                                                     MarginLeft=4,
                                                     MarginTop=4,
                                                     Height=40,
                                                     Orientation= Orientation.Horizontal,
                                                     Children= {
                                                        new TextBlock()
                                                        {
                                                            Text="发送消息自动翻译",
                                                        },
                                                        new ElSwitch()
                                                        {
                                                           MarginLeft=4,
                                                           Bindings={
                                                               {"IsChecked","TranslateSend",settingsPrivate,null,null,null,null,null,BindingMode.TwoWay}
                                                           }
                                                        }
                                                     },
                                                 },
                                                 new StackPanel()
                                                 {
                                                     MarginLeft=4,
                                                     MarginTop=4,
                                                     Height=30,
                                                     Orientation= Orientation.Horizontal,
                                                     Children= {
                                                        new TextBlock()
                                                        {
                                                            Text="开启回翻",
                                                        },
                                                        new ElSwitch()
                                                        {
                                                            MarginLeft=4,
                                                            ToolTip="打开回翻，发送消息将隐藏原文显示译文，切换好友刷新消息列表才生效",
                                                           Bindings={
                                                               {"IsChecked","TranslateBack",settingsPrivate,null,null,null,null,null,BindingMode.TwoWay}
                                                           }
                                                        }
                                                     },
                                                 },
                                                 new StackPanel()
                                                 {
                                                     MarginLeft=4,
                                                     MarginTop=4,
                                                     Height=40,
                                                     Orientation= Orientation.Horizontal,
                                                     Children= {
                                                        new TextBlock()
                                                        {
                                                            Text="群消息自动翻译",
                                                        },
                                                        new ElSwitch()
                                                        {
                                                           MarginLeft=4,
                                                           Bindings={
                                                               {"IsChecked","AutoTranslateGroupReceive",settingsPrivate,null,null,null,null,null,BindingMode.TwoWay}
                                                           }
                                                        }
                                                     },
                                                 },
                                                 new StackPanel()
                                                 {
                                                     MarginLeft=4,
                                                     MarginTop=4,
                                                     Height=40,
                                                     Orientation= Orientation.Horizontal,
                                                     Children= {
                                                        new TextBlock()
                                                        {
                                                            Text="登录前自动翻译历史消息",
                                                        },
                                                        new ElSwitch()
                                                        {
                                                           MarginLeft=4,
                                                           Bindings={
                                                               {"IsChecked","TranslateHistory",settingsPrivate,null,null,null,null,null,BindingMode.TwoWay}
                                                           }
                                                        }
                                                     },
                                                 },
                                                 new StackPanel()
                                                 {
                                                     MarginLeft=4,
                                                     MarginTop=4,
                                                     Height=40,
                                                     Orientation= Orientation.Horizontal,
                                                     Children= {
                                                        new TextBlock()
                                                        {
                                                            Text="发送时自动拦截中文",
                                                        },
                                                        new ElSwitch()
                                                        {
                                                           MarginLeft=4,
                                                           Bindings={
                                                               {"IsChecked","SendInterceptChinese",settingsPrivate,null,null,null,null,null,BindingMode.TwoWay}
                                                           }
                                                        }
                                                     },
                                                 },
                                            },
                                            Bindings={
                                                { nameof(Visibility), nameof(BaseAppVM.HasCurrentUserConfig), null, BindingMode.OneWay, (bool b) => !b ? Visibility.Collapsed : Visibility.Visible },
                                            }
                                        },
                                        //当前联系人没有私有配置
                                        new WrapPanel()
                                        {
                                            Width="100%",
                                            Children= {
                                                new TextBlock()
                                                {
                                                    Text="未找到"
                                                },
                                                new TextBlock()
                                                {
                                                    Bindings=
                                                    {
                                                        new Binding(nameof(TextBlock.Text),$"{nameof(BaseAppVM.CurrentContact)}")
                                                    }
                                                },
                                                new TextBlock()
                                                {
                                                    Text="个性化翻译"
                                                },
                                                new TextBlock()
                                                {
                                                    Text="将使用当前应用的全局翻译设置"
                                                },
                                                new TextBlock()
                                                {
                                                    Text="请切换"
                                                },
                                                new TextBlock()
                                                {
                                                    Text="全局联系人",
                                                    FontStyle = FontStyles.Italic,
                                                },
                                                new Label()
                                                {
                                                    Text = "查看详情",
                                                },
                                                new ElButton()
                                                {
                                                    Content="新建个性化翻译",
                                                    MarginTop = 4,
                                                    MarginLeft = 20,
                                                    MarginRight = 20,
                                                    Height = 30,
                                                     Foreground="#303133",
                                                    IconPostion = IconPostion.None,
                                                    FontSize = 14,
                                                    Commands = {
                                                        {"Click",(s, e) => {
                                                            var t = DataContext as BaseAppVM;
                                                            if(t != null)
                                                            {
                                                                settingsPrivate.GetTranslateSetting(t.ID,t.CurrentContact);
                                                                settingsPrivate.Create(t.ID,t.CurrentContact);
                                                                //刷新
                                                                var x = t.CurrentContact;
                                                                t.CurrentContact=default;
                                                                t.CurrentContact=x;
                                                            }
                                                        }}
                                                    }
                                                },
                                                new TextBlock()
                                                {
                                                    Text="你也可以为",
                                                    FontStyle = FontStyles.Italic,
                                                },
                                                new TextBlock()
                                                {
                                                    Bindings=
                                                    {
                                                        new Binding(nameof(TextBlock.Text),$"{nameof(BaseAppVM.CurrentContact)}")
                                                    }
                                                },
                                                new TextBlock()
                                                {
                                                    Text="创建个性化翻译设置"
                                                },


                                            },
                                            Bindings={
                                                { nameof(Visibility), nameof(BaseAppVM.HasCurrentUserNoneConfig), null, BindingMode.OneWay, (bool b) => !b ? Visibility.Collapsed : Visibility.Visible },
                                            }

                                        },
                                        new StackPanel()
                                        {
                                            Background = Color.AntiqueWhite,
                                            Width="100%",
                                            Children= {
                                                new TextBlock()
                                                {
                                                    Text="未选中联系人",
                                                    Height=20,
                                                    MarginLeft=4,
                                                    MarginTop=4
                                                },
                                            },
                                            Bindings={
                                                { nameof(Visibility), nameof(BaseAppVM.CurrentContact), null, BindingMode.OneWay, (string c) => !string.IsNullOrEmpty(c) ? Visibility.Collapsed : Visibility.Visible },
                                            }
                                        }
                                    },
                                    Bindings={
                                        { nameof(Visibility), nameof(UseUserConfig), this, BindingMode.OneWay, (bool p) => p ? Visibility.Visible : Visibility.Collapsed },
                                    }
                                },
                                 //全局翻译配置
                                  new StackPanel()
                                  {
                                      Width="100%",
                                      Children={
                                          new TextBlock()
                                          {
                                              Text="*应用全局翻译设置",
                                              Height=20,
                                              MarginLeft=4,
                                              MarginTop=4
                                          },
                                          new Border()
                                         {
                                            BorderFill="#DCDFE6",
                                            MarginLeft=4,
                                            MarginRight=4,
                                            Height=120,
                                            Child=new StackPanel()
                                            {
                                                Width="100%",
                                                Height="100%",
                                                Children ={
                                                    new TextBlock()
                                                    {
                                                        Text="对方语言⇓",
                                                        Height=20,
                                                        MarginLeft=4,
                                                        MarginTop=4
                                                    },
                                                    new ElSelect()
                                                    {
                                                        IsEditable = true,
                                                        Width = "96%",
                                                        Classes = "el-textbox",
                                                        Items = Globals.Instance.GetLangCodeWithAuto(),
                                                        MarginLeft = 4,
                                                        MarginRight=4,
                                                        Height=30,
                                                        Bindings={
                                                            {"SelectedValue","Lang",settingsGlobel,null,null,null,null,null,BindingMode.TwoWay},
                                                        }
                                                    },
                                                    new TextBlock()
                                                    {
                                                        Text="接收信息翻译为⇓显示",
                                                        Height=20,
                                                        MarginLeft=4,
                                                        MarginTop=4
                                                    },
                                                    new ElSelect()
                                                    {
                                                        IsEditable = true ,
                                                        Width = "96%",
                                                        Classes = "el-textbox",
                                                        Items = Globals.Instance.GetLangCode(),
                                                        MarginLeft = 4,
                                                        MarginRight=4,
                                                         Height=30,
                                                        Bindings={
                                                            {"SelectedValue","LangTarget",settingsGlobel,null,null,null,null,null,BindingMode.TwoWay},

                                                        }
                                                    },
                                                },
                                            },
                                         },
                                         new TextBlock()
                                         {
                                             Text="输入内容翻译为⇓发送",
                                             Height=20,
                                             MarginLeft=4,
                                             MarginTop=10
                                         },
                                         new ElSelect()
                                         {
                                             IsEditable = true,
                                             Width = "96%",
                                             Classes = "el-textbox",
                                             Items = Globals.Instance.GetLangCode(),
                                             MarginLeft = 4,
                                             MarginRight=4,
                                              Height=30,
                                             Bindings={
                                                 {"SelectedValue","SendLangTarget",settingsGlobel,null,null,null,null,null,BindingMode.TwoWay},

                                             }
                                         },
                                         new StackPanel()
                                         {
                                             MarginLeft=4,
                                             MarginTop=4,
                                             Height=40,
                                             Orientation= Orientation.Horizontal,
                                             Children= {
                                                new TextBlock()
                                                {
                                                    Text="接收消息自动翻译",
                                                },
                                                new ElSwitch()
                                                {
                                                   MarginLeft=4,
                                                   Bindings={
                                                       {"IsChecked","AutoTranslateReceive",settingsGlobel,null,null,null,null,null,BindingMode.TwoWay}
                                                   }
                                                }
                                             },
                                         },
                                         new StackPanel()
                                         {
                                             MarginLeft=4,
                                             MarginTop=4,
                                             Height=40,
                                             Orientation= Orientation.Horizontal,
                                             Children= {
                                                new TextBlock()
                                                {
                                                    Text="发送消息自动翻译",
                                                },
                                                new ElSwitch()
                                                {
                                                   MarginLeft=4,
                                                   Bindings={
                                                       {"IsChecked","TranslateSend",settingsGlobel,null,null,null,null,null,BindingMode.TwoWay}
                                                   }
                                                }
                                             },
                                         },
                                         new StackPanel()
                                         {
                                             MarginLeft=4,
                                             MarginTop=4,
                                             Height=30,
                                             Orientation= Orientation.Horizontal,
                                             Children= {
                                                new TextBlock()
                                                {
                                                    Text="开启回翻",
                                                },
                                                new ElSwitch()
                                                {
                                                    MarginLeft=4,
                                                    ToolTip="打开回翻，发送消息将隐藏原文显示译文",
                                                   Bindings={
                                                       {"IsChecked","TranslateBack",settingsGlobel,null,null,null,null,null,BindingMode.TwoWay}
                                                   }
                                                }
                                             },
                                         },
                                        new StackPanel()
                                         {
                                             MarginLeft=4,
                                             MarginTop=4,
                                             Height=40,
                                             Orientation= Orientation.Horizontal,
                                             Children= {
                                                new TextBlock()
                                                {
                                                    Text="群消息自动翻译",
                                                },
                                                new ElSwitch()
                                                {
                                                   MarginLeft=4,
                                                   Bindings={
                                                       {"IsChecked","AutoTranslateGroupReceive",settingsGlobel,null,null,null,null,null,BindingMode.TwoWay}
                                                   }
                                                }
                                             },
                                         },
                                         new StackPanel()
                                         {
                                             MarginLeft=4,
                                             MarginTop=4,
                                             Height=40,
                                             Orientation= Orientation.Horizontal,
                                             Children= {
                                                new TextBlock()
                                                {
                                                    Text="登录前自动翻译历史消息",
                                                },
                                                new ElSwitch()
                                                {
                                                   MarginLeft=4,
                                                   Bindings={
                                                       {"IsChecked","TranslateHistory",settingsGlobel,null,null,null,null,null,BindingMode.TwoWay}
                                                   }
                                                }
                                             },
                                         },
                                         new StackPanel()
                                         {
                                             MarginLeft=4,
                                             MarginTop=4,
                                             Height=40,
                                             Orientation= Orientation.Horizontal,
                                             Children= {
                                                new TextBlock()
                                                {
                                                    Text="发送时自动拦截中文",
                                                },
                                                new ElSwitch()
                                                {
                                                   MarginLeft=4,
                                                   Bindings={
                                                       {"IsChecked","SendInterceptChinese",settingsGlobel,null,null,null,null,null,BindingMode.TwoWay}
                                                   }
                                                }
                                             },
                                         },
                                      },
                                      Bindings={
                                          { nameof(Visibility), nameof(UseGlobelConfig), this, BindingMode.OneWay, (bool p) => p ? Visibility.Visible : Visibility.Collapsed },
                                      }
                                  },
                             new Border()
                            {
                                BorderFill="#DCDFE6",
                                MarginLeft=4,
                                MarginRight=4,
                                 Height=1,
                            },
                             new StackPanel()
                             {
                                 MarginLeft=4,
                                 MarginTop=4,
                                 Height=40,
                                 Orientation= Orientation.Horizontal,
                                 Children= {
                                    new TextBlock()
                                    {
                                        Text="确认后发送",
                                    },
                                    new ElSwitch()
                                    {
                                       MarginLeft=4,
                                       Bindings={
                                           {"IsChecked","SendAfterConfirmation",settingsGlobel,null,null,null,null,null,BindingMode.TwoWay}
                                       }
                                    }
                                 },
                             },
                             new Panel()
                             {
                                 Width="100%",
                                 Children={
                                      new Border()
                                      {
                                         BorderFill="#DCDFE6",
                                         MarginLeft=4,
                                         MarginRight=4,
                                         Height=1,
                                      },
                                      new TextBlock() { Text="翻译字体样式"}
                                }
                             },
                            new TextBlock() { Text="字体颜色" ,MarginLeft=4},
                             new StackPanel()
                             {
                                 Classes="el-radio-group-color",
                                 Orientation = Orientation.Horizontal,
                                 Children={
                                     new RadioButton()
                                     {
                                         MarginLeft=4,
                                         Content = "绿色",
                                         GroupName = "gcolor",
                                         Background = "#67C23A",
                                         Commands = {
                                            { nameof(RadioButton.IsChecked),(s, e) => OnFontColorChange(settingsGlobel, e, "#67C23A") }
                                        },
                                        Bindings = {
                                         {
                                             nameof(RadioButton.IsChecked),
                                             nameof(TranslationSettingsVM.FontColorGreen),
                                             settingsGlobel,
                                             null,
                                             null,
                                             null,
                                             null,
                                             null,
                                             BindingMode.OneWay
                                         }
                                     }
                                     },
                                     new RadioButton()
                                     {
                                         MarginLeft=4,
                                         Content = "红色",
                                         GroupName = "gcolor",
                                         Background = "#F56C6C",
                                         Commands = {
                                            { nameof(RadioButton.IsChecked),(s, e) => OnFontColorChange(settingsGlobel, e, "#F56C6C") }
                                        },
                                        Bindings = {
                                         {
                                             nameof(RadioButton.IsChecked),
                                             nameof(TranslationSettingsVM.FontColorRed),
                                             settingsGlobel,
                                             null,
                                             null,
                                             null,
                                             null,
                                             null,
                                             BindingMode.OneWay
                                         }
                                     }
                                     },
                                      new RadioButton()
                                     {
                                         MarginLeft=4,
                                         Content = "黄色",
                                         GroupName = "gcolor",
                                         Background = "#E6A23C",
                                         Commands = {
                                            { nameof(RadioButton.IsChecked),(s, e) => OnFontColorChange(settingsGlobel, e, "#E6A23C") }
                                        },
                                        Bindings = {
                                         {
                                             nameof(RadioButton.IsChecked),
                                             nameof(TranslationSettingsVM.FontColorYellow),
                                             settingsGlobel,
                                             null,
                                             null,
                                             null,
                                             null,
                                             null,
                                             BindingMode.OneWay
                                         }
                                     }
                                     },
                                     new RadioButton()
                                     {
                                         MarginLeft=4,
                                         Content = "灰色",
                                         GroupName = "gcolor",
                                         Background = "#909399",
                                        Commands = {
                                            { nameof(RadioButton.IsChecked),(s, e) => OnFontColorChange(settingsGlobel, e, "#909399") }
                                        },
                                        Bindings = {
                                         {
                                             nameof(RadioButton.IsChecked),
                                             nameof(TranslationSettingsVM.FontColorGray),
                                             settingsGlobel,
                                             null,
                                             null,
                                             null,
                                             null,
                                             null,
                                             BindingMode.OneWay
                                         }
                                     }
                                     }
                                 }
                             },
                             new TextBlock() { Text="字体尺寸",MarginLeft=4 },
                             new Panel()
                             {
                                 Width = "100%",
                                 Height = 80,
                                 Children={
                                     new RadioButton()
                                     {
                                         MarginLeft=5,
                                         MarginTop=0,
                                         Classes="el-radio",
                                         Content = "小",
                                         GroupName = "gsize",
                                         Commands = {
                                            { nameof(RadioButton.IsChecked),(s, e) => OnFontSizeChange(settingsGlobel, e, 13) }
                                        },
                                         Bindings = {
                                         {
                                             nameof(RadioButton.IsChecked),
                                             nameof(TranslationSettingsVM.FontSizeSmall),
                                             settingsGlobel,
                                             null,
                                             null,
                                             null,
                                             null,
                                             null,
                                             BindingMode.OneWay
                                         }
                                     }
                                     },
                                    new RadioButton()
                                     {
                                         IsChecked=true,
                                         MarginTop=0,
                                         MarginLeft=45,
                                         Classes="el-radio",
                                         Content = "中",
                                         GroupName = "gsize",
                                         Commands = {
                                            { nameof(RadioButton.IsChecked),(s, e) => OnFontSizeChange(settingsGlobel, e, 14) }
                                        },
                                        Bindings = {
                                         {
                                             nameof(RadioButton.IsChecked),
                                             nameof(TranslationSettingsVM.FontSizeMedium),
                                             settingsGlobel,
                                             null,
                                             null,
                                             null,
                                             null,
                                             null,
                                             BindingMode.OneWay
                                         }
                                     }
                                     },
                                    new RadioButton()
                                     {
                                         MarginTop=0,
                                         MarginLeft=85,
                                         Classes="el-radio",
                                         Content = "大",
                                         GroupName = "gsize",
                                         Commands = {
                                            { nameof(RadioButton.IsChecked),(s, e) => OnFontSizeChange(settingsGlobel, e, 18) }
                                        },
                                        Bindings = {
                                         {
                                             nameof(RadioButton.IsChecked),
                                             nameof(TranslationSettingsVM.FontSizeLarge),
                                             settingsGlobel,
                                             null,
                                             null,
                                             null,
                                             null,
                                             null,
                                             BindingMode.OneWay
                                         }
                                     }
                                     },
                                     new RadioButton()
                                     {
                                         MarginTop=0,
                                         MarginLeft=125,
                                         Classes="el-radio",
                                         Content = "极大",
                                         GroupName = "gsize",
                                         Commands = {
                                            { nameof(RadioButton.IsChecked),(s, e) => OnFontSizeChange(settingsGlobel, e, 20) }
                                        },
                                        Bindings = {
                                         {
                                             nameof(RadioButton.IsChecked),
                                             nameof(TranslationSettingsVM.FontSizeExtralarge),
                                             settingsGlobel,
                                             null,
                                             null,
                                             null,
                                             null,
                                             null,
                                             BindingMode.OneWay
                                         }
                                     }
                                     }
                                 }
                             }
                        }
                        }
                    }.Attach(Grid.RowIndex, 1)
            }
            };
            Children.Add(grid);
        }

        protected override async void OnInitialized()
        {
            base.OnInitialized();
            T.InitCultureOnLoaded(this);
        }
        public void OnFontSizeChange(TranslationSettingsVM s, object e, int fontSize)
        {
            if (e != null)
            {
                var evt = e as CPFPropertyChangedEventArgs;
                // Unchecking the previous radio button in the group also raises this event with
                // false, so only the newly checked button sets the size.
                if (evt != null && evt != null && (bool)evt.NewValue)
                {
                    s.FontSize = fontSize;
                }
            }

        }
        public void OnFontColorChange(TranslationSettingsVM s, object e, string fontColor)
        {
            var evt = e as CPFPropertyChangedEventArgs;
            if (evt != null && (bool)evt.NewValue)
            {
                s.FontColor = fontColor;
            }
        }
    }
}
