/*
 * Validates a new password for one sub-account and submits it through
 * UserCenterVM.ResetSubAccountPassword. Each failed check, and a null result, shows a message box
 * and returns false; true means the reset succeeded.
 */
using System;
using System.Threading.Tasks;
using CPF;
using TransApp.Controls.MessageBox;

namespace TransApp.ViewModel
{
    internal class ResetSubAccountPasswordWindowVM : CpfObject
    {
        private readonly UserCenterVM _userCenterVm;
        private readonly string _subAccountId;

        public ResetSubAccountPasswordWindowVM(UserCenterVM userCenterVm, string subAccountId)
        {
            _userCenterVm = userCenterVm ?? throw new ArgumentNullException(nameof(userCenterVm));
            _subAccountId = subAccountId ?? throw new ArgumentNullException(nameof(subAccountId));

            NewPassword = string.Empty;
            ConfirmPassword = string.Empty;
        }

        public string NewPassword
        {
            get => (string)GetValue();
            set => SetValue(value);
        }

        public string ConfirmPassword
        {
            get => (string)GetValue();
            set => SetValue(value);
        }

        public async Task<bool> TrySubmitAsync()
        {
            // Null inputs become empty strings, so the checks below never see null.
            var newPassword = NewPassword ?? string.Empty;
            var confirmPassword = ConfirmPassword ?? string.Empty;

            // Checks run in order: blank, shorter than 6 characters, then mismatch with the
            // confirmation; "abc12" stops at the length check. A password of six or more
            // characters that contains spaces is accepted as typed.
            if (string.IsNullOrWhiteSpace(newPassword))
            {
                MessageBox.Show("请输入新密码！", "提示");
                return false;
            }

            if (newPassword.Length < 6)
            {
                MessageBox.Show("密码应至少包含6个字符！", "提示");
                return false;
            }

            if (newPassword != confirmPassword)
            {
                MessageBox.Show("两次输入的密码不一致！", "提示");
                return false;
            }

            var customer = await _userCenterVm.ResetSubAccountPassword(_subAccountId, newPassword);
            // A null customer is the only failure signal from the reset call.
            if (customer == null)
            {
                MessageBox.Show("密码修改失败，请稍后再试。", "提示");
                return false;
            }

            MessageBox.Show("密码修改成功。", "提示");
            return true;
        }
    }
}
