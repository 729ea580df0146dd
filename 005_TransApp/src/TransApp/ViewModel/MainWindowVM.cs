/*
 * Backs the main window: the constructor loads the current user's stored accounts and rebuilds the
 * sidebar, and Init then fetches quota, today's usage, plan names and published notices into
 * display strings. The right-panel methods toggle one shared panel through RightViewType,
 * RightViewTitle and RightViewVisibility. Account edits in AppList are written back through the
 * chat list service, and changePassword also updates the locally saved login when the password is
 * remembered.
 */
using CPF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TransApp.Core.Models;
using TransApp.Core.Service;
using TransApp.SupabaseClient.Service;
using TransApp.Utils;

namespace TransApp.ViewModel
{
    /// <summary>
    /// 主窗体：账户列表、右侧栏、主页的可用量与公告
    /// </summary>
    public class MainWindowVM : CpfObject
    {
        /// <summary>
        /// All services come from the constructor and are never reassigned.
        /// </summary>
        private readonly IChatListService chatListService;
        private readonly IUserProfilesService userProfilesService;
        private readonly IChatHistoryService chatHistoryService;
        private readonly IPromotionNoticeService promotionNoticeService;
        private readonly ISubscriptionPlansService subscriptionPlansService;

        public MainWindowVM(IChatListService chatListService, IUserProfilesService userProfilesService, IChatHistoryService chatHistoryService,
            IPromotionNoticeService promotionNoticeService, ISubscriptionPlansService subscriptionPlansService)
        {
            this.chatListService = chatListService;
            this.userProfilesService = userProfilesService;
            this.chatHistoryService = chatHistoryService;
            this.promotionNoticeService = promotionNoticeService;
            this.subscriptionPlansService = subscriptionPlansService;
            Datas = new Collection<HomeListVM>();
            AppList = new Collection<BaseAppVM>();
            // May be null before login; ListChat receives it as is.
            var userId = CurrentUserUtil.Instance.CurrentUser?.userId;
            foreach (var chat in chatListService.ListChat(userId))
            {
                // Records whose stored AppType no longer names an enum member are skipped instead
                // of failing the whole load.
                if (!Enum.TryParse(chat.AppType, out enumAppType appType))
                    continue;
                AppList.Add(new BaseAppVM
                {
                    ID = chat.ID,
                    AppType = appType,
                    AppName = chat.AppName,
                    AppGroup = chat.AppGroup,
                    AppOrder = chat.AppOrder,
                    CurrentUser = chat.CurrentUser,
                    ProxyIP = chat.ProxyIP
                });
            }
            // 应用栏按当前用户保存的设置重建（换用户登录时不沿用上一个用户的）
            CurrentUserUtil.Instance.ReloadAppList(CurrentUserUtil.Instance.IsGroupView);
        }

        [PropertyMetadata(true)]
        public bool LightOrDark { get => GetValue<bool>(); set => SetValue(value); }

        /// <summary>当前用户的所有账户</summary>
        public Collection<BaseAppVM> AppList { get => GetValue<Collection<BaseAppVM>>(); set => SetValue(value); }

        /// <summary>应用栏选中的应用或分组，为空时显示主页</summary>
        public AppItemVM CurrentAppType { get => GetValue<AppItemVM>(); set => SetValue(value); }

        /// <summary>
        /// Type and title keep their last values after closing; only visibility changes.
        /// </summary>
        public enumRightView RightViewType { get => GetValue<enumRightView>(); set => SetValue(value); }
        public string RightViewTitle { get => GetValue<string>(); set => SetValue(value); }
        [PropertyMetadata(Visibility.Collapsed)]
        public Visibility RightViewVisibility { get => GetValue<Visibility>(); set => SetValue(value); }

        /// <summary>
        /// Computed on each read from CurrentUserUtil rather than stored on this object.
        /// </summary>
        public string UserAvatar => CurrentUserUtil.Instance.UserAvatar;
        public Collection<HomeListVM> Datas { get => GetValue<Collection<HomeListVM>>(); set => SetValue(value); }
        /// <summary>机器翻译套餐</summary>
        public string product { get => GetValue<string>(); set => SetValue(value); }
        /// <summary>今日消耗（字符）</summary>
        public string todayChar { get => GetValue<string>(); set => SetValue(value); }
        /// <summary>剩余（字符）</summary>
        public string useChar { get => GetValue<string>(); set => SetValue(value); }
        public string aiProduct { get => GetValue<string>(); set => SetValue(value); }
        public string aiTodayChar { get => GetValue<string>(); set => SetValue(value); }
        /// <summary>剩余（Token）</summary>
        public string aiuseToken { get => GetValue<string>(); set => SetValue(value); }

        /// <summary>
        /// 主页数据：可用量、今日消耗、套餐与公告
        /// </summary>
        public async Task Init()
        {
            // Without a logged-in user nothing is fetched and every display string keeps its
            // previous value.
            var userId = CurrentUserUtil.Instance.CurrentUser?.userId;
            if (userId == null)
                return;
            var profile = await userProfilesService.UserProfilesModelById(userId);
            // A missing profile shows zero quota; the values also go to CurrentUserUtil so other
            // views share them.
            CurrentUserUtil.Instance.AvailableChar = profile?.available_characters ?? 0;
            CurrentUserUtil.Instance.AiChar = profile?.available_token ?? 0;
            useChar = CurrentUserUtil.Instance.AvailableChar.ToString();
            aiuseToken = CurrentUserUtil.Instance.AiChar.ToString();
            // Sums the totals of today's usage rows per unit; a null result shows "0", and an
            // empty one also sums to 0.
            todayChar = (await chatHistoryService.todayUse(userId, "char"))?.Sum(a => a.total).ToString() ?? "0";
            aiTodayChar = (await chatHistoryService.todayUse(userId, "token"))?.Sum(a => a.total).ToString() ?? "0";
            // Plan 0 feeds the translation product and plan 1 the AI product; with no plan the
            // localized free-trial label is shown.
            product = (await subscriptionPlansService.SubscriptionPlansModelById(userId, 0))?.plan_name ?? T.L("MainWindow", "免费试用");
            aiProduct = (await subscriptionPlansService.SubscriptionPlansModelById(userId, 1))?.plan_name ?? T.L("MainWindow", "免费试用");

            // Any culture other than zh-CN prefers English title and content, falling back to the
            // Chinese text field by field when the English one is null.
            var english = Globals.Instance.GlobalCultureName != "zh-CN";
            var datas = new Collection<HomeListVM>();
            foreach (var notice in await promotionNoticeService.PromotionNoticeList())
            {
                // Unpublished notices are left out.
                if (!notice.is_published)
                    continue;
                datas.Add(new HomeListVM
                {
                    id = notice.Id,
                    Title = english && notice.title_en != null ? notice.title_en : notice.title_zh,
                    PromotionNotice = english && notice.content_en != null ? notice.content_en : notice.content_zh,
                    CratedTime = notice.created_at.ToString("yyyy-MM-dd")
                });
            }
            // Datas is replaced in one assignment after the loop, so the bound list receives the
            // finished collection at once.
            Datas = datas;
        }

        #region 右侧栏
        void ShowRightView(enumRightView type, string title)
        {
            // Works as a toggle: pressing the button of the panel already open closes it, for
            // example QuickReply twice; pressing another while open just switches type and title.
            if (RightViewVisibility == Visibility.Visible && RightViewType == type)
            {
                CloseRightView();
                return;
            }
            RightViewType = type;
            // The title is looked up through T.L under the MainWindow category, so callers pass
            // the Chinese source text.
            RightViewTitle = T.L("MainWindow", title);
            RightViewVisibility = Visibility.Visible;
        }

        public void CloseRightView()
        {
            RightViewVisibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Each handler ignores its sender and arguments and only picks the panel type and title.
        /// </summary>
        public void AITrans(CpfObject sender, RoutedEventArgs e) => ShowRightView(enumRightView.AITrans, "AI翻译");
        public void QuickReply(CpfObject sender, RoutedEventArgs e) => ShowRightView(enumRightView.QuickReply, "快捷回复");
        public void TranslationSettings(CpfObject sender, RoutedEventArgs e) => ShowRightView(enumRightView.TranslationSettings, "翻译设置");
        public void FanRemark(CpfObject sender, RoutedEventArgs e) => ShowRightView(enumRightView.FanRemark, "粉丝备注");
        public void ProxySettings(CpfObject sender, RoutedEventArgs e) => ShowRightView(enumRightView.ProxySettings, "代理设置");
        public void AutoReply(CpfObject sender, RoutedEventArgs e) => ShowRightView(enumRightView.AutoReply, "自动回复");
        public void GroupMessage(CpfObject sender, RoutedEventArgs e) => ShowRightView(enumRightView.GroupMessage, "群发消息");
        #endregion

        #region 账户
        public ChatListModel GetChat(string id) => chatListService.GetChat(id);

        public void RemoveChat(string id) => chatListService.RemoveChat(id);

        /// <summary>保存账户的名称、分组与顺序</summary>
        public void UpdateList()
        {
            // Only accounts that still have a stored record are written; other entries in AppList
            // are ignored.
            var models = new List<ChatListModel>();
            foreach (var vm in AppList)
            {
                var model = chatListService.GetChat(vm.ID);
                if (model == null)
                    continue;
                // Name, group and order are the only fields copied back; other stored fields keep
                // their saved values.
                model.AppName = vm.AppName;
                model.AppGroup = vm.AppGroup;
                model.AppOrder = vm.AppOrder;
                models.Add(model);
            }
            // All changed records are handed over in one UpdateList call.
            chatListService.UpdateList(models);
        }
        #endregion

        public void changePassword(string password)
        {
            userProfilesService.ChangePassword(password);
            var user = CurrentUserUtil.Instance.CurrentUser;
            // The stored login is rewritten only when the user chose to remember the password, so
            // the saved credentials match the new one.
            if (user != null && user.RememberPassword)
            {
                user.Password = password;
                // A new AccessTokenService is created directly here, unlike the injected services
                // above.
                new Core.Service.impl.AccessTokenService().UpdateAccessToken(user);
            }
        }
    }
}
