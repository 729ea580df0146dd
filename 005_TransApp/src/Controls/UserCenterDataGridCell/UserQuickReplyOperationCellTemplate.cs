/*
 * Grid cell with edit and delete buttons for the row's quick reply: edit opens a modal editor, and
 * delete asks for confirmation before calling the user-center view model.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using CPF.Shapes;
using System;
using TransApp.Controls.MessageBox;
using MessageBox = TransApp.Controls.MessageBox.MessageBox;
using TransApp.SupabaseClient.Models;
using TransApp.ViewModel;

namespace TransApp.View
{
    public class UserQuickReplyOperationCellTemplate : DataGridCellTemplate
    {
        protected override void InitializeComponent()
        {
            this.Classes = "DataGridCell";
            this.BorderType = BorderType.BorderThickness;
            this.BorderThickness = new CPF.Thickness(0, 0, 1, 0);

            if (IsRootInDesignMode)
            {
                this.Width = 120;
                this.Height = 30;
            }
            else
            {
                this.Width = "100%";
                this.Height = "100%";
            }

            this.Children.Add(new Button() { Classes = "primary", Width = 45, MarginLeft = 6, Content = "编辑"
                , Commands = { { "Click" , (s,e)=>{
                    var data = this.Cell.DataContext as QuickReplyModel;
                    var vm = new QuickReplyEditWindowVM(this.CommandContext as UserCenterVM,data);
                    var window = new QuickReplyEditWindow() { DataContext = vm,CommandContext= vm};
                    window.ShowDialog();
                } } } });
            this.Children.Add(new Button() { Classes = "danger", Width = 45, MarginLeft = 58, Content = "删除"
                , Commands = { { "Click" , async (s,e)=>{
                    var data = this.Cell.DataContext as QuickReplyModel;
                    var dialogResult = MessageBox.Show($"你确认要删除快捷回复「{data.name}」吗？","删除快捷回复", MessageBoxButton.OKCancel, MessageBoxImage.Question, null);
                    if (dialogResult.ToString()=="OK")
                    {
                        await (this.CommandContext as UserCenterVM).DeleteQuickReplyAsync(data);
                    }
                   
                } } } });

            this.Commands.Add("MouseDown", (s, e) => {
                this.Focus();
            });
        }
    }
}
