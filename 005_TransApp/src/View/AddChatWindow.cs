/*
 * Shows a window where the user picks an app type, edits its remark name, then clicks a button
 * that calls the view model's AddChat command.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using System;
using System.Linq;
using TransApp.Controls;
using TransApp.Utils;
using TransApp.ViewModel;

namespace TransApp.View
{
    class AddChatWindow : CPF.Controls.Window
    {

        /// <summary>
        /// Stays null until a type is picked, which keeps the add button disabled.
        /// </summary>
        [CPF.Controls.RadioButtonGroup("AppRadioGroup")]
        public string AppRadioGroup { get => GetValue<string>(); set => SetValue(value); }

        protected override void InitializeComponent()
        {
            Icon = (Image)"res://TransApp/Resources/head.png";
            LoadStyleFile("res://TransApp/View/MainWindow.light.css", false);
            LoadStyleFile("res://TransApp/Resources/buttons.css");
            LoadStyleFile("res://TransApp/Resources/icons.css");
            CanResize = true;
            Title = "添加账户";
            Width = 600;
            Height = 160;
            Background = null;
            Children.Add(new WindowFrame(this, new CPF.Controls.Panel
            {
                Width = "100%",
                Height = "100%",
                Children =
                {
                    {new TransApp.Controls.ElSelect
                    {
                        MarginTop=4,
                        Placeholder="请选择应用",
                        IsEditable=false,
                        Classes="el-textbox",
                        MarginLeft=17,
                        MarginRight=17,
                        Height=30,
                        Width=160,
                        Items=TransApp.Utils.CurrentAppUtil.AppListItem(false).Select(x=>x.AppType.ToString()).ToArray(),
                        Bindings=
                        {
                            {"SelectedValue","AppRadioGroup",this,CPF.BindingMode.TwoWay},
                            {"IsEnabled","IsGroup",(object)null,CPF.BindingMode.OneWay}
                        },
                        Commands={
                             { "SelectionChanged", (s, e) => {
                                 var v = DataContext as AddChatWindowVM;
                                 var parsedE = (enumAppType)Enum.Parse(typeof(enumAppType), AppRadioGroup);
                                 v.AppType=parsedE;
                                 v.AppName=parsedE.ToString();
                                }
                            }
                        },
                    }
                    },{
                        new CPF.Controls.StackPanel{
                            MarginLeft=20,
                            MarginTop=44,
                            Height=40,
                            Orientation=CPF.Controls.Orientation.Horizontal,
                             Children ={
                                new TextBlock{Text="应用备注"},
                                new ElTextBox
                                {
                                    MarginLeft=10,
                                    Classes="single,el-textbox",
                                    Width=180,
                                    Height=30,
                                    Bindings=
                                    {
                                        {"Text","AppName",(Func<UIElement,UIElement>)null,CPF.BindingMode.TwoWay}
                                    }
                                },
                                new ElButton
                                {Padding=new Thickness(10,0),
                                MarginTop=4,
                                MarginLeft=20,
                                MarginRight=20,
                                    Classes ="primary",
                                   IconPostion =TransApp.Controls.IconPostion.None,
                                    Content ="添加账户",
                                    Height=30,
                                    Foreground= "#303133",
                                    FontSize=14,
                                    Bindings=
                                    {
                                      {"IsEnabled","AppRadioGroup",this,CPF.BindingMode.OneWay,(string e)=> e!=null},
                                      {"Content","AppRadioGroup",this,CPF.BindingMode.OneWay,(string e)=> T.L(this,"添加")+" "+e+" "+T.L(this,"账户")},
                                      {"Tag","AppRadioGroup",this,CPF.BindingMode.OneWay}
                                    },
                                    Commands={
                                    {"Click", "AddChat", (Func<UIElement,UIElement>)null, new object[]{CommandParameter.EventArgs,CommandParameter.EventSender}}
                                    }
                                },
                             }
                        }
                    }
                }
            }));
        }
        protected override void OnInitialized()
        {
            base.OnInitialized();
            var v = (AddChatWindowVM)CommandContext;
            // Going false then true makes the value change even when it was already true.
            v.poxyPanel = false;
            v.poxyPanel = true;
            this.InitCultureOnLoaded();
        }
    }
}
