/*
 * Lays out the bulk-send form and binds every input, list and button to one GroupMessageVM
 * resolved from the container; apart from that reference the view keeps no state.
 */
using CPF;
using CPF.Controls;
using System.Linq;
using TransApp.Controls;
using TransApp.Core.Utils;
using TransApp.ViewModel;

namespace TransApp.View
{
    /// <summary>
    /// 群发消息（GroupMessageVM）：导入联系人（文字或 Excel）、选择已有联系人、按间隔定时发送并记录
    /// </summary>
    class GroupMessageView : Control
    {
        GroupMessageVM vm;

        protected override void InitializeComponent()
        {
            Width = "100%";
            Height = "100%";
            vm = IocUtil.Instance.Resolve<GroupMessageVM>();
            DataContext = vm;
            CommandContext = vm;
            Children.Add(new ScrollViewer
            {
                Width = "100%",
                Height = "100%",
                Content = new StackPanel
                {
                    Width = "100%",
                    Children =
                    {
                        new ElTextBox { Name = "inputContacts", Classes = "el-textbox", Placeholder = "输入联系人，用逗号分隔", Width = "96%", Height = 60, AcceptsReturn = true, Bindings = { { nameof(TextBox.Text), nameof(GroupMessageVM.InputContacts) } } },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            MarginTop = 4,
                            Children =
                            {
                                NewButton("importInput", "导入", (s, e) => vm.ImportInputContacts()),
                                NewButton("importExcel", "Excel导入", async (s, e) =>
                                {
                                    var paths = await new OpenFileDialog { Title = "Excel", Filters = { new FileDialogFilter { Name = "Excel", Extensions = "xlsx,xls" } } }.ShowAsync(Root as Window);
                                    if (paths != null && paths.Length > 0)
                                        vm.ImportExcelContacts(paths[0]);
                                }),
                                NewButton("template", "模板", (s, e) => new ImportContactsWindow().ShowDialog(Root as Window))
                            }
                        },
                        NewList("importContacts", nameof(GroupMessageVM.ImportContacts), 80),
                        NewButton("getContacts", "获取我的联系人", (s, e) => vm.GetHavedContacts()),
                        NewList("havedContacts", nameof(GroupMessageVM.HavedContacts), 80),
                        NewButton("selectAll", "全部选择", (s, e) =>
                        {
                            vm.HavedContactsSelected.Clear();
                            vm.HavedContactsSelected.AddRange(vm.HavedContacts.Concat(vm.ImportContactsSelected).Distinct().ToList());
                        }),
                        NewList("selectedContacts", nameof(GroupMessageVM.HavedContactsSelected), 80),
                        new ElSelect { Name = "names", Classes = "el-textbox", Placeholder = "快捷回复", Width = "96%", Height = 30, MarginTop = 4, Bindings = { { nameof(ElSelect.Items), nameof(GroupMessageVM.Names) }, { nameof(ElSelect.SelectedValue), nameof(GroupMessageVM.SelectName) } } },
                        new ElTextBox { Name = "msgContent", Classes = "el-textbox", Placeholder = "消息内容", Width = "96%", Height = 60, MarginTop = 4, AcceptsReturn = true, Bindings = { { nameof(TextBox.Text), nameof(GroupMessageVM.MsgContent) } } },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            MarginTop = 4,
                            Children =
                            {
                                new TextBlock { Text = "间隔(秒)" },
                                new ElTextBox { Name = "startInterval", Classes = "single,el-textbox", Width = 40, Height = 26, MarginLeft = 4, Bindings = { { nameof(TextBox.Text), nameof(GroupMessageVM.StartInterval), null, BindingMode.TwoWay, (int n) => n.ToString(), (string t) => int.TryParse(t, out var n) ? n : 10 } } },
                                new TextBlock { Text = "-", MarginLeft = 4 },
                                new ElTextBox { Name = "endInterval", Classes = "single,el-textbox", Width = 40, Height = 26, MarginLeft = 4, Bindings = { { nameof(TextBox.Text), nameof(GroupMessageVM.EndInterval), null, BindingMode.TwoWay, (int n) => n.ToString(), (string t) => int.TryParse(t, out var n) ? n : 15 } } }
                            }
                        },
                        NewButton("start", "开始群发", (s, e) => vm.StartGroupSend()),
                        NewList("logs", nameof(GroupMessageVM.Logs), 120)
                    }
                }
            });
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Relies on InitializeComponent having already stored vm, and runs the view model's
            // setup after the base initialisation.
            vm.Init();
        }

        static ElButton NewButton(string name, string content, System.Action<CpfObject, object> click) => new ElButton
        {
            Name = name,
            Content = content,
            Classes = "primary",
            IconPostion = IconPostion.None,
            Height = 28,
            MarginTop = 4,
            MarginLeft = 4,
            Commands = { { nameof(Button.Click), click } }
        };

        /// <summary>
        /// Items is bound by property path against the shared DataContext, so each list shows the
        /// named view-model collection.
        /// </summary>
        static ListBox NewList(string name, string items, float height) => new ListBox
        {
            Name = name,
            Width = "96%",
            Height = height,
            MarginTop = 4,
            Bindings = { { nameof(ListBox.Items), items } }
        };
    }
}
