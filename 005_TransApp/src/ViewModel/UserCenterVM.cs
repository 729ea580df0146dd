/*
 * A view model for the user-center screen that holds bindable filters and result lists for
 * translation history, quick replies and the current user's sub-accounts. The constructor loads
 * all three lists. History loads synchronously from the translate service. Quick replies and
 * sub-account profiles load through Supabase-backed services whose async void calls finish after
 * the constructor has returned. Sub-account creation, deletion, password reset and resource
 * allocation are POST requests to endpoints under Globals.RouteUrl, each carrying the current
 * Supabase session's access token as a bearer header. Each list refresh assigns a new Collection
 * before filling it, rather than clearing the old one.
 */
using CPF;
using LiteDB;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TransApp.Controls.MessageBox;
using TransApp.Core.Service;
using TransApp.Core.Service.impl;
using TransApp.Core.Utils;
using TransApp.SupabaseClient.Service.impl;
using TransApp.Utils;
using static TransApp.SupabaseClient.Models.TasksModel;

namespace TransApp.ViewModel
{
    internal class UserCenterVM : CpfObject
    {
        /// <summary>
        /// Constructed directly, while the Supabase client and quick-reply service are resolved
        /// from IocUtil when the view model is created.
        /// </summary>
        ITranslateService translateService = new TranslateService();
        /// <summary>
        /// The client whose current session supplies the bearer token for the delete, reset and
        /// resource-allocation requests.
        /// </summary>
        Supabase.Client supabase = IocUtil.Instance.Resolve<Supabase.Client>();
        IQuickReplyService quickReplyService = IocUtil.Instance.Resolve<IQuickReplyService>();
        public UserCenterVM()
        {
            // Both lists start empty so bindings have a collection before results arrive;
            // UserProfiles is not set here and stays unset until UserProfilesByParentId completes.
            TranslateHistoryItems = new Collection<UserCenterTranslateHistoryItemVM>();
            QuickReplyItems = new Collection<SupabaseClient.Models.QuickReplyModel>();
            QueryAppName = string.Empty;
            // With both flags true, the first history query asks for successful and failed records
            // alike.
            QuerySuccess = true;
            QueryFailure = true;
            QueryQuickReplyName = string.Empty;
            QueryQuickReplyLabel = string.Empty;
            QueryQuickReplyIsPublic = true;
            // History is filled before the constructor returns; the next two calls are async void,
            // so their lists are replaced later, whenever their awaits finish.
            QueryTranslateHistory();
            QueryQuickReplyList();
            UserProfilesByParentId(CurrentUserUtil.Instance.CurrentUser.userId);
        }

        /// <summary>
        /// 查询应用名称
        /// </summary>
        public string QueryAppName { get => GetValue<string>(); set => SetValue(value); }
        /// <summary>
        /// 查询成功翻译历史
        /// </summary>
        public bool QuerySuccess { get => GetValue<bool>(); set => SetValue(value); }
        /// <summary>
        /// 查询失败翻译历史
        /// </summary>
        public bool QueryFailure { get => GetValue<bool>(); set => SetValue(value); }

        /// <summary>
        /// 翻译历史列表
        /// </summary>
        public Collection<UserCenterTranslateHistoryItemVM> TranslateHistoryItems { get => GetValue<Collection<UserCenterTranslateHistoryItemVM>>(); set => SetValue(value); }
        /// <summary>
        /// 账号列表
        /// </summary>
        public Collection<SupabaseClient.Models.UserProfilesModel> UserProfiles { get => GetValue<Collection<SupabaseClient.Models.UserProfilesModel>>(); set => SetValue(value); }

        /// <summary>
        /// 快捷回复名称查询条件
        /// </summary>
        public string QueryQuickReplyName { get => GetValue<string>(); set => SetValue(value); }

        /// <summary>
        /// 快捷回复标签查询条件
        /// </summary>
        public string QueryQuickReplyLabel { get => GetValue<string>(); set => SetValue(value); }

        /// <summary>
        /// 快捷回复是否公共查询条件
        /// </summary>
        public bool QueryQuickReplyIsPublic { get => GetValue<bool>(); set => SetValue(value); }

        /// <summary>
        /// 快捷回复列表
        /// </summary>
        public Collection<SupabaseClient.Models.QuickReplyModel> QuickReplyItems { get => GetValue<Collection<SupabaseClient.Models.QuickReplyModel>>(); set => SetValue(value); }

        /// <summary>
        /// 根据父账号ID查询账户列表
        /// </summary>
        /// <param name="parentId"></param>
        public async void UserProfilesByParentId(string parentId)
        {
            // A new UserProfilesService is built on each call around the container's Supabase
            // client; the result replaces UserProfiles wholesale.
            var lists = await new SupabaseClient.Service.impl.UserProfilesService(IocUtil.Instance.Resolve<Supabase.Client>()).UserProfilesByParentId(parentId);
            UserProfiles = new Collection<SupabaseClient.Models.UserProfilesModel>();
            UserProfiles.AddRange(lists.ToList());
        }

        /// <summary>
        /// 创建子账户
        /// </summary>
        /// <returns></returns>
        public async Task<bool> CreateSubAccountAsync(string displayName, string password)
        {
            // Convenience wrapper that shows both success and error dialogs and keeps only the
            // success flag, discarding the error text.
            var (ok, _) = await TryCreateSubAccountAsync(displayName, password, showSuccessMessage: true, showErrorMessage: true);
            return ok;
        }

        /// <summary>
        /// 创建子账户
        /// </summary>
        public async Task<(bool Success, string ErrorMessage)> TryCreateSubAccountAsync(string displayName, string password, bool showSuccessMessage, bool showErrorMessage)
        {
            // A null name counts as empty and surrounding spaces are trimmed; the password is not
            // trimmed, so its spaces count toward its length.
            var name = (displayName ?? string.Empty).Trim();
            var pwd = password ?? string.Empty;

            // Each validation failure returns the same text it would show, and the dialog appears
            // only when showErrorMessage is set, so callers can display the message themselves.
            if (string.IsNullOrEmpty(name))
            {
                if (showErrorMessage)
                    MessageBox.Show("请输入子账户名称。", "提示");
                return (false, "请输入子账户名称。");
            }

            // Only ASCII letters, digits and underscore are accepted, 1 to 64 characters; for
            // example "shop_01" passes, while "shop-01" or a name with a space fails.
            if (!Regex.IsMatch(name, "^[a-zA-Z0-9_]{1,64}$"))
            {
                if (showErrorMessage)
                    MessageBox.Show("子账户名称仅支持字母、数字和下划线，长度 1～64。", "提示");
                return (false, "子账户名称仅支持字母、数字和下划线，长度 1～64。");
            }

            // Length is counted in UTF-16 characters: "12345" is rejected and "123456" passes.
            if (string.IsNullOrEmpty(pwd) || pwd.Length < 6)
            {
                if (showErrorMessage)
                    MessageBox.Show("密码应至少包含 6 个字符。", "提示");
                return (false, "密码应至少包含 6 个字符。");
            }

            // The parent is the logged-in user; without one there is no account to attach the
            // sub-account to.
            var parentId = CurrentUserUtil.Instance.CurrentUser?.userId;
            if (string.IsNullOrEmpty(parentId))
            {
                if (showErrorMessage)
                    MessageBox.Show("未获取到当前登录用户，请重新登录。", "提示");
                return (false, "未获取到当前登录用户，请重新登录。");
            }

            var email = name + "@local.app";
            var supabase = IocUtil.Instance.Resolve<Supabase.Client>();
            try
            {
                // Certificate checking for this call uses the callback from CertUtil instead of
                // default validation.
                var rcOptions = new RestClientOptions(Globals.RouteUrl + "/api/User/CreateSubAccount")
                { RemoteCertificateValidationCallback = CertUtil.CreateRestSharpValidation() };
                var client = new RestClient(rcOptions);
                // The body sends the built email as SubAccountName together with the password.
                var dic = new Dictionary<string, string>
                {
                    { "SubAccountName", email},
                    { "Password", password},
                };
                var json = JsonConvert.SerializeObject(dic);
                var request = new RestRequest()
                    .AddHeader("Authorization", "Bearer " + supabase.Auth.CurrentSession.AccessToken)
                    .AddStringBody(json, ContentType.Json);
                request.Method = Method.Post;
                // A non-success response is turned into an exception carrying the response body,
                // or RestSharp's error message when there is no body, so both failure paths meet
                // in the catch block below.
                var response = await client.ExecuteAsync(request);
                if (response.IsSuccessful)
                {
                    // Refreshes the account list without awaiting it; the success dialog can
                    // appear before the list updates.
                    UserProfilesByParentId(parentId);
                    if (showSuccessMessage)
                        MessageBox.Show("子账户创建成功。登录账号为：" + name + "（与「名称」组合保证唯一）", "提示");
                }
                else
                    throw new Exception(response.Content ?? response.ErrorMessage);

                return (true, string.Empty);
            }
            catch (Exception ex)
            {
                // A case-insensitive substring check maps the two duplicate-user markers to a
                // "name already taken" message; any other error text is shown and returned
                // unchanged.
                var raw = ex.Message ?? string.Empty;
                string? msg;
                if (raw.IndexOf("user_already_exists", StringComparison.OrdinalIgnoreCase) >= 0
                    || raw.IndexOf("User already registered", StringComparison.OrdinalIgnoreCase) >= 0)
                    msg = "该名称已被占用，请更换名称。";
                else
                    msg = raw;
                if (showErrorMessage)
                    MessageBox.Show(msg, "创建失败");
                return (false, msg);
            }
        }

        /// <summary>
        /// 查询翻译历史列表
        /// </summary>
        public void QueryTranslateHistory()
        {
            // Maps each history record to a row: null strings become empty, character counts are
            // the string lengths (0 for null), Tokens is fixed at 0 and the success flag becomes a
            // text label. Sorting uses the formatted createdAt string, and its fixed-width
            // zero-padded format makes text order match time order.
            var value = translateService.QueryTranslateHistory(QueryAppName, QuerySuccess, QueryFailure)
                .Select(item => new UserCenterTranslateHistoryItemVM
                {
                    AppType = item.AppType,
                    AppName = item.AppName,
                    CustomerName = item.ConversationId ?? string.Empty,
                    TranslationRoute = item.TranslationRoute,
                    SourceLanguage = item.Lang ?? string.Empty,
                    TargetLanguage = item.LangTarget ?? string.Empty,
                    OriginalText = item.Message ?? string.Empty,
                    TranslatedText = item.TranslatedText ?? string.Empty,
                    SourceCharCount = (item.Message?.Length ?? 0),
                    TargetCharCount = (item.TranslatedText?.Length ?? 0),
                    Tokens = 0,
                    ElapsedMilliseconds = item.ElapsedMilliseconds,
                    createdAt = item.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                    Succeeded = item.Succeeded ? "成功" : "失败",
                })
                .OrderByDescending(x => x.createdAt)
                .ToList();
            TranslateHistoryItems = new Collection<UserCenterTranslateHistoryItemVM>();
            TranslateHistoryItems.AddRange(value);
        }

        /// <summary>
        /// 查询快捷回复列表
        /// </summary>
        public async void QueryQuickReplyList()
        {
            // Without a logged-in user the list is emptied and the service is not called.
            var userId = CurrentUserUtil.Instance.CurrentUser?.userId;
            if (string.IsNullOrEmpty(userId))
            {
                QuickReplyItems = new Collection<SupabaseClient.Models.QuickReplyModel>();
                return;
            }

            // Rows are filtered again so only replies whose user_id matches the current user,
            // compared case-insensitively as text, are kept; newest come first by created_at.
            var value = (await quickReplyService.GetQuickReplyList(userId, QueryQuickReplyIsPublic, QueryQuickReplyLabel, QueryQuickReplyName))
                .Where(item => item.user_id.ToString().Equals(userId, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(item => item.created_at)
                .ToList();
            QuickReplyItems = new Collection<SupabaseClient.Models.QuickReplyModel>();
            QuickReplyItems.AddRange(value);
        }

        /// <summary>
        /// 保存快捷回复
        /// </summary>
        public async Task<bool> SaveQuickReplyAsync(SupabaseClient.Models.QuickReplyModel quickReply)
        {
            if (quickReply == null)
            {
                MessageBox.Show("快捷回复内容无效。", "提示");
                return false;
            }

            // Name, label and content are trimmed in place on the caller's object; a blank type
            // defaults to "text".
            quickReply.name = quickReply.name?.Trim();
            quickReply.label = quickReply.label?.Trim();
            quickReply.type = string.IsNullOrWhiteSpace(quickReply.type) ? "text" : quickReply.type.Trim();
            quickReply.content = quickReply.content?.Trim();

            // The checks run after trimming, so a whitespace-only title, label or content counts
            // as missing.
            if (string.IsNullOrEmpty(quickReply.name))
            {
                MessageBox.Show("请输入快捷回复标题。", "提示");
                return false;
            }

            if (string.IsNullOrEmpty(quickReply.label))
            {
                MessageBox.Show("请输入快捷回复标签。", "提示");
                return false;
            }

            if (string.IsNullOrEmpty(quickReply.content))
            {
                MessageBox.Show("请输入快捷回复内容。", "提示");
                return false;
            }

            var userId = CurrentUserUtil.Instance.CurrentUser?.userId;
            if (string.IsNullOrEmpty(userId))
            {
                MessageBox.Show("未获取到当前登录用户，请重新登录。", "提示");
                return false;
            }

            // user_id is a Guid, so the stored user id must parse as one; whatever user_id the
            // model carried is overwritten with the current user's.
            if (!Guid.TryParse(userId, out var parsedUserId))
            {
                MessageBox.Show("当前登录用户信息异常，请重新登录。", "提示");
                return false;
            }

            quickReply.user_id = parsedUserId;

            bool success;
            // A positive id means an existing row to update; zero or negative means a new row, and
            // an insert counts as successful when the service returns a non-null result.
            if (quickReply.id > 0)
            {
                success = await quickReplyService.UpdateQuickReply(quickReply);
            }
            else
            {
                success = await quickReplyService.Insert(quickReply) != null;
            }

            if (!success)
            {
                MessageBox.Show("快捷回复保存失败，请稍后再试。", "提示");
                return false;
            }

            // The refresh is not awaited, so the success dialog can appear before the list shows
            // the change.
            QueryQuickReplyList();
            MessageBox.Show("快捷回复保存成功。", "提示");
            return true;
        }

        /// <summary>
        /// 删除快捷回复
        /// </summary>
        public async Task<bool> DeleteQuickReplyAsync(SupabaseClient.Models.QuickReplyModel quickReply)
        {
            // Only a saved reply, one with a positive id, can be deleted.
            if (quickReply == null || quickReply.id <= 0)
            {
                MessageBox.Show("快捷回复内容无效。", "提示");
                return false;
            }

            var success = await quickReplyService.DeleteQuickReply(quickReply.id);
            if (!success)
            {
                MessageBox.Show("快捷回复删除失败，请稍后再试。", "提示");
                return false;
            }

            // Like saving, the refresh runs without being awaited before the confirmation dialog.
            QueryQuickReplyList();
            MessageBox.Show("快捷回复删除成功。", "提示");
            return true;
        }

        /// <summary>
        /// 删除子账户（路由）
        /// </summary>
        /// <returns></returns>
        public async Task<string?> DeleteSubAccount(string id)
        {
            // The id is appended to the query string unencoded; the method returns the response
            // body on a successful status and null for any failure status.
            var clientRoute = new RestClient(new RestClientOptions(Globals.RouteUrl + "/api/User/DeleteSubAccount?SubAccountId=" + id)
            { RemoteCertificateValidationCallback = CertUtil.CreateRestSharpValidation() });
            var request = new RestRequest()
                .AddHeader("Authorization", "Bearer " + supabase.Auth.CurrentSession.AccessToken);
            request.Method = Method.Post;

            var response = await clientRoute.ExecuteAsync(request);
            if (response.IsSuccessful)
            {
                return response.Content;
            }
            return null;
        }

        /// <summary>
        /// 修改子账户密码（路由）
        /// </summary>
        /// <returns></returns>
        public async Task<string?> ResetSubAccountPassword(string id, string Password)
        {
            // The new password travels in a JSON body, with null sent as an empty string; the
            // result is the response body on success, otherwise null.
            var clientRoute = new RestClient(new RestClientOptions(Globals.RouteUrl + "/api/User/ResetSubAccountPassword?SubAccountId=" + id)
            { RemoteCertificateValidationCallback = CertUtil.CreateRestSharpValidation() });
            var request = new RestRequest()
                .AddHeader("Authorization", "Bearer " + supabase.Auth.CurrentSession.AccessToken)
                .AddStringBody(JsonConvert.SerializeObject(new Dictionary<string, string> { { "Password", Password ?? string.Empty } }), ContentType.Json);
            request.Method = Method.Post;

            var response = await clientRoute.ExecuteAsync(request);
            if (response.IsSuccessful)
            {
                return response.Content;
            }
            return null;
        }

        /// <summary>
        /// 子账户资源调配（路由）
        /// </summary>
        /// <returns></returns>
        public async Task<string?> SubAccountResourceManage(string id, int AllocateCharacters, int AllocateTokens)
        {
            // All three values go in the query string, e.g. id "abc" with 1000 and 50 gives
            // "?SubAccountId=abc&AllocateCharacters=1000&AllocateTokens=50"; the body is returned
            // on success, otherwise null.
            var clientRoute = new RestClient(new RestClientOptions(Globals.RouteUrl + "/api/User/SubAccountResourceManage?SubAccountId=" + id + "&AllocateCharacters=" + AllocateCharacters + "&AllocateTokens=" + AllocateTokens)
            { RemoteCertificateValidationCallback = CertUtil.CreateRestSharpValidation() });
            var request = new RestRequest()
                .AddHeader("Authorization", "Bearer " + supabase.Auth.CurrentSession.AccessToken);
            request.Method = Method.Post;

            var response = await clientRoute.ExecuteAsync(request);
            if (response.IsSuccessful)
            {
                return response.Content;
            }
            return null;
        }
    }
}
