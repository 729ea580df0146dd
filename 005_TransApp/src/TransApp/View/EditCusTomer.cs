/*
 * Builds a window for editing one customer. Its text boxes, radio buttons and combo boxes bind to
 * properties of customerModel, whose setter also sets the resolved view model's SelectedValue.
 * Save awaits the view model's edit result, then shows success and closes, or asks for the phone
 * number to be checked.
 */
using System;
using System.Threading.Tasks;
using static TransApp.Core.Utils.IocUtil;
using TransApp.ViewModel;
using CPF.Controls;
namespace TransApp.View
{
    internal class EditCusTomer:CPF.Controls.Window
    {
        /// <summary>
        /// The view model comes from the IoC container; both the edit call and the selected
        /// customer go through it.
        /// </summary>
        CustomerCenterVM vm = Instance.Resolve<CustomerCenterVM>();
        public CusTomerModelVM? customerModel
        {
            get => (CusTomerModelVM)GetValue();
            set
            {
                this.SetValue(value);
                vm.SelectedValue = value;
            }
        }
        [RadioButtonGroup("Gender", true)]
        public string? Gender
        {
            get => (string)this.GetValue()!;
            set => this.SetValue(value);
        }

        public async Task<bool> editCustomer()
        {
            EditCusTomer editCusTomer = new EditCusTomer();
            editCusTomer.DataContext = vm;
            editCusTomer.CommandContext = vm;
            return await vm.editCustomer("1");
        }
        protected override async void InitializeComponent()
        {
            LoadStyleFile("res://TransApp/View/CustomerCenter.css");
            Width = "50%";
            Height = "50%";
            Background = null;
            Title = "修改信息";
            Children.Add(new WindowFrame(this, new Panel()
            {
                Width="100%",
                Height="100%",
                BorderFill="#DCDFE6",
                BorderThickness=1,
                BorderType=BorderType.BorderThickness,
                [Grid.ColumnIndex]=1,
                [Grid.RowIndex]=1,
                Children =
                {
                    new Panel()
                    {
                        Children =
                        {
                            //客户姓名
                            new Panel()
                            {
                                MarginLeft = 19,
                                MarginTop=19,
                                Height = 38,
                                Width = 245,
                                Classes = "oneLine",
                                IsGroup = true,
                                Children = {
                                    new TextBlock() { Classes = "label", MarginLeft = 7, Text = "客户姓名" },
                                    new TextBox()
                                    {
                                        Height = 30, Classes = "singleLine,textBox" ,Width=158,MarginRight=8,
                                        Bindings = {
                                            { nameof(TextBox.Text), nameof(CusTomerModelVM.Name), customerModel }
                                        }
                                    }
                                }
                            },
                            //备注名
                            new Panel()
                            {
                                MarginBottom=356,
                                MarginLeft=300,
                                MarginTop=19,
                                Height = 38,
                                Width = 245,
                                Classes = "oneLine",
                                IsGroup = true,
                                Children = {
                                    new TextBlock() { Classes = "label", MarginLeft = 7, Text = "备注名" },
                                    new TextBox()
                                    {
                                        Height = 30, Classes = "singleLine,textBox" ,Width=158,MarginRight=8,
                                        Bindings = {
                                            { nameof(TextBox.Text), nameof(CusTomerModelVM.reamkeName), customerModel }
                                        }
                                    }
                                }
                            },
                            //电话号码
                            new Panel()
                            {
                                MarginBottom=356,
                                MarginLeft=600,
                                MarginTop=19,
                                Height = 38,
                                Width = 245,
                                Classes = "oneLine",
                                IsGroup = true,
                                Children = {
                                    new TextBlock() { Classes = "label", MarginLeft = 7, Text = "电话号码" },
                                    new TextBox()
                                    {
                                        Height = 30, Classes = "singleLine,textBox" ,Width=158,MarginRight=8,
                                        Bindings = {
                                            { nameof(TextBox.Text), nameof(CusTomerModelVM.PhoneNumber), customerModel }
                                        }
                                    }
                                }
                            },
                            //国家
                            new Panel()
                            {
                                MarginBottom=356,
                                MarginLeft=19,
                                MarginTop=57,
                                Height = 38,
                                Width = 245,
                                Classes = "oneLine",
                                IsGroup = true,
                                Children = {
                                    new TextBlock() { Classes = "label", MarginLeft = 7, Text = "国家" },
                                    new TextBox()
                                    {
                                        Height = 30, Classes = "singleLine,textBox" ,Width=158,MarginRight=8,
                                        Bindings = {
                                            { nameof(TextBox.Text), nameof(CusTomerModelVM.country), customerModel }
                                        }
                                    }
                                }
                            },
                            //性别
                            new Panel()
                            {
                                MarginLeft=300,
                                MarginTop=57,
                                Height = 38,
                                Width = 245,
                                Classes = "oneLine",
                                IsGroup = true,
                                Children = {
                                    new TextBlock() { Classes = "label", MarginLeft = 7, Text = "性别" },
                                    new RadioButton(){MarginLeft=100,Content="男",GroupName="Gender",
                                        Bindings={
                                            { nameof(RadioButton.IsChecked), nameof(CusTomerModelVM.mIsChecked), customerModel }
                                        }
                                    },
                                     new RadioButton(){MarginLeft=167,Content="女",GroupName="Gender",
                                        Bindings={
                                            { nameof(RadioButton.IsChecked), nameof(CusTomerModelVM.IsChecked), customerModel }
                                        }
                                    }
                                }
                            },
                            //客户等级
                            new Panel()
                            {
                                MarginBottom=356,
                                MarginLeft=19,
                                MarginTop=95,
                                Height = 38,
                                Width = 245,
                                Classes = "oneLine",
                                IsGroup = true,
                                Children =
                                {
                                    new TextBlock() { Classes = "label", MarginLeft = 7, Text="客户等级" },
                                    new ComboBox()
                                    {
                                        Height=29,
                                        Width=158,
                                        MarginRight=8,
                                        Items = { "一般", "重要","核心" },
                                        Bindings={
                                            { "SelectedValue", nameof(CusTomerModelVM.grade), customerModel }
                                        }
                                    }
                                }
                            },
                            //订单阶段
                            new Panel()
                            {
                                MarginBottom=356,
                                MarginLeft=300,
                                MarginTop=95,
                                Height = 38,
                                Width = 245,
                                Classes = "oneLine",
                                IsGroup = true,
                                Children =
                                {
                                    new TextBlock() { Classes = "label", MarginLeft = 7, Text="订单阶段" },
                                    new ComboBox()
                                    {
                                        Height=29,
                                        Width=158,
                                        MarginRight=8,
                                       Items = { "已预约", "已下单", "已付款","已发货" },
                                         Bindings={
                                            { "SelectedValue", nameof(CusTomerModelVM.orderStage), customerModel }
                                        }
                                    }
                                }
                            },
                            //销售阶段
                            new Panel()
                            {
                                MarginBottom=356,
                                MarginLeft=600,
                                MarginTop=95,
                                Height = 38,
                                Width = 245,
                                Classes = "oneLine",
                                IsGroup = true,
                                Children =
                                {
                                    new TextBlock() { Classes = "label", MarginLeft = 7, Text="销售阶段" },
                                    new ComboBox()
                                    {
                                        Height=29,
                                        Width=158,
                                        MarginRight=8,
                                        Items = { "初始接触", "沟通中","已决定","签合同" },
                                        Bindings={
                                            { "SelectedValue", nameof(CusTomerModelVM.saleStage), customerModel }
                                        },
                                    }
                                }
                            },
                            //媒体来源
                            new Panel()
                            {
                                MarginBottom=356,
                                MarginLeft=19,
                                MarginTop=131,
                                Height = 38,
                                Width = 245,
                                Classes = "oneLine",
                                IsGroup = true,
                                Children =
                                {
                                    new TextBlock() { Classes = "label", MarginLeft = 7, Text="媒体来源" },
                                    new ComboBox()
                                    {
                                        Height=29,
                                        Width=158,
                                        MarginRight=8,
                                        Items = { "一般", "重要","核心" },
                                        Bindings={
                                            { "SelectedValue", nameof(CusTomerModelVM.mediaSources), customerModel }
                                        }
                                    }
                                }
                            },
                            //自定义标签
                            new Panel()
                            {
                                MarginBottom=356,
                                MarginLeft=300,
                                MarginTop=131,
                                Height = 38,
                                Width = 245,
                                Classes = "oneLine",
                                IsGroup = true,
                                Children =
                                {
                                    new TextBlock() { Classes = "label", MarginLeft = 7, Text="自定义标签" },
                                    new ComboBox()
                                    {
                                        Height=29,
                                        Width=158,
                                        MarginRight=8,
                                       Items = { "已预约", "已下单", "已付款","已发货" },
                                         Bindings={
                                            { "SelectedValue", nameof(CusTomerModelVM.customTags), customerModel }
                                        }
                                    }
                                }
                            },
                            //公司
                            new Panel()
                            {
                                MarginBottom=356,
                                MarginLeft=19,
                                MarginTop=168,
                                Height = 38,
                                Width = 245,
                                Classes = "oneLine",
                                IsGroup = true,
                                Children = {
                                    new TextBlock() { Classes = "label", MarginLeft = 7, Text = "公司" },
                                    new TextBox()
                                    {
                                        Height = 30, Classes = "singleLine,textBox" ,Width=158,MarginRight=8,
                                        Bindings = {
                                            { nameof(TextBox.Text), nameof(CusTomerModelVM.company), customerModel }
                                        }
                                    }
                                }
                            },
                            //职位
                         new Panel()
                            {
                                MarginBottom=356,
                                MarginLeft=300,
                                MarginTop=168,
                                Height = 38,
                                Width = 245,
                                Classes = "oneLine",
                                IsGroup = true,
                                Children = {
                                    new TextBlock() { Classes = "label", MarginLeft = 7, Text = "职位" },
                                    new TextBox()
                                    {
                                        Height = 30, Classes = "singleLine,textBox" ,Width=158,MarginRight=8,
                                        Bindings = {
                                            { nameof(TextBox.Text), nameof(CusTomerModelVM.position), customerModel }
                                        }
                                    }
                                }
                            },
                            //备注
                            new Panel()
                            {
                                MarginLeft=19,
                                MarginTop=280,
                                Height = 38,
                                Width = 245,
                                Classes = "oneLine",
                                IsGroup = true,
                                Children = {
                                    new TextBlock() { Classes = "label", MarginLeft = 7, Text = "备注" },
                                    new TextBox()
                                    {
                                        Height = 131, MarginLeft=80,Width=230,
                                        Bindings = {
                                            { nameof(TextBox.Text), nameof(CusTomerModelVM.remake), customerModel }
                                        }
                                    }
                                }
                            },
                          //  保存或者关闭
                            new Panel()
                            {
                                MarginLeft=300,
                                MarginTop=370,
                                Height = 38,
                                Width = 245,
                                Classes = "oneLine",
                                IsGroup = true,
                                Children =
                                {
                                    new Button()
                                    {
                                        Classes="primary",Height=34,Width=89, Content = "保存",
                                        Commands={
                                            {"Click",async (s,e)=>{if(await editCustomer())
                                                                                        { 
                                                                                        CPF.Controls.MessageBox.Show("修改成功");
                                                                                            this.Close();     
                                                                                        }
                                                                                        else{CPF.Controls.MessageBox.Show("请检查电话号码是否正确！");
                                                                                        }}}
                                        }
                                    },
                                    new Button()
                                    {
                                        Classes="primary",Height=34,Width=89,MarginLeft=200, Content = "关闭",
                                        Commands={
                                            {"Click",async (s,e)=>{
                                                this.Close();
                                            }}
                                        }
                                    }
                                }
                            }
                          
                        },
                        
                        Height="100%",
                        Width="100%"

                    }
                }
            })
            {
                MaximizeBox = true
            });
        }
        protected override async void OnInitialized()
        {
            base.OnInitialized();
            this.InitCultureOnLoaded();
        }
    }
}
