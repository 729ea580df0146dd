/*
 * Drives the group editor window. It lists user-defined groups from CurrentAppUtil and splits the
 * main window's app list into apps in the selected group and apps in no known group. It also lets
 * the user add, rename, delete and reorder groups and move apps into and out of them. Group
 * membership is the AppGroup string on each app, so most edits change that field, call
 * MainWindowVM.UpdateList and then RefreshAppsInGroup. Group records are persisted through
 * CurrentAppUtil's SaveAppList and DelAppList, and setting SelectedGroup keeps EditingGroupName
 * and both app lists in step.
 */
using CPF;
using System;
using System.Collections.Generic;
using System.Linq;

using TransApp.Utils;

namespace TransApp.ViewModel
{
    public class EditGroupWindowVM : CPF.CpfObject
    {
        private MainWindowVM _mainVM;

        /// <summary>
        /// The collections must exist before the refresh calls, which clear and fill them.
        /// Selecting the first group at the end runs the SelectedGroup setter, which refreshes the
        /// app lists again for that group.
        /// </summary>
        public EditGroupWindowVM(MainWindowVM mainVM)
        {
            _mainVM = mainVM;
            GroupNames = new Collection<AppItemVM>();
            AppsInGroup = new Collection<BaseAppVM>();
            AppsNotInGroup = new Collection<BaseAppVM>();
            RefreshGroupNames();
            RefreshAppsInGroup();
            if (GroupNames.Count > 0)
                SelectedGroup = GroupNames[0];
        }

        public Collection<AppItemVM> GroupNames { get => GetValue<Collection<AppItemVM>>("GroupNames"); set => SetValue<Collection<AppItemVM>>(value, "GroupNames"); }
        public AppItemVM SelectedGroup
        {
            get => GetValue<AppItemVM>("SelectedGroup");
            // Setting null leaves EditingGroupName and AppsInGroup empty, since RefreshAppsInGroup
            // only fills AppsInGroup when a name is selected.
            set
            {
                SetValue<AppItemVM>(value, "SelectedGroup");
                EditingGroupName = SelectedGroupName;
                RefreshAppsInGroup();
            }
        }
        public string SelectedGroupName { get => SelectedGroup?.AppName ?? ""; }
        public Collection<BaseAppVM> AppsInGroup { get => GetValue<Collection<BaseAppVM>>("AppsInGroup"); set => SetValue<Collection<BaseAppVM>>(value, "AppsInGroup"); }
        public Collection<BaseAppVM> AppsNotInGroup { get => GetValue<Collection<BaseAppVM>>("AppsNotInGroup"); set => SetValue<Collection<BaseAppVM>>(value, "AppsNotInGroup"); }
        public object[] AppsNotInGroupSelectedValue { get => GetValue<object[]>("AppsNotInGroupSelectedValue"); set => SetValue<object[]>(value, "AppsNotInGroupSelectedValue"); }
        public string EditingGroupName { get => GetValue<string>("EditingGroupName"); set => SetValue<string>(value, "EditingGroupName"); }

        /// <summary>
        /// Groups come from CurrentAppUtil.AppListItem(true), not from the main view model's list,
        /// which is only checked for null. The Ungrouped entry is skipped, so it never appears as
        /// an editable group.
        /// </summary>
        public void RefreshGroupNames()
        {
            if (_mainVM?.AppList == null)
                return;
            GroupNames.Clear();
            var groups = CurrentAppUtil.AppListItem(true);
            foreach (var item in groups)
            {
                if (item.AppName == CurrentAppUtil.Ungrouped)
                    continue;
                GroupNames.Add(item);
            }
        }

        /// <summary>
        /// Names that are empty after trimming, and names already in GroupNames, are ignored. The
        /// new item is appended to CurrentAppUtil's AppList only in group view and only when no
        /// entry there has that name yet.
        /// </summary>
        public void AddGroup()
        {
            string newName = (EditingGroupName ?? "").Trim();
            if (string.IsNullOrEmpty(newName)) return;
            if (GroupNames.Any(x => x.AppName == newName)) return;

            // 添加到 Tab 列表
            var newItem = new AppItemVM { AppName = newName, IsGroup = true, AppType = enumAppType.UserDefined, IsUsed = true };
            GroupNames.Add(newItem);
            SelectedGroup = newItem;

            // 同时保存到数据库，保证下次加载也存在
            CurrentAppUtil.Instance.SaveAppList(newItem);

            //直接添加到当前布局显示AppList
            if (!CurrentAppUtil.Instance.AppList.Exists(p => p.AppName == newItem.AppName) && CurrentUserUtil.Instance.IsGroupView)
            {
                CurrentAppUtil.Instance.AppList.Insert(CurrentAppUtil.Instance.AppList.Count, newItem);
            }
        }

        /// <summary>
        /// The stored record is deleted while the item still carries its old name; the item is then
        /// renamed and saved again under the new name. Apps whose AppGroup matched the old name
        /// move to the new one. Reassigning SelectedGroup at the end reruns the setter, so
        /// EditingGroupName and the app lists show the rename.
        /// </summary>
        public void RenameGroup()
        {
            string newName = (EditingGroupName ?? "").Trim();
            if (string.IsNullOrEmpty(newName)) return;
            var item = SelectedGroup;
            string oldName = SelectedGroupName;
            if (item == null || string.IsNullOrEmpty(oldName) || oldName == newName) return;
            if (GroupNames.Any(x => x.AppName == newName)) return;
            //直接删除本来的
            CurrentAppUtil.Instance.DelAppList(item);
            //修改
            item.AppName = newName;

            var list = _mainVM?.AppList;
            if (list != null)
            {
                foreach (var app in list)
                {
                    if (app.AppGroup == oldName)
                        app.AppGroup = newName;
                }
            }

            CurrentAppUtil.Instance.SaveAppList(item);
            _mainVM.UpdateList();
            SelectedGroup = item;
        }

        /// <summary>
        /// Apps in the deleted group get a null AppGroup, so RefreshAppsInGroup lists them as not
        /// in a group. If the removed entry was selected, the first remaining group becomes
        /// selected, or none when the list is empty.
        /// </summary>
        public void DeleteGroup()
        {
            if (SelectedGroup == null) return;
            string name = SelectedGroup.AppName;
            var list = _mainVM?.AppList;
            if (list != null)
            {
                foreach (var app in list)
                {
                    if (app.AppGroup == name)
                        app.AppGroup = null;
                }
            }
            var item = GroupNames.FirstOrDefault(x => x.AppName == name);
            if (item != null)
            {
                bool wasSelected = SelectedGroup == item;
                GroupNames.Remove(item);
                if (wasSelected)
                    SelectedGroup = GroupNames.Count > 0 ? GroupNames[0] : null;
            }
            CurrentAppUtil.Instance.DelAppList(item);
            _mainVM.UpdateList();
            // Covers the case where the selection did not change and the setter's refresh did not
            // run.
            RefreshAppsInGroup();
        }

        /// <summary>
        /// Ignored when no group is selected, because an app with an empty group name counts as
        /// ungrouped.
        /// </summary>
        public void AddAppToGroup(BaseAppVM app)
        {
            if (app == null || string.IsNullOrEmpty(SelectedGroupName)) return;
            app.AppGroup = SelectedGroupName;
            _mainVM.UpdateList();
            RefreshAppsInGroup();
        }

        public void RemoveAppFromGroup(BaseAppVM app)
        {
            if (app == null) return;
            app.AppGroup = null;
            _mainVM.UpdateList();
            RefreshAppsInGroup();
        }

        /// <summary>
        /// Reorders an app within its group without moving apps of other groups. The whole list is
        /// sorted by AppOrder in place, the app swaps slots with the nearest earlier app of the
        /// same group, and every AppOrder is renumbered to its index. Example: A(0, g1), B(1, g2),
        /// C(2, g1); moving C up swaps it with A, giving C, B, A with orders 0, 1, 2, while B stays
        /// put. With no earlier app of the group, nothing is swapped.
        /// </summary>
        public void MoveAppUpInGroup(BaseAppVM app)
        {
            if (app == null) return;
            var list = _mainVM?.AppList;
            if (list == null || string.IsNullOrEmpty(app.AppGroup)) return;
            list.Sort((a, b) => a.AppOrder.CompareTo(b.AppOrder));
            int fromIndex = list.IndexOf(app);
            if (fromIndex <= 0) return;
            string group = app.AppGroup;
            for (int i = fromIndex - 1; i >= 0; i--)
            {
                var prev = list[i];
                if (prev.AppGroup == group)
                {
                    list[i] = app;
                    list[fromIndex] = prev;
                    for (int k = 0; k < list.Count; k++)
                        list[k].AppOrder = k;
                    _mainVM.UpdateList();
                    RefreshAppsInGroup();
                    return;
                }
            }
        }

        /// <summary>
        /// Mirror of MoveAppUpInGroup: the app swaps slots with the nearest later app of the same
        /// group. The last app in the list, or in its group, stays where it is.
        /// </summary>
        public void MoveAppDownInGroup(BaseAppVM app)
        {
            if (app == null) return;
            var list = _mainVM?.AppList;
            if (list == null || string.IsNullOrEmpty(app.AppGroup)) return;
            list.Sort((a, b) => a.AppOrder.CompareTo(b.AppOrder));
            int fromIndex = list.IndexOf(app);
            if (fromIndex < 0 || fromIndex >= list.Count - 1) return;
            string group = app.AppGroup;
            for (int i = fromIndex + 1; i < list.Count; i++)
            {
                var next = list[i];
                if (next.AppGroup == group)
                {
                    list[i] = app;
                    list[fromIndex] = next;
                    for (int k = 0; k < list.Count; k++)
                        list[k].AppOrder = k;
                    _mainVM.UpdateList();
                    RefreshAppsInGroup();
                    return;
                }
            }
        }

        /// <summary>
        /// Apps whose AppGroup matches no entry in GroupNames, null included, go to AppsNotInGroup,
        /// and apps in the selected group go to AppsInGroup. Apps in any other existing group
        /// appear in neither list.
        /// </summary>
        private void RefreshAppsInGroup()
        {
            var list = _mainVM?.AppList;
            if (list == null) return;

            var selectedName = SelectedGroupName ?? "";

            // 在已有分组
            AppsInGroup.Clear();
            // 没有分组
            AppsNotInGroup.Clear();

            foreach (var app in list)
            {
                //当app的分组不在GroupNames中时，加入未分组显示
                if (!GroupNames.Exists(p => p.AppName == app.AppGroup))
                {
                    AppsNotInGroup.Add(app);
                    continue;
                }

                //当app分组为空时，返回加入未分组显示
                if (string.IsNullOrEmpty(app.AppGroup))
                {
                    AppsNotInGroup.Add(app);
                    continue;
                }

                //当app的分组名称与选中的分组名称相同时，显示该分组
                if (!string.IsNullOrEmpty(selectedName) && app.AppGroup == selectedName)
                {
                    AppsInGroup.Add(app);
                    continue;
                }
            }
        }

        //拖拽分组交换
        public void DropExchange(string source, string target)
        {
            // Moves the source group to the target's position, using the target index taken before
            // the source is removed. With [A, B, C], dragging A onto C gives [B, C, A], and
            // dragging C onto A gives [C, A, B].
            var item = this.GroupNames.Find(p => p.AppName == source);
            var index = this.GroupNames.FindIndex(p => p.AppName == target);
            this.GroupNames.Remove(item);
            this.GroupNames.Insert(index, item);


            // The same move is applied to CurrentAppUtil's AppList when it holds the source name,
            // otherwise to the group list from AppListItem(true). The GroupNames item is what gets
            // inserted, and the result is passed to UpdateList.
            var list = Utils.CurrentAppUtil.Instance.AppList;
            var item1 = Utils.CurrentAppUtil.Instance.AppList.Find(p => p?.AppName == source);
            if (item1 == null)
            {
                list = Utils.CurrentAppUtil.AppListItem(true);
            }

            var index1 = list.FindIndex(p => p?.AppName == target);
            list.Remove(list.Find(p => p?.AppName == source));
            list.Insert(index1, item);
            Utils.CurrentAppUtil.Instance.UpdateList(list);
        }

    }
}
