/*
 * Builds a window whose text boxes bind to the view model's app name and browser fields; clicking
 * the button checks Host, then awaits editChat and shows a message only on success.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using System;
using TransApp.Controls;
using TransApp.ViewModel;

namespace TransApp.View
{
    class EditChatWindow : Window
    {
        protected override void InitializeComponent()
        {
            Icon = (Image)"res://TransApp/Resources/head.png";
            LoadStyleFile("res://TransApp/View/MainWindow.css", false);
            LoadStyleFile("res://TransApp/View/MainWindow.light.css", false);
            LoadStyleFile("res://TransApp/Resources/buttons.css");
            LoadStyleFile("res://TransApp/Resources/icons.css");
            CanResize = true;
            Title = "编辑应用";
            Width = 600f;
            Height = 160f;
            Background = null;
            Children.Add(new WindowFrame(this, new Panel
            {
                Width = "100%",
                Height = "100%",
                Children=
                {
                    new StackPanel
                    {
                        MarginLeft=20,
                        MarginTop=4,
                        Height=40f,
                        Orientation=Orientation.Horizontal,
                        Children=
                        {
                            new TextBlock
                            {
                                Text="应用备注"
                            },
                            new ElTextBox
                            {
                                MarginLeft=10f,
                                Placeholder="请修改应用备注",
                                Classes="single,el-textbox",
                                Width=180f,
                                Height=30f,
                                BorderFill="#DCDFE6",
                                BorderThickness="1",
                                BorderType=BorderType.BorderThickness,
                                VScrollBarVisibility=ScrollBarVisibility.Hidden,
                                Bindings=
                                {
                                    {"Text","AppName"}
                                }
                            },
                            new ElButton
                            {
                                Padding=new Thickness(10,0),
                                MarginLeft=20,
                                MarginRight=20,
                                IconPostion=IconPostion.None,
                                Content="修改",
                                Height=30f,
                                Foreground="#303133",
                                FontSize=14f,
                                Commands=
                                {
                                    {"Click", async (s, e) =>
                                    {
                                        var vm = (EditChatVM)CommandContext;
                                        if (vm.UseProxy)
                                        {
                                            if (vm.Host == null)
                                            {
                                                MessageBox.Show("主机不能为空。");
                                                return;
                                            }
                                        }
                                        else
                                            vm.Host = "0.0";
                                        var result=await vm.editChat();
                                        (e as RoutedEventArgs).Handled = true;
                                        if (result)
                                            MessageBox.Show("修改成功。");
                                    }}
                                }
                            }
                        }
                    },
                    //浏览器配置：核心版本、操作系统、用户代理
                    new StackPanel
                    {
                        MarginLeft=20,
                        MarginTop=48,
                        Height=40f,
                        Orientation=Orientation.Horizontal,
                        Children=
                        {
                            new ElTextBox { Placeholder="浏览器版本", Classes="single,el-textbox", Width=100f, Height=30f, Bindings= { {"Text","version"} } },
                            new ElTextBox { Placeholder="操作系统", Classes="single,el-textbox", MarginLeft=10f, Width=100f, Height=30f, Bindings= { {"Text","UserOperatingSystem"} } },
                            new ElTextBox { Placeholder="用户代理", Classes="single,el-textbox", MarginLeft=10f, Width=300f, Height=30f, Bindings= { {"Text","userAgent"} } }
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
        /// <summary>
        /// Without a proxy, Host is overwritten with "0.0" before saving, so any typed host is
        /// dropped.
        /// </summary>
        async void editAppInfo(CPF.CpfObject s, object e)
        {
            var vm = (EditChatVM)this.CommandContext;
            if (vm.UseProxy)
            {
                if (vm.Host == null)
                {
                    MessageBox.Show("主机不能为空。");
                    return;
                }
            }
            else
                vm.Host = "0.0";
            var result = await vm.editChat();
            (e as RoutedEventArgs).Handled = true;
            if (result)
                MessageBox.Show("修改成功。");
        }

    }
}
