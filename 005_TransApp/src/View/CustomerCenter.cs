/*
 * Builds a full-size tabbed customer view bound to one resolved CustomerCenterVM, whose loading
 * starts unawaited. Three grids share its customer list and paging, and radio buttons refresh the
 * chart statistics for a chosen period.
 */
using System;
using CPF;
using CPF.Charts;
using CPF.Controls;
using TransApp.Controls;
using TransApp.Core.Utils;
using TransApp.ViewModel;


namespace TransApp.View
{
    class CustomerCenter : Control
    {
        protected override async void OnInitialized()
        {
            base.OnInitialized();
            await T.InitCultureOnLoaded(this);

        }
        protected override void InitializeComponent()
        {
        
            this.Width = "100%";
            this.Height = "100%";
            var viewmodel = IocUtil.Instance.Resolve<CustomerCenterVM>();
            _ = viewmodel.Init();
            this.Children.Add(new Panel() {DataContext = viewmodel, CommandContext = viewmodel, Width ="100%", Height ="100%"
                        ,Children = {
                            
                            new TabControl(){Height="100%", Width="100%", MarginTop=0, MarginLeft=0, TabStripPlacement = Dock.Left , Items = {
                                new TabItem(){ Header = "我的联系人管理", Content = new Panel(){ Height = "100%", Width = "100%", Children = {
                    
                                new Border(){ MarginLeft = 0, MarginRight = 7, MarginBottom = 12, MarginTop = 53, Classes = "widget", ShadowColor = "#00000033", ShadowBlur = 10, Child = new DataGrid(){ AlternationCount = 2
                    , MarginBottom = 15, MarginTop = 10, MarginRight = 1, MarginLeft = 0
                    , Bindings = {
                        { "Items", "CustomerModels", (object)null, BindingMode.TwoWay },
                        { "SelectedValue", "SelectedValue" }
                    }
                    , Columns = { 

                            new DataGridTextColumn() { Header = "ID", Binding = new DataGridBinding("Id"), Width="30" }, 
                            new DataGridTextColumn() { Header = "客户姓名", Binding = new DataGridBinding("Name"), Width = "*" },
                            new DataGridTextColumn() { Header = "电话", Binding = new DataGridBinding("PhoneNumber"), Width = "*" }, 
                            new DataGridTextColumn() { Header = "邮箱", Binding = new DataGridBinding("Email"), Width = "*" }, 
                            new DataGridTextColumn() { Header = "创建时间", Binding = new DataGridBinding("createdAt"), Width = "*" },
                            new DataGridTemplateColumn(){ Header ="操作", CellTemplate = typeof(OperationCellTemplate), Width = 135}
                        } }},
                                new PageControl(){ PageSize = 13, Bindings = { { "TotalItems", "TotalItems" } }
                                    , Commands = {
                                        { "PageChanged", async (s,e) => {
                                            int page = (e as PageChangedEventArgs)!.page;
                                            int pagesize = (e as PageChangedEventArgs)!.pagesize;
                                            await viewmodel.getCustomeList(page, pagesize);
                                        } }
                                    }, MarginLeft = 5, MarginBottom = 3 },
                                new Panel(){ Width = 239, MarginLeft = 19, MarginTop = 15, Height = 38, Classes = "oneLine", IsGroup = true , Children={
                    
                    new TextBlock(){Classes = "label", Text="姓名：", MarginLeft=7},
                                        new ElTextBox(){Placeholder = "请输入姓名", Bindings = { { "Text", "Name" } }, Classes = "single,el-textbox", MarginLeft=40, Height = 30, Width = 100}
                    } },
                                new Panel(){ Width = 239,MarginLeft = 210, MarginTop = 15, Height = 38, Classes = "oneLine", IsGroup = true , Children={

                    new TextBlock(){Classes = "label", Text="国家：", MarginLeft=7},
                                        new ElTextBox(){Placeholder = "请输入国家", Bindings = { { "Text", "Country" } }, Classes = "single,el-textbox", MarginLeft=40, Height = 30, Width = 100}
                    } },
                                new Panel(){ Width = 239, MarginLeft = 410, MarginTop = 15, Height = 38, Classes = "oneLine", IsGroup = true , Children={

                    new TextBlock(){Classes = "label", Text="邮箱：", MarginLeft=7},
                                        new ElTextBox(){Placeholder = "请输入邮箱", Bindings = { { "Text", "Email" } }, Classes = "single,el-textbox", MarginLeft=40, Height = 30, Width = 100}
                    } },
                    
                                new Panel(){ Width = 239, MarginRight = 380, MarginTop = 15, Height = 38, Classes = "oneLine", IsGroup = true , Children={
                                        new Button(){Classes = "primary", Height = 26, Width = 60, Content = "查询", Commands = { { "Click", (s,e) => { viewmodel.getCustomeList(1, 13);} } }}
                    } }

                            }
                        }, },
                                new TabItem(){ Header = "子账户联系人", Content = new Panel(){ Height = "100%", Width = "100%", Children = {
                    
                                new Border(){ MarginLeft = 0, MarginRight = 7, MarginBottom = 12, MarginTop = 53, Classes = "widget", ShadowColor = "#00000033", ShadowBlur = 10, Child = new DataGrid(){ AlternationCount = 2
                        , MarginBottom = 11, MarginTop = 10, MarginRight = 1, MarginLeft = 0
                        , Bindings = {
                            { "Items", "CustomerModels", (object)null, BindingMode.TwoWay },
                            { "SelectedValue", "SelectedValue" }
                        }
                    , Columns = { 

                            new DataGridTextColumn() { Header = "ID", Binding = new DataGridBinding("Id"), Width="30" }, 
                            new DataGridTextColumn() { Header = "客户姓名", Binding = new DataGridBinding("Name"), Width = "*" },
                            new DataGridTextColumn() { Header = "电话", Binding = new DataGridBinding("PhoneNumber"), Width = "*" }, 
                            new DataGridTextColumn() { Header = "邮箱", Binding = new DataGridBinding("Email"), Width = "*" }, 
                            new DataGridTextColumn() { Header = "创建时间", Binding = new DataGridBinding("createdAt"), Width = "*" },
                            new DataGridTemplateColumn(){ Header ="操作", CellTemplate = typeof(OperationCellTemplateSub), Width = 100}
                        }
                    
                    }},
                                new PageControl(){ PageSize = 13, Bindings = { { "TotalItems", "TotalItems" } }
                                    , Commands = {
                                        { "PageChanged", async (s,e) => {
                                            int page = (e as PageChangedEventArgs)!.page;
                                            int pagesize = (e as PageChangedEventArgs)!.pagesize;
                                            await viewmodel.getCustomeList(page, pagesize);
                                        } }
                                    }, MarginLeft = 5, MarginBottom = 3 },
                                new Panel(){ Width = 239, MarginLeft = 19, MarginTop = 15, Height = 38, Classes = "oneLine", IsGroup = true , Children={
                    
                    new TextBlock(){Classes = "label", Text="姓名：", MarginLeft=7},
                                        new ElTextBox(){Placeholder = "请输入姓名", Bindings = { { "Text", "Name" } }, Classes = "single,el-textbox", MarginLeft=40, Height = 30, Width = 100}
                    } },
                                new Panel(){ Width = 239, MarginLeft = 210, MarginTop = 15, Height = 38, Classes = "oneLine", IsGroup = true , Children={

                    new TextBlock(){Classes = "label", Text="国家：", MarginLeft=7},
                                        new ElTextBox(){Placeholder = "请输入国家", Bindings = { { "Text", "Country" } }, Classes = "single,el-textbox", MarginLeft=40, Height = 30, Width = 100}
                    } },
                                new Panel(){ Width = 239, MarginLeft = 410, MarginTop = 15, Height = 38, Classes = "oneLine", IsGroup = true , Children={

                    new TextBlock(){Classes = "label", Text="邮箱：", MarginLeft=7},
                                        new ElTextBox(){Placeholder = "请输入邮箱", Bindings = { { "Text", "Email" } }, Classes = "single,el-textbox", MarginLeft=40, Height = 30, Width = 100}
                    } },
                    
                                new Panel(){ Width = 239, MarginRight = 380, MarginTop = 15, Height = 38, Classes = "oneLine", IsGroup = true , Children={
                                        new Button(){Classes = "primary", Height = 26, Width = 60, Content = "查询", Commands = { { "Click", (s,e) => { viewmodel.getCustomeList(1, 13);} } }}
                    } }

                            }
                        }, },
                            
                                new TabItem(){ Header = "共享联系人管理", Content = new Panel(){ Height = "100%", Width = "100%", Children = {
                    
                                new Border(){ MarginLeft = 0, MarginRight = 7, MarginBottom = 12, MarginTop = 53, Classes = "widget", ShadowColor = "#00000033", ShadowBlur = 10, Child = new DataGrid(){ AlternationCount = 2
                        , MarginBottom = 11, MarginTop = 10, MarginRight = 1, MarginLeft = 0
                        , Bindings = {
                            { "Items", "CustomerModels", (object)null, BindingMode.TwoWay },
                            { "SelectedValue", "SelectedValue" }
                        }
                    , Columns = { 

                            new DataGridTextColumn() { Header = "ID", Binding = new DataGridBinding("Id"), Width="30" }, 
                            new DataGridTextColumn() { Header = "客户姓名", Binding = new DataGridBinding("Name"), Width = "*" },
                            new DataGridTextColumn() { Header = "电话", Binding = new DataGridBinding("PhoneNumber"), Width = "*" }, 
                            new DataGridTextColumn() { Header = "邮箱", Binding = new DataGridBinding("Email"), Width = "*" }, 
                            new DataGridTextColumn() { Header = "创建时间", Binding = new DataGridBinding("createdAt"), Width = "*" },
                            new DataGridTemplateColumn(){ Header ="操作", CellTemplate = typeof(OperationCellTemplateShare), Width = 120}
                        } }},
                                new PageControl(){ PageSize = 13, Bindings = { { "TotalItems", "TotalItems" } }
                                    , Commands = {
                                        { "PageChanged", async (s,e) => {
                                            int page = (e as PageChangedEventArgs)!.page;
                                            int pagesize = (e as PageChangedEventArgs)!.pagesize;
                                            await viewmodel.getCustomeList(page, pagesize);
                                        } }
                                    }, MarginLeft = 5, MarginBottom = 3 },
                                new Panel(){ Width = 239, MarginLeft = 19, MarginTop = 15, Height = 38, Classes = "oneLine", IsGroup = true , Children={
                    
                    new TextBlock(){Classes = "label", Text="姓名：", MarginLeft=7},
                                        new ElTextBox(){Placeholder = "请输入姓名", Bindings = { { "Text", "Name" } }, Classes = "single,el-textbox", MarginLeft=40, Height = 30, Width = 100}
                    } },
                                new Panel(){ Width = 239, MarginLeft = 210, MarginTop = 15, Height = 38, Classes = "oneLine", IsGroup = true , Children={
                    new TextBlock(){Classes = "label", Text="国家：", MarginLeft=7},
                                        new ElTextBox(){Placeholder = "请输入国家", Bindings = { { "Text", "Country" } }, Classes = "single,el-textbox", MarginLeft=40, Height = 30, Width = 100}
                    } },
                                new Panel(){ Width = 239, MarginLeft = 410, MarginTop = 15, Height = 38, Classes = "oneLine", IsGroup = true , Children={
                    new TextBlock(){Classes = "label", Text="邮箱：", MarginLeft=7},
                                        new ElTextBox(){Placeholder = "请输入邮箱", Bindings = { { "Text", "Email" } }, Classes = "single,el-textbox", MarginLeft=40, Height = 30, Width = 100}
                    } },
                    
                                new Panel(){ Width = 239, MarginRight = 380, MarginTop = 15, Height = 38, Classes = "oneLine", IsGroup = true , Children={
                                        new Button(){Classes = "primary", Height = 26, Width = 60, Content = "查询", Commands = { { "Click", (s,e) => { viewmodel.getCustomeList(1, 13);} } }}
                    } }

                            }
                        }, },
                                new TabItem()
                                {
                                    Content = new Grid()
                                    {
                                        Height = "100%", Width = "100%",
                                        ColumnDefinitions = { new ColumnDefinition() },
                                        RowDefinitions =
                                        {
                                            new RowDefinition (){ Height = "auto" },
                                            new RowDefinition (),
                                            new RowDefinition ()
                                        },
                                        Children = {
                                            new Border(){ Attacheds = { { Grid.RowIndex, 1 } }, Height = "100%", Width = "100%", Classes = "widget", ShadowColor = "#00000033", ShadowBlur = 10, Child = new Panel(){
                                                Children = {
                                                    new Chart (){ Bindings = { { "Data", "Data" }, { "XAxis", "month" } }
                                                       ,  YAxisFill = "#6A6A6A",  XAxisFill= "#6A6A6A", CanScroll = false, MarginBottom = 4, MarginRight = 12, MarginLeft = 11, MarginTop = 44 },
                                                    new TextBlock(){Text="应用增长曲线图", Classes = "title", MarginTop = 8, MarginLeft = 14 }
                                                },Height = "100%", Width = "100%",
                                            }},
                                            new Border(){ Attacheds = { { Grid.RowIndex, 2 } }, Height = "100%", Width = "100%", Classes = "widget", ShadowColor = "#00000033", ShadowBlur = 10, Child = new Panel(){
                                                Children = {
                                                    new Chart (){ Bindings = { { "Data", "UserData" }, { "XAxis", "month" } }
                                                       ,  YAxisFill = "#6A6A6A",  XAxisFill= "#6A6A6A", CanScroll = false, MarginBottom = 4, MarginRight = 12, MarginLeft = 11, MarginTop = 44 },
                                                    new TextBlock(){Text="用户增长曲线图", Classes = "title", MarginTop = 8, MarginLeft = 14 }
                                                },Height = "100%", Width = "100%",
                                            }},
                                            
                                            new StackPanel() {Classes="radioGroup", IsGroup = true, MarginLeft = 10, MarginTop = 0, Orientation = Orientation.Horizontal, Children={
                                                new RadioButton() { Height=35, Content = "今日", GroupName = "分组1", IsChecked = true, Commands = { { "Click", async (s, e)  => {
                                                    await viewmodel.groupCount("today");
                                                    await viewmodel.UserCount("today");
                                                } } } },
                                                new RadioButton() { Height=35, Content = "本周", GroupName = "分组1", Commands = { { "Click", async (s, e)  => {
                                                    await viewmodel.groupCount("this_week");
                                                    await viewmodel.UserCount("this_week");
                                                } } } },
                                                new RadioButton() { Height=35, Content = "本月", GroupName = "分组1", Commands = { { "Click", async (s, e)  => {
                                                    await viewmodel.groupCount("this_year");
                                                    await viewmodel.UserCount("this_year");
                                                } } } }
                                            } }
                                        
                                        }
                                
                                    }, Header = "联系人统计"
                                },
                                new TabItem()
                                {
                                    Content = new Grid()
                                    {
                                        Height = "100%", Width = "100%",
                                        ColumnDefinitions = { new ColumnDefinition() },
                                        RowDefinitions =
                                        {
                                            new RowDefinition (){ Height = "auto" },
                                            new RowDefinition (),
                                            new RowDefinition (),
                                            new RowDefinition ()
                                        },
                                        Children = {
                                            new Border(){ Attacheds = { { Grid.RowIndex, 1 } }, Height = "100%", Width = "100%", Classes = "widget", ShadowColor = "#00000033", ShadowBlur = 10, Child = new Panel(){
                                                Children = {
                                                    new Chart (){ Bindings = { { "Data", "subData" }, { "XAxis", "submonth" } }
                                                       ,  YAxisFill = "#6A6A6A",  XAxisFill= "#6A6A6A", CanScroll = false, MarginBottom = 4, MarginRight = 12, MarginLeft = 11, MarginTop = 44 },
                                                    new TextBlock(){Text="应用增长曲线图", Classes = "title", MarginTop = 8, MarginLeft = 14 }
                                                },Height = "100%", Width = "100%",
                                            }},
                                            new Border(){ Attacheds = { { Grid.RowIndex, 2 } }, Height = "100%", Width = "100%", Classes = "widget", ShadowColor = "#00000033", ShadowBlur = 10, Child = new Panel(){
                                                Children = {
                                                    new Chart (){ Bindings = { { "Data", "subUserData" }, { "XAxis", "submonth" } }
                                                       ,  YAxisFill = "#6A6A6A",  XAxisFill= "#6A6A6A", CanScroll = false, MarginBottom = 4, MarginRight = 12, MarginLeft = 11, MarginTop = 44 },
                                                    new TextBlock(){Text="用户增长曲线图", Classes = "title", MarginTop = 8, MarginLeft = 14 }
                                                },Height = "100%", Width = "100%",
                                            }},
                                            new Border(){ Attacheds = { { Grid.RowIndex, 3 } }, Height = "100%", Width = "100%", Classes = "widget", ShadowColor = "#00000033", ShadowBlur = 10, Child = new Panel(){
                                                Children = {
                                                    new Chart (){ Bindings = { { "Data", "UserSubCount" }, { "XAxis", "submonth" } }
                                                       ,  YAxisFill = "#6A6A6A",  XAxisFill= "#6A6A6A", CanScroll = false, MarginBottom = 4, MarginRight = 12, MarginLeft = 11, MarginTop = 44 },
                                                    new TextBlock(){Text="子账户客户数量增长曲线图", Classes = "title", MarginTop = 8, MarginLeft = 14 }
                                                },Height = "100%", Width = "100%",
                                            }},
                                            
                                            new StackPanel() {Classes="radioGroup", IsGroup = true, MarginLeft = 10, MarginTop = 0, Orientation = Orientation.Horizontal, Children={
                                                new RadioButton() { Height=35, Content = "今日", GroupName = "分组2", IsChecked = true, Commands = { { "Click", async (s, e)  => {
                                                    await viewmodel.subgroupCount("today");
                                                    await viewmodel.subUserCount("today");
                                                    await viewmodel.UserSubCustomerCount("today");
                                                } } } },
                                                new RadioButton() { Height=35, Content = "本周", GroupName = "分组2", Commands = { { "Click", async (s, e)  => {
                                                    await viewmodel.subgroupCount("this_week");
                                                    await viewmodel.subUserCount("this_week");
                                                    await viewmodel.UserSubCustomerCount("this_week");
                                                } } } },
                                                new RadioButton() { Height=35, Content = "本月", GroupName = "分组2", Commands = { { "Click", async (s, e)  => {
                                                    await viewmodel.subgroupCount("this_year");
                                                    await viewmodel.subUserCount("this_year");
                                                    await viewmodel.UserSubCustomerCount("this_year");
                                                } } } }
                                            } }
                                        
                                        }
                                    }, Header = "子账户联系人统计"
                                }}, Commands =
                            {
                                { "SelectedItem", (s, e) => viewmodel.TabControl_SelectionChanged(s, e as EventArgs) }
                            }}
                        }
                    } );

        }
    }
}
