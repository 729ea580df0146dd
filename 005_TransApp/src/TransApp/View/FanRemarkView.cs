/*
 * Builds a scrollable customer-remark form bound to a resolved view model, reloading it whenever
 * the shown contact changes while visible.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using TransApp;
using TransApp.Controls;
using TransApp.ViewModel;

namespace TransApp.View
{
    class FanRemarkView : Control
    {
        protected override void InitializeComponent()
        {
            this.Width="100%";
            this.Height="100%";
            this.Background = null ;
            this.Children.Add(new Grid()
            {
                Width="100%",
                Height="100%",
                RowDefinitions={
new RowDefinition(){ Height="30",},
new RowDefinition(){ Height="*",}
},
                Children= {
new WrapPanel()
{
    Width="100%",
    Children= {
new TextBlock()
{
    Text="客户",
},
new TextBlock()
{
    Bindings={ { nameof(TextBlock.Text), nameof(BaseAppVM.CurrentContact), null, BindingMode.OneWay } },
    Commands={ { nameof(TextBlock.Text),(s,e)=>{
    if(Visibility==CPF.Visibility.Visible)
    {
    var b = (DataContext as BaseAppVM);
    fanRemarkVM.App = b.AppType;
    fanRemarkVM.CurrentContact =b.CurrentContact;

     fanRemarkVM.Init();
    }
} } },
},
},
Attacheds={ { Grid.RowIndex,0 } }
},
new ScrollViewer()
{
    VerticalOffset=0,
    Width="100%",
    Height="100%",
    HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    Content=new StackPanel()
    {
        Width="100%",
        Children= {
new Panel()
{
    Width="100%",
    Children= {
new Border()
{
    BorderFill="#DCDFE6",
    MarginLeft="4",
    MarginRight="4",
    Height="1",
},
new TextBlock()
{
    Text="基本信息",
},
},
},
new TextBlock()
{
    Height="20",
    MarginLeft="4",
    MarginTop="4",
    Text="备注名",
},
new ElTextBox()
{
    Placeholder="请输入备注名",
    Classes="single,el-textbox",
    MarginLeft="4",
    MarginRight="4",
    Height="30",
    Bindings={ { nameof(ElTextBox.Text), nameof(fanRemarkVM.ReamkeName),fanRemarkVM, BindingMode.TwoWay } }
},
new TextBlock()
{
    Height="20",
    MarginLeft="4",
    MarginTop="4",
    Text="电话",
},
new ElTextBox()
{
    Placeholder="请输入电话",
    Classes="single,el-textbox",
    MarginLeft="4",
    MarginRight="4",
    Height="30",
    Bindings={ { nameof(ElTextBox.Text), nameof(fanRemarkVM.PhoneNumber),fanRemarkVM, BindingMode.TwoWay } }
},
new TextBlock()
{
    Height="20",
    MarginLeft="4",
    MarginTop="4",
    Text="国家",
},
new ElTextBox()
{
    Placeholder="请输入国家",
    Classes="single,el-textbox",
    MarginLeft="4",
    MarginRight="4",
    Height="30",
    Bindings={ { nameof(ElTextBox.Text), nameof(fanRemarkVM.Country),fanRemarkVM, BindingMode.TwoWay } }
},
new TextBlock()
{
    Height="20",
    MarginLeft="4",
    MarginTop="4",
    Text="性别",
},
new Panel()
{
    Width="100%",
    Height="20",
    Children= {
new RadioButton()
{
    MarginLeft="5",
    MarginTop="0",
    Classes="el-radio",
    Content="男",
    GroupName=nameof(FanRemarkVM)+"."+nameof(FanRemarkVM.Gender),
    Commands={ { nameof(RadioButton.IsChecked),(s,e)=>{
    var ee=e as CPFPropertyChangedEventArgs;
    if(ee!=null&&(bool)ee.NewValue){
    fanRemarkVM.Gender = 0;
    }
} } },
Bindings={ { nameof(RadioButton.IsChecked), nameof(fanRemarkVM.IsMan),fanRemarkVM, BindingMode.OneWay } }
},
new RadioButton()
{
    MarginTop="0",
    MarginLeft="45",
    Classes="el-radio",
    Content="女",
    GroupName=nameof(FanRemarkVM)+"."+nameof(FanRemarkVM.Gender),
    Commands={ { nameof(RadioButton.IsChecked),(s,e)=>{
    var ee=e as CPFPropertyChangedEventArgs;
    if(ee!=null&&(bool)ee.NewValue){
    fanRemarkVM.Gender=1;
    }
} } },
Bindings={ { nameof(RadioButton.IsChecked), nameof(fanRemarkVM.IsWoman),fanRemarkVM, BindingMode.OneWay } }
},
},
},
new Panel()
{
    MarginTop="10",
    Width="100%",
    Children= {
new Border()
{
    BorderFill="#DCDFE6",
    MarginLeft="4",
    MarginRight="4",
    Height="1",
},
new TextBlock()
{
    Text="销售信息",
},
},
},
new TextBlock()
{
    Height="20",
    MarginLeft="4",
    MarginTop="4",
    Text="客户等级",
},
new ElSelect()
{
    Items= {
"一般",
"重要",
"核心"
},
    IsEditable=true,
    Width="96%",
    Classes="el-textbox",
    MarginLeft="4",
    MarginRight="4",
    Height="30",
    Placeholder="请选择客户等级",
    Bindings={ { nameof(ElSelect.SelectedValue), nameof(fanRemarkVM.Grade),fanRemarkVM, BindingMode.TwoWay } }
},
new TextBlock()
{
    Height="20",
    MarginLeft="4",
    MarginTop="4",
    Text="订单阶段",
},
new ElSelect()
{
    Items= {
"已预约",
"已下单",
"已付款",
"已发货"
},
    IsEditable=true,
    Width="96%",
    Classes="el-textbox",
    MarginLeft="4",
    MarginRight="4",
    Height="30",
    Placeholder="请选择订单阶段",
    Bindings={ { nameof(ElSelect.SelectedValue), nameof(fanRemarkVM.OrderStage),fanRemarkVM, BindingMode.TwoWay } }
},
new TextBlock()
{
    Height="20",
    MarginLeft="4",
    MarginTop="4",
    Text="销售阶段",
},
new ElSelect()
{
    Items= {
"初始接触",
"沟通中",
"已决定",
"签合同"
},
    IsEditable=true,
    Width="96%",
    Classes="el-textbox",
    MarginLeft="4",
    MarginRight="4",
    Height="30",
    Placeholder="请选择销售阶段",
    Bindings={ { nameof(ElSelect.SelectedValue), nameof(fanRemarkVM.SaleStage),fanRemarkVM, BindingMode.TwoWay } }
},
new TextBlock()
{
    Height="20",
    MarginLeft="4",
    MarginTop="4",
    Text="媒体来源",
},
new ElSelect()
{
    Items= {
"FaceBook",
"WhatsApp Group",
"LinkedIn",
"Instagram",
"Google",
"Youtube"
},
    IsEditable=true,
    Width="96%",
    Classes="el-textbox",
    MarginLeft="4",
    MarginRight="4",
    Height="30",
    Placeholder="请选择媒体来源",
    Bindings={ { nameof(ElSelect.SelectedValue), nameof(fanRemarkVM.MediaSources),fanRemarkVM, BindingMode.TwoWay } }
},
new TextBlock()
{
    Height="20",
    MarginLeft="4",
    MarginTop="4",
    Text="自定义标签",
},
new ElTextBox()
{
    Placeholder="请输入公司",
    Classes="single,el-textbox",
    MarginLeft="4",
    MarginRight="4",
    Height="30",
    Bindings={ { nameof(ElTextBox.Text), nameof(fanRemarkVM.CustomTags),fanRemarkVM, BindingMode.TwoWay } }
},
new Panel()
{
    MarginTop="10",
    Width="100%",
    Children= {
new Border()
{
    BorderFill="#DCDFE6",
    MarginLeft="4",
    MarginRight="4",
    Height="1",
},
new TextBlock()
{
    Text="公司信息",
},
},
},
new TextBlock()
{
    Height="20",
    MarginLeft="4",
    MarginTop="4",
    Text="公司",
},
new ElTextBox()
{
    Placeholder="请输入公司",
    Classes="single,el-textbox",
    MarginLeft="4",
    MarginRight="4",
    Height="30",
    Bindings={ { nameof(ElTextBox.Text), nameof(fanRemarkVM.Company),fanRemarkVM, BindingMode.TwoWay } }
},
new TextBlock()
{
    Height="20",
    MarginLeft="4",
    MarginTop="4",
    Text="职位",
},
new ElTextBox()
{
    Placeholder="请输入职位",
    Classes="single,el-textbox",
    MarginLeft="4",
    MarginRight="4",
    Height="30",
    Bindings={ { nameof(ElTextBox.Text), nameof(fanRemarkVM.Position),fanRemarkVM, BindingMode.TwoWay } }
},
new Panel()
{
    MarginTop="10",
    Width="100%",
    Children= {
new Border()
{
    BorderFill="#DCDFE6",
    MarginLeft="4",
    MarginRight="4",
    Height="1",
},
new TextBlock()
{
    Text="备注",
},
},
},
new ListBox()
{
    Height="100%",
    MaxHeight="220",
    MarginLeft="10",
    MarginRight="10",
    DataContext=fanRemarkVM,
    ItemTemplate=typeof(TransApp.Controls.ListBoxItemFanRemark),
    Bindings={ { nameof(ListBox.Items), nameof(fanRemarkVM.RemakeDatas),fanRemarkVM, BindingMode.OneWay } }
},
new ElTextBox()
{
    Classes="el-textbox",
    Placeholder="请输入内容",
    Width="96%",
    Height="60",
    MarginTop="4",
    MarginLeft="4",
    MarginRight="4",
    Bindings={ { nameof(ElTextBox.Text), nameof(fanRemarkVM.Remake),fanRemarkVM, BindingMode.TwoWay } }
},
new StackPanel()
{
    Orientation=CPF.Controls.Orientation.Horizontal,
    MarginTop="8",
    MarginLeft="4",
    MarginBottom="4",
    Children= {
new ElButton()
{
    Content="添加备注",
    Classes="primary",
    Height="30",
    Width="80",
    MarginRight="8",
    Commands={ { nameof(ElButton.Click),nameof(fanRemarkVM.AddItem),fanRemarkVM,CommandParameter.EventSender,CommandParameter.EventArgs } }
},
new ElButton()
{
    Content="保存",
    Classes="primary",
    Height="30",
    Width="80",
    Commands={ { nameof(ElButton.Click),nameof(fanRemarkVM.SaveItem),fanRemarkVM,CommandParameter.EventSender,CommandParameter.EventArgs } }
},
},
},
new Panel()
{
    Height="60"
},
},
},
Attacheds={ { Grid.RowIndex,1 } }
},
},
}
);
        }

        /// <summary>
        /// Target of every form binding and command.
        /// </summary>
        FanRemarkVM fanRemarkVM=Core.Utils.IocUtil.Instance.Resolve<FanRemarkVM>();
        protected override async void OnInitialized()
        {
            base.OnInitialized();
            T.InitCultureOnLoaded(this);
        }
    }
}
