/*
 * Grid cell with three buttons for the row's sub-account: manage resources, reset the password in
 * a modal, or confirm deletion and then reload the current user's sub-account list.
 */
using CPF;
using CPF.Controls;
using CPF.Drawing;
using CPF.Shapes;
using System;
using TransApp.Controls.MessageBox;
using MessageBox = TransApp.Controls.MessageBox.MessageBox;
using TransApp.SupabaseClient.Models;
using TransApp.Utils;
using TransApp.ViewModel;

namespace TransApp.View
{
    public class UserSubAccountOperationCellTemplate : DataGridCellTemplate
    {
        protected override void InitializeComponent()
        {
            this.Classes = "DataGridCell";
            this.BorderType = BorderType.BorderThickness;
            this.BorderThickness = new CPF.Thickness(0, 0, 1, 0);

            if (IsRootInDesignMode)
            {
                this.Width = 180;
                this.Height = 30;
            }
            else
            {
                this.Width = "100%";
                this.Height = "100%";
            }

            this.Children.Add(new Button() { Classes = "primary", Width = 55, MarginLeft = 4, Content = "资源管理"
                , Commands = { { "Click" , (s,e)=>{
                    var data = this.Cell.DataContext as UserProfilesModel;
                    var vm = new SubAccountResourceManageWindowVM(this.CommandContext as UserCenterVM,data);
                    var window = new SubAccountResourceManageWindow() { DataContext = vm,CommandContext= vm};
                    window.ShowDialog();
                } } } });
            this.Children.Add(new Button() {   Width = 55, MarginLeft = 65, Content = "重置密码"
                , Commands = { { "Click" , (s,e)=>{
                    var data = this.Cell.DataContext as UserProfilesModel;
                
                    var vm = new ResetSubAccountPasswordWindowVM(this.CommandContext as UserCenterVM,data.Id);
                    var window = new ResetSubAccountPasswordWindow() { DataContext = vm,CommandContext= vm};
                    window.ShowDialog();
                } } } });
            this.Children.Add(new Button() { Classes = "danger", Width = 35, MarginLeft = 126, Content = "删除"
                , Commands = { { "Click" , async (s,e)=>{
                    var data = this.Cell.DataContext as UserProfilesModel;
                     var dialogResult = MessageBox.Show($"你确认要删除子账户{data.userName}吗？","删除子账户", MessageBoxButton.OKCancel, MessageBoxImage.Question, null);
                     if (dialogResult.ToString()=="OK")
                     {
                         var userUtil = this.CommandContext as UserCenterVM;
                         await userUtil.DeleteSubAccount(data.Id);
                       
                         userUtil.UserProfilesByParentId(CurrentUserUtil.Instance.CurrentUser.userId);
                         MessageBox.Show("删除成功", null);
                     }
                } } } });
            this.Commands.Add("MouseDown", (s, e) => {
                this.Focus();
            });
        }
    }
}
