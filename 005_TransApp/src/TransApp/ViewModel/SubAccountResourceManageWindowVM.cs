/*
 * Builds the dialog for moving character and token quota from the signed-in main account to one
 * sub-account. The constructor snapshots both accounts' balances and seeds the read-only labels.
 * Each edit to an allocation box recomputes the "after" preview. TrySubmitAsync validates the
 * inputs against the snapshot, calls UserCenterVM to perform the transfer, and then asks it to
 * reload the sub-account list.
 */
using System;
using System.Threading.Tasks;
using CPF;
using Supabase.Realtime.Models;
using TransApp.Controls.MessageBox;
using TransApp.SupabaseClient.Models;
using TransApp.Utils;

namespace TransApp.ViewModel
{
    /// <summary>
    /// 为子账户分配字符 / Token（弹出对话框使用的 ViewModel）。
    /// </summary>
    class SubAccountResourceManageWindowVM : CpfObject
    {
        /// <summary>
        /// The four balances below are captured once at construction, so later changes to the main
        /// account are not seen by the preview or by the limit checks in TrySubmitAsync.
        /// </summary>
        private readonly UserCenterVM _userCenterVm;
        private readonly int _mainAvailableChar;
        private readonly int _mainAvailableToken;
        private readonly int _subExistingChar;
        private readonly int _subExistingToken;

        public SubAccountResourceManageWindowVM(UserCenterVM userCenterVm, UserProfilesModel subUser)
        {
            _userCenterVm = userCenterVm ?? throw new ArgumentNullException(nameof(userCenterVm));
            if (subUser == null)
            {
                throw new ArgumentNullException(nameof(subUser));
            }

            SubAccountId = subUser.Id;
            _mainAvailableChar = CurrentUserUtil.Instance.AvailableChar;
            // The main account's token limit is read from AiChar, not from a field named for
            // tokens.
            _mainAvailableToken = CurrentUserUtil.Instance.AiChar;
            _subExistingChar = subUser.available_characters;
            _subExistingToken = subUser.available_token;

            // The name falls back from userName to fullName, and to the literal "子账户" only when
            // fullName is null. An empty fullName stays empty.
            SubAccountDisplayName = !string.IsNullOrEmpty(subUser.userName) ? subUser.userName : subUser.fullName ?? "子账户";
            SubAccountCaptionText = "子账户：" + SubAccountDisplayName;

            MainAvailableCharactersText = _mainAvailableChar.ToString();
            MainAvailableTokensText = _mainAvailableToken.ToString();
            SubExistingCharactersText = _subExistingChar.ToString();
            SubExistingTokensText = _subExistingToken.ToString();

            // Each of these setters already runs RefreshAfterPreview. The explicit call after them
            // keeps the preview filled even if the setters change.
            AllocateCharactersText = "0";
            AllocateTokensText = "0";
            RefreshAfterPreview();
        }

        /// <summary>被管理的子账户 Id</summary>
        public string SubAccountId
        {
            get => (string)GetValue();
            set => SetValue(value);
        }

        /// <summary>子账户显示名（只读标签）</summary>
        public string SubAccountDisplayName
        {
            get => (string)GetValue();
            set => SetValue(value);
        }

        public string SubAccountCaptionText
        {
            get => (string)GetValue();
            set => SetValue(value);
        }

        /// <summary>主账户当前可用字符（只读提示）</summary>
        public string MainAvailableCharactersText
        {
            get => (string)GetValue();
            set => SetValue(value);
        }

        /// <summary>主账户当前可用 Token（只读提示）</summary>
        public string MainAvailableTokensText
        {
            get => (string)GetValue();
            set => SetValue(value);
        }

        /// <summary>子账户当前可用字符（只读提示）</summary>
        public string SubExistingCharactersText
        {
            get => (string)GetValue();
            set => SetValue(value);
        }

        /// <summary>子账户当前可用 Token（只读提示）</summary>
        public string SubExistingTokensText
        {
            get => (string)GetValue();
            set
            {
                SetValue(value);
            }
        }

        /// <summary>本次分配的字符数（输入）</summary>
        public string AllocateCharactersText
        {
            get => (string)GetValue();
            set
            {
                SetValue(value);
                RefreshAfterPreview();
            }
        }

        /// <summary>本次分配的 Token 数（输入）</summary>
        public string AllocateTokensText
        {
            get => (string)GetValue();
            set
            {
                SetValue(value);
                RefreshAfterPreview();
            }
        }

        /// <summary>分配后子账户可用字符（预览）</summary>
        public string SubAfterCharactersText
        {
            get => (string)GetValue();
            set => SetValue(value);
        }

        /// <summary>分配后子账户可用 Token（预览）</summary>
        public string SubAfterTokensText
        {
            get => (string)GetValue();
            set => SetValue(value);
        }

        /// <summary>
        /// Adds the parsed allocation to the sub-account's existing balance. For example, existing
        /// 100 characters with input "30" shows 130. Input "abc" or "-5" parses to 0 and shows 100.
        /// </summary>
        private void RefreshAfterPreview()
        {
            int ac = ParseNonNegative(AllocateCharactersText);
            int at = ParseNonNegative(AllocateTokensText);
            SubAfterCharactersText = (_subExistingChar + ac).ToString();
            SubAfterTokensText = (_subExistingToken + at).ToString();
        }

        /// <summary>
        /// Treats null, blank, non-integer and overflowing text as 0 and clamps negatives to 0. For
        /// example, " 42 " gives 42, "-7" gives 0 and "99999999999" gives 0.
        /// </summary>
        private static int ParseNonNegative(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return 0;
            }

            if (!int.TryParse(s.Trim(), out var n))
            {
                return 0;
            }

            return Math.Max(0, n);
        }

        /// <summary>点击「确定」：校验并调用主 VM 执行。成功返回 true（可关闭窗口）。</summary>
        public async Task<bool> TrySubmitAsync()
        {
            // A blank box counts as 0, but non-blank text must parse as an int or the dialog stays
            // open with a message.
            var chStr = AllocateCharactersText?.Trim() ?? "";
            var tkStr = AllocateTokensText?.Trim() ?? "";
            if (chStr.Length > 0 && !int.TryParse(chStr, out _))
            {
                MessageBox.Show("「分配字符」请输入有效整数。", "提示");
                return false;
            }

            if (tkStr.Length > 0 && !int.TryParse(tkStr, out _))
            {
                MessageBox.Show("「分配 Token」请输入有效整数。", "提示");
                return false;
            }

            // Integers that pass the check above but are negative become 0 here, so a negative
            // amount is never sent.
            int ac = ParseNonNegative(AllocateCharactersText);
            int at = ParseNonNegative(AllocateTokensText);

            // The limits compare against the main-account snapshot. For example, with 500
            // available characters, 500 is accepted and 501 is rejected.
            if (ac > _mainAvailableChar)
            {
                MessageBox.Show("分配字符不能超过主账户当前可用字符。", "提示");
                return false;
            }

            if (at > _mainAvailableToken)
            {
                MessageBox.Show("分配 Token 不能超过主账户当前可用 Token。", "提示");
                return false;
            }

            // Sends the amount to add, not the new total. A null result is the only failure
            // signal. ConfigureAwait(true) resumes on the captured context, so the message boxes
            // below are shown from there.
            if (await _userCenterVm.SubAccountResourceManage(SubAccountId, ac, at).ConfigureAwait(true) == null)
            {
                MessageBox.Show("资源分配失败，请稍后再试。", "提示");
                return false;
            }
            MessageBox.Show("资源分配成功。", "提示");
            // Reloads the sub-accounts of the current user so the parent list shows the new
            // balances. A true return tells the window it may close.
            _userCenterVm.UserProfilesByParentId(CurrentUserUtil.Instance.CurrentUser.userId);
            return true;
        }
    }
}
