/*
 * Backs the change-password dialog. TrySubmit validates the two entered passwords locally, reports
 * the first problem in a message box, and only when every check passes forwards the new password
 * to MainWindowVM.changePassword.
 */
using System;
using CPF;
using TransApp.Controls.MessageBox;

namespace TransApp.ViewModel
{
    /// <summary>
    /// 修改密码窗口 ViewModel：承载新密码 / 确认密码及本地校验逻辑；
    /// 校验通过后委托 <see cref="MainWindowVM.changePassword"/> 执行实际改密请求。
    /// </summary>
    internal class ChangePasswordWindowVM : CpfObject
    {
        private readonly MainWindowVM _mainVm;

        public ChangePasswordWindowVM(MainWindowVM mainVm)
        {
            // A null main view model is rejected at construction, so TrySubmit can call it without
            // further checks.
            _mainVm = mainVm ?? throw new System.ArgumentNullException(nameof(mainVm));
            NewPassword = string.Empty;
            ConfirmPassword = string.Empty;
        }

        public string NewPassword
        {
            get => (string)GetValue();
            set => SetValue<string>(value);
        }

        public string ConfirmPassword
        {
            get => (string)GetValue();
            set => SetValue<string>(value);
        }

        /// <summary>
        /// 执行本地校验 → 调用改密接口 → 给出结果提示；
        /// 校验失败时提示原因并返回 false。
        /// 校验通过时调用改密接口、提示“密码修改成功”并返回 true。
        /// </summary>
        public bool TrySubmit()
        {
            // Null inputs are treated as empty, so an unset field fails the first check instead of
            // throwing.
            var newPwd = NewPassword ?? string.Empty;
            var confirmPwd = ConfirmPassword ?? string.Empty;

            if (string.IsNullOrWhiteSpace(newPwd))
            {
                MessageBox.Show("请输入新密码！", "提示");
                return false;
            }

            // Checks run in order: blank, then shorter than 6, then mismatch. The length counts
            // every character, so "  abcd" (six characters including spaces) passes.
            if (newPwd.Length < 6)
            {
                MessageBox.Show("密码应至少包含6个字符！", "提示");
                return false;
            }

            if (newPwd != confirmPwd)
            {
                MessageBox.Show("两次输入的密码不一致！", "提示");
                return false;
            }

            // This is the only path that returns true; the success prompt follows directly after
            // the call.
            _mainVm.changePassword(newPwd);
            MessageBox.Show("密码修改成功。", "提示");
            return true;
        }
    }
}
