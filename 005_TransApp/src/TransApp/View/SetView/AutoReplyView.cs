/*
 * Shows the auto-reply settings bound to an AutoReplyVM resolved from IocUtil. The switch edits
 * UseAutoReply two-way, and the label turns it into on/off text.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using CPF.Shapes;
using TransApp.Controls;
using TransApp.Core.Utils;
using TransApp.ViewModel;

namespace TransApp.View
{
    class AutoReplyView : Control
    {
        AutoReplyVM autoReplyVM = IocUtil.Instance.Resolve<AutoReplyVM>();

        protected override void InitializeComponent()
        {
            Width = "100%";
            Height = "100%";
            Background = null;
            Children.Add(new Grid
            {
                Width = "100%",
                Height = "100%",
                RowDefinitions =
                {
                    new RowDefinition { Height = 40f },
                    new RowDefinition { Height = 60f },
                    new RowDefinition { Height = "*" },
                },
                Children =
                {
                    new StackPanel{
                        MarginLeft=4,
                        MarginTop=4,
                        Height = 40,
                        Orientation=Orientation.Horizontal,
                        Children={
                            new TextBlock{ Text="自动回复--"},
                            new TextBlock{ Foreground="#F56C6C",Bindings={
                                {"Text","UseAutoReply",autoReplyVM,BindingMode.OneWay,(bool e)=>e?"已开启":"未开启"}
                            }, Text="未开启"},
                            new ElSwitch(){ MarginLeft=40, Bindings={
                                {"IsChecked","UseAutoReply",autoReplyVM,BindingMode.TwoWay }
                            }}
                        },
                        Attacheds={ { Grid.RowIndex, 0 } }
                    },
                    new TextBlock{Text="注：开启监控群消息后，如果命中\n自动回复，会对发送人打开一对一\n聊天框后，在自动发送回复内容。", Attacheds={ { Grid.RowIndex, 1 } }},
                    new ScrollViewer
                    {
                        VerticalOffset=80,
                        Width = "100%",
                        Height = "100%",
                        HorizontalScrollBarVisibility=ScrollBarVisibility.Hidden,
                        VerticalScrollBarVisibility=ScrollBarVisibility.Visible,
                        Content=new StackPanel{MarginTop=4,Width = "100%",
                            Children={
                                new ListBox{ 
                                    ItemTemplate = typeof(AutoReplyListBoxItemTemplate),
                                    Height="Auto",
                                    Width = "100%",
                                    Bindings={
                                        {"Items","Datas",autoReplyVM}
                                    },
                                    CommandContext=autoReplyVM},
                                new ElButton(){ MarginTop=4, MarginLeft=20,MarginRight=20, Classes="primary",IconPostion=IconPostion.None,Content="添加自动回复", Height=30,Foreground="#303133", FontSize=14 ,Commands={
                                        {"Click","OnClick",autoReplyVM}
                                    }},
                                new Panel(){ Height=60 }
                            }
                        },
                        Attacheds={ { Grid.RowIndex, 2 } }
                    },
                }
            });
        }
    }
}
