/*
 * Keeps the sidebar's app and group list in step with records stored per user through
 * AppSuportListService, keyed by user id plus item name. AppListItem merges stored order and
 * visibility with defaults; SaveAppList, DelAppList and UpdateList write records and then either
 * rebuild the bound AppList via CurrentUserUtil.ReloadAppList or edit it directly. It also reaches
 * the account selected in the main window to expose its load state and contacts.
 */
using CPF;
using CPF.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TransApp.Core.Models;
using TransApp.Core.Service;
using TransApp.View;
using TransApp.ViewModel;

namespace TransApp.Utils
{
    /// <summary>
    /// 应用栏（应用或分组）与当前账户
    /// </summary>
    public class CurrentAppUtil : CpfObject
    {
        /// <summary>
        /// Synthetic group that is never stored: AppListItem appends it in group mode and
        /// UpdateList skips it.
        /// </summary>
        public const string Ungrouped = "未分组(系统)";

        public static CurrentAppUtil Instance { get; } = new CurrentAppUtil();

        /// <summary>主窗体左侧应用栏</summary>
        public Collection<AppItemVM> AppList { get => GetValue<Collection<AppItemVM>>(); set => SetValue(value); }

        /// <summary>主窗体中当前选中的账户</summary>
        internal BaseApp App => (Window.Windows.FirstOrDefault(a => a is MainWindow) as MainWindow)?.appCenterView?.CurrentApp;

        /// <summary>当前账户网页加载完成时为其 ID</summary>
        public string FinishLoadedAppId => App is BaseApp app && app.FinishLoadedApp ? app.ID : null;

        /// <summary>当前账户的所有联系人</summary>
        public async Task<List<string>> AllContacts()
        {
            // Reads App once so the main-window lookup runs a single time; with no selected
            // account the result is an empty list, not null.
            var app = App;
            if (app == null)
                return new List<string>();
            return (await app.AllContacts()).Select(a => a.user).ToList();
        }

        /// <summary>
        /// Null when nobody is logged in; ModelId then becomes just "_" plus the item name.
        /// </summary>
        static string UserId => CurrentUserUtil.Instance.CurrentUser?.userId;

        static string ModelId(AppItemVM item) => UserId + "_" + item.AppName;

        public void SaveAppList(AppItemVM item)
        {
            var service = new AppSuportListService();
            // A new record is appended after the user's existing ones, its order being their
            // current count.
            var model = service.GetApp(ModelId(item), UserId) ?? new AppSuportListModel
            {
                ID = ModelId(item),
                UserId = UserId,
                AppName = item.AppName,
                AppOrder = service.ListApp(UserId).Count
            };
            model.IsUsed = item.IsUsed;
            model.IsGroup = item.IsGroup;
            service.Update(model);
            // Rebuilds the bar only when the changed item belongs to the view now shown.
            if (item.IsGroup == CurrentUserUtil.Instance.IsGroupView)
                CurrentUserUtil.Instance.ReloadAppList(item.IsGroup);
        }

        public void DelAppList(AppItemVM item)
        {
            if (item == null)
                return;
            var service = new AppSuportListService();
            var model = service.GetApp(ModelId(item), UserId);
            if (model != null)
                service.Delete(model);
            // Matches by name and kind rather than by reference, so an equal item from a rebuilt
            // list is found; the list is edited in place, not rebuilt.
            AppList?.Remove(AppList.Find(a => a.AppName == item.AppName && a.IsGroup == item.IsGroup));
        }

        /// <summary>按列表顺序保存排序</summary>
        public void UpdateList(Collection<AppItemVM> list)
        {
            var service = new AppSuportListService();
            var models = new List<AppSuportListModel>();
            for (int i = 0; i < list.Count; i++)
            {
                var item = list[i];
                if (item == null || item.AppName == Ungrouped)
                    continue;
                // Items without a record get one here; each stored order becomes the item's index
                // in the given list.
                var model = service.GetApp(ModelId(item), UserId) ?? new AppSuportListModel { ID = ModelId(item), UserId = UserId, AppName = item.AppName, IsUsed = item.IsUsed, IsGroup = item.IsGroup };
                model.AppOrder = i;
                service.Update(model);
            }
            CurrentUserUtil.Instance.ReloadAppList(CurrentUserUtil.Instance.IsGroupView);
        }

        /// <summary>
        /// 应用（isGroup=false，每种可添加的应用一项）或分组（isGroup=true，含“未分组(系统)”）列表，按保存的顺序
        /// </summary>
        public static Collection<AppItemVM> AppListItem(bool isGroup = false)
        {
            var saved = new AppSuportListService().ListApp(UserId).Where(a => a.IsGroup == isGroup).ToList();
            var list = new List<(int order, AppItemVM vm)>();
            if (isGroup)
            {
                foreach (var m in saved)
                    list.Add((m.AppOrder, new AppItemVM { AppName = m.AppName, AppType = enumAppType.UserDefined, IsGroup = true, IsUsed = m.IsUsed }));
                // int.MaxValue keeps the ungrouped entry last whatever orders were saved.
                list.Add((int.MaxValue, new AppItemVM { AppName = Ungrouped, AppType = enumAppType.UserDefined, IsGroup = true, IsUsed = true }));
            }
            else
            {
                // Every enum member except AI, UserDefined and FacebookBusiness becomes an app
                // entry even if never saved.
                var types = System.Enum.GetValues<enumAppType>().Where(t => t != enumAppType.AI && t != enumAppType.UserDefined && t != enumAppType.FacebookBusiness).ToList();
                foreach (var t in types)
                {
                    var m = saved.FirstOrDefault(a => a.AppName == t.ToString());
                    // Unsaved apps default to visible and get order types.Count plus their enum
                    // value: with 15 listed types, unsaved Telegram (value 2) gets 17, after saved
                    // orders below 15.
                    list.Add((m?.AppOrder ?? types.Count + (int)t, new AppItemVM { AppName = t.ToString(), AppType = t, IsUsed = m?.IsUsed ?? true }));
                }
            }
            var result = new Collection<AppItemVM>();
            // OrderBy is stable, so entries with equal orders keep their insertion order.
            foreach (var a in list.OrderBy(a => a.order))
                result.Add(a.vm);
            return result;
        }

        public static string GetImage(enumAppType appType) => $"res://TransApp/Resources/App/{appType}.png";
    }
}
