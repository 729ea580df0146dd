/*
 * Holds the name and password typed into the create-sub-account dialog and passes them unchanged
 * to UserCenterVM.CreateSubAccountAsync, whose boolean result becomes the submit result.
 */
using System;
using CPF;
using System.Threading.Tasks;

namespace TransApp.ViewModel
{
    /// <summary>
    /// 创建子用户窗口 ViewModel：保存用户名 / 密码。
    /// </summary>
    internal class CreateSubAccountWindowVM : CpfObject
    {
        private readonly UserCenterVM _userCenterVm;

        public CreateSubAccountWindowVM(UserCenterVM userCenterVm)
        {
            _userCenterVm = userCenterVm;
            SubAccountName = string.Empty;
            Password = string.Empty;
        }

        public string SubAccountName
        {
            get => (string)GetValue();
            set => SetValue<string>(value);
        }

        public string Password
        {
            get => (string)GetValue();
            set => SetValue<string>(value);
        }

        public async Task<bool> TrySubmitAsync()
        {
            // Values pass through without trimming or validation in this class.
            return await _userCenterVm.CreateSubAccountAsync(SubAccountName, Password);
        }
    }
}
