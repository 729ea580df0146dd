/*
 * Window for moving apps between an ungrouped grid and the chosen group's grid, with buttons
 * calling the data context's view model.
 */
using CPF;
using CPF.Controls;
using TransApp.Controls;
using TransApp.Utils;
using TransApp.ViewModel;

namespace TransApp.View
{
    internal class EditGroupWindow : Window
    {
        private DataGrid dataGridNotInGroup;
        private DataGrid dataGridInGroup;
        protected override void InitializeComponent()
        {
            Icon = "res://TransApp/Resources/head.png";
            this.LoadStyleFile("res://TransApp/View/MainWindow.css");
            this.LoadStyleFile("res://TransApp/View/MainWindow.light.css");
            this.LoadStyleFile("res://TransApp/Resources/buttons.css", true);
            this.LoadStyleFile("res://TransApp/Resources/icons.css", true);
            CanResize = true;
            Title = "编辑分组";
            Width = 900; Height = 600;
            Background = null;
            Children.Add(new WindowFrame(this,
                new Panel()
                {
                    Width = "100%",
                    Height = "100%",
                    Children =
                    {
                        new StackPanel()
                        {
                            MarginLeft = 20,
                            MarginTop=4,
                            MarginRight=20,
                            Children =
                            {
                                 new StackPanel()
                                 {
                                     MarginLeft=0,
                                     Orientation=Orientation.Horizontal,
                                     Height=40,
                                     Children=
                                     {
                                         new TextBlock(){ Text = "开启自定义分组"},
                                         new ElSwitch()
                                         {
                                             MarginLeft=4,
                                             ToolTip="打开开启自定义分组",
                                             Bindings={ { "IsChecked", nameof(CurrentUserUtil.IsGroupView), CurrentUserUtil.Instance, BindingMode.TwoWay } },
                                             Commands={ { "Checked", (s, e) => { CurrentUserUtil.Instance.ReloadAppList(true); } },
                                                       {"Unchecked",(s,e)=>{ CurrentUserUtil.Instance.ReloadAppList(false); } }}
                                         }
                                     }
                                 },
                            }
                        },
                        new Grid()
                        {
                                MarginTop=60,
                                MarginLeft=16,
                                MarginRight=16,
                                MarginBottom=16,
                                #region 主内容网格定义
                                ColumnDefinitions =
                                {
                                    new ColumnDefinition { Width = "2*" },
                                    new ColumnDefinition { Width = 50 },
                                    new ColumnDefinition { Width = "3*" }
                                },
                                RowDefinitions =
                                {
                                    new RowDefinition { Height = "*" }
                                },
                                #endregion

                                Children =
                            {
                                // Left box: apps not in any group
                                new Border()
                                {
                                    Width = "100%",
                                    Height = "100%",
                                    Attacheds = { { Grid.ColumnIndex, 0 } },
                                    BorderType=BorderType.BorderThickness,
                                    BorderThickness=new Thickness(1),
                                    BorderFill= "#E4E7ED",
                                    CornerRadius=new CornerRadius(8),
                                    Background= "#FAFAFA",
                                    Padding=new Thickness(12),
                                    Child = new Grid
                        {
                                        Width = "100%",
                                        Height = "100%",
                                        RowDefinitions =
                                        {
                                            new RowDefinition { Height = GridLength.Auto },
                                            new RowDefinition { Height = "*" }
                                        },
                                        Children =
                                        {
                                            new TextBlock() { Text = "未分组", Attacheds = { { Grid.RowIndex, 0 } }, FontStyle= CPF.Drawing.FontStyles.Bold, FontSize=15, MarginBottom=6, Foreground = "#303133" },
                                                new DataGrid()
                                            {
                                                Name="dataGridNotInGroup",
                                                PresenterFor=this,
                                                Attacheds = { { Grid.RowIndex, 1 } },
                                                FontSize=12,
                                                BorderType=BorderType.BorderThickness,
                                                BorderThickness=new Thickness(1),
                                                BorderFill= "#E4E7ED",
                                                CornerRadius=new CornerRadius(6),
                                                Height="100%",
                                                MinHeight=140,
                                                Width="100%",
                                                AutoGenerateColumns=false,
                                                SelectionMode = DataGridSelectionMode.Extended, SelectionUnit = DataGridSelectionUnit.FullRow,

                                                Columns =
                                                {
                                                    new DataGridTextColumn() { Header = "类型",  Binding = new DataGridBinding("AppType") ,Width = "*" },
                                                    new DataGridTextColumn() { Header = "名称", Binding = new DataGridBinding("AppName") ,Width = "*"},
                                                    new DataGridTextColumn() { Header = "账户",  Binding = new DataGridBinding("CurrentUser") ,Width = "*"},
                                                },
                                                Bindings ={ { "Items", nameof(EditGroupWindowVM.AppsNotInGroup) } }
                                            }
                                        }
                                    }
                                },

                                  // Middle buttons
                                  new StackPanel()
                                    {
                                        Attacheds = { { Grid.ColumnIndex, 1 } },
                                        Children =
                                        {
                                            new ElButton()
                                            {
                                                Content="-->",
                                                Attacheds = { { Grid.RowIndex, 2 } },
                                                Classes="success",
                                                Height=32,
                                                FontSize=16,
                                                Width=40,
                                                Padding=new Thickness(8,0),
                                                MarginBottom=20,
                                                Commands={ { "Click", (s, e) => {
                                                    var vm = this.DataContext as EditGroupWindowVM;
                                                    var appsToAdd = new System.Collections.Generic.List<BaseAppVM>();
                                                    if (dataGridNotInGroup.SelectedValue is BaseAppVM single) appsToAdd.Add(single);
                                                    else if (dataGridNotInGroup.SelectedValue is System.Collections.IEnumerable enumerable) { foreach (BaseAppVM o in enumerable) appsToAdd.Add(o); }
                                                    foreach (var ap in appsToAdd) vm.AddAppToGroup(ap);
                                                } } }
                                            },
                                            new ElButton()
                                            {
                                                Content="<--",
                                                Classes="warning",
                                                Height=32,
                                                FontSize=16,
                                                MarginTop=20,
                                                Width=40,
                                                Padding=new Thickness(8,0),
                                                Commands={ { "Click", (s, e) => {
                                                    var vm = this.DataContext as EditGroupWindowVM;
                                                    var appsToRemove = new System.Collections.Generic.List<BaseAppVM>();
                                                    if (dataGridInGroup.SelectedValue is BaseAppVM single) appsToRemove.Add(single);
                                                    else if (dataGridInGroup.SelectedValue is System.Collections.IEnumerable enumerable) { foreach (BaseAppVM o in enumerable) appsToRemove.Add(o); }
                                                    foreach (var ap in appsToRemove) vm.RemoveAppFromGroup(ap);
                                                } } }
                                            }
                                        }
                                    },

                                // Right: group chooser and apps in selected group
                                new Border()
                                {
                                    Width = "100%",
                                    Height = "100%",
                                    Attacheds = { { Grid.ColumnIndex, 2 } },
                                    BorderType=BorderType.BorderThickness,
                                    BorderThickness=new Thickness(1),
                                    BorderFill="#E4E7ED",
                                    CornerRadius=new CornerRadius(8),
                                    Background="#FAFAFA",
                                    Padding=new Thickness(4),
                                    Child=new Grid
                                    {
                                        Width="100%",
                                        Height="100%",
                                        RowDefinitions =
                                        {
                                            new RowDefinition { Height = 30 },
                                            new RowDefinition { Height = "*" }
                                        },
                                        Children =
                                        {
                                            new TextBlock() { Text = "分组与分组内应用", Attacheds = { { Grid.RowIndex, 0 } }, FontSize=15, FontStyle=CPF.Drawing.FontStyles.Bold, MarginBottom=8, Foreground = "#303133" },
                                            new Grid
                                            {
                                                Width="100%",
                                                Height="100%",
                                                Attacheds = { { Grid.RowIndex, 1 } },
                                                ColumnDefinitions =
                                                {
                                                new ColumnDefinition { Width = 60 },
                                                new ColumnDefinition { Width = "*" }
                                                },
                                                Children =
                                                {
                                                    new Panel()
                                                    {
                                                        MarginTop=0,
                                                        MarginLeft=0,
                                                        Height="100%",
                                                        Width=60,
                                                        Children =
                                                        {
                                                            new ListBox()
                                                            {
                                                                SelectionMode=SelectionMode.Extended,
                                                                MarginTop=0,
                                                                Width="100%",
                                                                MarginBottom=0,
                                                                ItemTemplate=typeof(GroupListBoxItemTemplate),
                                                                Bindings ={
                                                                    { "Items", nameof(EditGroupWindowVM.GroupNames) },
                                                                    { "SelectedValue",nameof(EditGroupWindowVM.SelectedGroup)}
                                                                },
                                                                Commands={ { "SelectedValue", (s, e) => { var vmGroup = this.DataContext as EditGroupWindowVM;
                                                                    var vm = (AppItemVM)(e as CPFPropertyChangedEventArgs).NewValue; vmGroup.SelectedGroup = vm;
                                                                    } } }
                                                            }
                                                        }
                                                    },

                                                    new Grid
                                                    {
                                                        Width="100%",
                                                        Height="100%",
                                                        Attacheds = { { Grid.ColumnIndex, 1 } },
                                                        RowDefinitions =
                                                        {
                                                            new RowDefinition { Height = GridLength.Auto },
                                                            new RowDefinition { Height = "*" }
                                                        },
                                                        Children =
                                                        {
                                                            new StackPanel()
                                                            {
                                                                Attacheds = { { Grid.RowIndex, 0 } },
                                                                Orientation=Orientation.Horizontal,
                                                                MarginLeft=4,
                                                                MarginBottom=6,
                                                                Children =
                                                                {
                                                                    new ElTextBox { Placeholder="分组名称", Classes="single,el-textbox", Width=120, MinWidth=80, Height=32, MarginRight=8, Bindings={{ "Text", nameof(EditGroupWindowVM.EditingGroupName), null, BindingMode.TwoWay } }, BorderThickness=new Thickness(1), BorderFill="#E4E7ED", CornerRadius=new CornerRadius(4) },
                                                                    new ElButton
                                                                    {
                                                                        Content="重命名",
                                                                        Classes="info",
                                                                        Height=32,
                                                                        MinWidth=56,
                                                                        Padding=new Thickness(10,0),
                                                                        Commands={ { "Click", (s,e)=>{ (this.DataContext as EditGroupWindowVM)?.RenameGroup(); } } }
                                                                    },
                                                                    new ElButton
                                                                    {
                                                                        Content="新建分组",
                                                                        Classes="primary",
                                                                        MarginLeft=10,
                                                                        Height=32,
                                                                        MinWidth=64,
                                                                        Padding=new Thickness(14,0),
                                                                        Commands={ { "Click", (s,e)=>{ (this.DataContext as EditGroupWindowVM)?.AddGroup(); } } }
                                                                    },
                                                                    new ElButton
                                                                    {
                                                                        Content="删除分组",
                                                                        Classes="danger",
                                                                        MarginLeft=8,
                                                                        Height=32,
                                                                        MinWidth=72,
                                                                        Padding=new Thickness(10,0),
                                                                        Commands={ { "Click", (s,e)=>{ (this.DataContext as EditGroupWindowVM)?.DeleteGroup(); } } }
                                                                    }
                                                                }
                                                            },

                                                            new Border
                                                            {
                                                            Attacheds = { { Grid.RowIndex, 1 } },
                                                            Width="100%",
                                                            Height="100%",
                                                            BorderType=BorderType.BorderThickness,
                                                            BorderThickness=new Thickness(1),
                                                            BorderFill="#E4E7ED",
                                                            CornerRadius=new CornerRadius(6),
                                                            Background="#FFF",
                                                            Padding=new Thickness(8),
                                                            Child=new DataGrid()
                                                            {
                                                            Name="dataGridInGroup",
                                                            PresenterFor=this,
                                                            FontSize=12,
                                                            Width="100%",
                                                            Height="100%",
                                                            MinHeight=100,
                                                            AutoGenerateColumns=false,
                                                            SelectionMode=DataGridSelectionMode.Extended,
                                                            SelectionUnit=DataGridSelectionUnit.FullRow,
                                                            Columns =
                                                            {
                                                            new DataGridTextColumn() { Header = "类型", CanUserSort=false,Binding = new DataGridBinding("AppType"), Width = "*" },
                                                            new DataGridTextColumn() { Header = "名称", CanUserSort=false,Binding = new DataGridBinding("AppName"), Width = "*" },
                                                            new DataGridTextColumn() { Header = "账户", CanUserSort=false,Binding = new DataGridBinding("CurrentUser"), Width = "*" },
                                                            new DataGridTemplateColumn() { Header = "操作", Width=98, CellTemplate=typeof(EditGroupAppOperationCellTemplate) },
                                                        },
                                                        Bindings ={ { "Items", nameof(EditGroupWindowVM.AppsInGroup) } },
                                                }
                                                }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }));
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            T.InitCultureOnLoaded(this);
            // The arrow handlers read these grids' selections.
            dataGridNotInGroup = FindPresenterByName<DataGrid>("dataGridNotInGroup");
            dataGridInGroup = FindPresenterByName<DataGrid>("dataGridInGroup");
        }
    }

}
