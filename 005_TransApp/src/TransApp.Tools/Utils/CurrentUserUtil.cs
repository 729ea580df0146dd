/*
 * Holds the logged-in user's token model and interface settings as bindable properties on one
 * shared instance, and rebuilds the sidebar list from stored settings.
 */
using CPF;
using TransApp.Core.Models;

namespace TransApp.Utils
{
    /// <summary>
    /// 当前登录用户及其界面设置、可用量（可绑定单例）
    /// </summary>
    public class CurrentUserUtil : CpfObject
    {
        public static CurrentUserUtil Instance { get; } = new CurrentUserUtil();

        public AccessTokenModel CurrentUser { get => GetValue<AccessTokenModel>(); set => SetValue(value); }

        /// <summary>账户列表置于左侧</summary>
        [PropertyMetadata(true)]
        public bool LandscapeMode { get => GetValue<bool>(); set => SetValue(value); }

        [PropertyMetadata(true)]
        public bool DayMode { get => GetValue<bool>(); set => SetValue(value); }

        /// <summary>应用栏按分组显示</summary>
        public bool IsGroupView { get => GetValue<bool>(); set => SetValue(value); }

        /// <summary>可用字符</summary>
        public int AvailableChar { get => GetValue<int>(); set => SetValue(value); }

        /// <summary>AI 可用量（Token）</summary>
        public int AiChar { get => GetValue<int>(); set => SetValue(value); }

        [PropertyMetadata("url(res://TransApp/Resources/user.jpg) Clamp Fill")]
        public string UserAvatar { get => GetValue<string>(); set => SetValue(value); }

        /// <summary>重新加载应用栏（分组或应用）</summary>
        public void ReloadAppList(bool isGroupView)
        {
            // Set first so IsGroupView already reflects the view whose list is published below.
            IsGroupView = isGroupView;
            var list = new Collection<ViewModel.AppItemVM>();
            foreach (var item in CurrentAppUtil.AppListItem(isGroupView))
            {
                // Hidden items stay in storage but are left out of the bar.
                if (item.IsUsed)
                    list.Add(item);
            }
            // A fresh collection is assigned instead of editing the old one, so anything bound to
            // AppList receives the whole new list at once.
            CurrentAppUtil.Instance.AppList = list;
        }
    }
}
