/*
 * Backs a batch sub-account creation dialog that holds a count and a username prefix.
 * TryCreateAsync validates both, builds numbered usernames with random passwords and creates each
 * account in turn through the shared UserCenterVM. Each attempt, successful or not, adds one
 * BatchCreateSubAccountResult, so the caller gets a list it can show row by row. A validation
 * failure comes back as a single failed row with an empty username, not as an exception.
 */
using System.Text.RegularExpressions;
using System.Text;
using System.Threading.Tasks;
using CPF;

namespace TransApp.ViewModel
{
    /// <summary>批量创建子用户窗口的 ViewModel，承载数量与前缀字段。</summary>
    internal class BatchCreateSubAccountWindowVM : CpfObject
    {
        /// <summary>
        /// Shared user-center view model that performs the actual creation; it is passed in by the
        /// caller and not null-checked here.
        /// </summary>
        private readonly UserCenterVM _userCenterVm;

        public BatchCreateSubAccountWindowVM(UserCenterVM userCenterVm)
        {
            _userCenterVm = userCenterVm;
            // Defaults shown when the dialog opens: ten accounts with the prefix "sub".
            Count = 10;
            Prefix = "sub";
        }

        /// <summary>拟创建的账号数量。</summary>
        public int Count
        {
            get => GetValue<int>();
            set => SetValue(value);
        }

        /// <summary>用户名前缀；将与自动编号序列 1001、1002… 组合为完整用户名。</summary>
        public string Prefix
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        /// <summary>
        /// 校验参数后按序调用 <see cref="UserCenterVM.TryCreateSubAccountAsync"/> 批量创建；
        /// 失败时记录错误文本，未返回错误文本时使用「创建失败」。
        /// </summary>
        public async Task<System.Collections.Generic.List<BatchCreateSubAccountResult>> TryCreateAsync()
        {
            var prefix = (Prefix ?? string.Empty).Trim();
            var count = Count;
            // Count is clamped rather than rejected: 0 or a negative number becomes 1, and 80
            // becomes 50, so at most 50 requests run per batch.
            if (count < 1)
            {
                count = 1;
            }

            if (count > 50)
            {
                count = 50;
            }

            // The empty check runs before the pattern check, so a blank or whitespace-only prefix
            // gets its own message in a one-row list with Ok false.
            if (string.IsNullOrEmpty(prefix))
            {
                return new System.Collections.Generic.List<BatchCreateSubAccountResult>
                {
                    new BatchCreateSubAccountResult
                    {
                        UserName = string.Empty,
                        Password = string.Empty,
                        Ok = false,
                        Error = "请输入用户名前缀。"
                    }
                };
            }

            // Only ASCII letters, digits and underscore are accepted, 1 to 40 characters after
            // trimming; for example "sub-a" fails.
            if (!Regex.IsMatch(prefix, @"^[a-zA-Z0-9_]{1,40}$"))
            {
                return new System.Collections.Generic.List<BatchCreateSubAccountResult>
                {
                    new BatchCreateSubAccountResult
                    {
                        UserName = string.Empty,
                        Password = string.Empty,
                        Ok = false,
                        Error = "用户名前缀仅支持字母、数字和下划线，长度 1～40。"
                    }
                };
            }

            var list = new System.Collections.Generic.List<BatchCreateSubAccountResult>(count);
            for (var i = 1; i <= count; i++)
            {
                // Numbering starts at 1001: prefix "sub" with count 3 yields sub1001, sub1002 and
                // sub1003, so repeated batches with the same prefix produce the same names.
                var userName = $"{prefix}{1000 + i}";
                var password = GeneratePassword(10);
                // Each request is awaited before the next starts, and a failure does not stop the
                // loop. Message boxes are suppressed, so outcomes are reported only through the
                // returned list.
                var (ok, error) = await _userCenterVm.TryCreateSubAccountAsync(userName, password, showSuccessMessage: false, showErrorMessage: false);
                // Failed rows keep the generated password, and a null or empty error becomes the
                // generic failure text.
                list.Add(new BatchCreateSubAccountResult
                {
                    UserName = userName,
                    Password = password,
                    Ok = ok,
                    Error = ok ? string.Empty : string.IsNullOrEmpty(error) ? "创建失败" : error
                });
            }

            return list;
        }

        /// <summary>
        /// Fills a byte array from the cryptographic generator and maps each byte to the
        /// 57-character alphabet by modulo; lengths below 6 are raised to 6. The alphabet leaves
        /// out I, O, l, 0 and 1. For example, a byte of 200 gives 200 % 57 = 29, which is the
        /// character f.
        /// </summary>
        private static string GeneratePassword(int length)
        {
            if (length < 6)
            {
                length = 6;
            }

            const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";
            var bytes = new byte[length];
            System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
            var sb = new System.Text.StringBuilder(length);
            for (var i = 0; i < length; i++)
            {
                sb.Append(chars[bytes[i] % chars.Length]);
            }

            return sb.ToString();
        }
    }

    /// <summary>单条子账号创建结果，供反馈页列表展示。</summary>
    internal class BatchCreateSubAccountResult
    {
        /// <summary>
        /// Ok is false both for validation errors and for failed requests; Error stays empty on
        /// success.
        /// </summary>
        public bool Ok { get; set; }

        public string UserName { get; set; } = string.Empty;

        public string Password { get; set; } = string.Empty;

        public string Error { get; set; } = string.Empty;
    }
}
