/*
 * Describes one chat app entry: its type, name, enabled and group flags, and unread count. It can
 * push its enabled state into the shared app list.
 */
using CPF;
using System.Linq;
using TransApp.Utils;

namespace TransApp.ViewModel
{
    public class AppItemVM: CpfObject
    {

        /// <summary>
        /// APP应用图片
        /// </summary>
        [Computed(nameof(AppType))]
        public string? AppImage => CurrentAppUtil.GetImage(AppType);
        /// <summary>
        /// APP应用类型
        /// </summary>

        public enumAppType AppType { get => GetValue<enumAppType>(); set => SetValue(value); }
        /// <summary>
        /// 应用是否启用
        /// </summary>
        public bool IsUsed { get => GetValue<bool>(); set => SetValue(value); }
        /// <summary>
        /// 应用群聊
        /// </summary>
        public bool IsGroup { get => GetValue<bool>(); set => SetValue(value); }
        /// <summary>
        /// APP应用名称
        /// </summary>

        public string AppName { get => (string)GetValue(); set => SetValue(value); }
        public int UnreadAppCount { get => GetValue<int>(); set => SetValue(value); }
        /// <summary>
        /// The shared list is saved first. Then the first entry with the same AppName gets this
        /// item's IsUsed, so the in-memory list matches.
        /// </summary>
        public void SaveTranslationSettings()
        {
            CurrentAppUtil.Instance.SaveAppList(this);
            var item = CurrentAppUtil.Instance.AppList
              .FirstOrDefault(x => x.AppName == AppName);
            if (item != null)
            {
                item.IsUsed = IsUsed;
            }

        }
    }
}
