/*
 * Builds a new account record from the values the add-account form binds and saves it through the
 * chat list service. It then raises AddChatEvent with the record and closes the window that
 * contains the element that triggered the command.
 */
using CPF;
using CPF.Controls;
using System;
using TransApp.Core.Models;
using TransApp.Core.Service;
using TransApp.Core.Utils;
using TransApp.Utils;

namespace TransApp.ViewModel
{
    /// <summary>
    /// 添加账户窗口
    /// </summary>
    public class AddChatWindowVM : CpfObject
    {
        private readonly IChatListService chatListService;

        public AddChatWindowVM(IChatListService chatListService)
        {
            this.chatListService = chatListService;
        }

        /// <summary>账户添加后通知账户中心</summary>
        public event EventHandler<ChatListModel> AddChatEvent;

        public enumAppType AppType { get => GetValue<enumAppType>(); set => SetValue(value); }
        public string AppName { get => GetValue<string>(); set => SetValue(value); }
        public bool IsGroup { get => GetValue<bool>(); set => SetValue(value); }
        public string AppGroup { get => GetValue<string>(); set => SetValue(value); }
        public bool poxyPanel { get => GetValue<bool>(); set => SetValue(value); }

        public void AddChat(EventArgs e, CpfObject sender)
        {
            // This is null when CurrentUser is null, and the record is then saved without a
            // UserId.
            var userId = CurrentUserUtil.Instance.CurrentUser?.userId;
            // A blank AppName falls back to the app type's name. AppGroup is kept only when
            // IsGroup is set and it is not the Ungrouped marker; otherwise it is null. AppOrder is
            // the user's current chat count, so with 3 chats stored the new one gets order 3, one
            // past the existing ones.
            var model = new ChatListModel
            {
                ID = IdGeneratorUtil.NextId().ToString(),
                UserId = userId,
                AppType = AppType.ToString(),
                AppName = string.IsNullOrWhiteSpace(AppName) ? AppType.ToString() : AppName,
                AppGroup = IsGroup && AppGroup != CurrentAppUtil.Ungrouped ? AppGroup : null,
                AppOrder = chatListService.ListChat(userId).Count
            };
            chatListService.AddChat(model);
            AddChatEvent?.Invoke(this, model);
            UIElement element = sender as UIElement;
            // Climbs the Parent chain from the sender to the nearest Window. If the sender is not
            // a UIElement, or no Window is found, nothing is closed.
            while (element != null && !(element is Window))
                element = element.Parent;
            (element as Window)?.Close();
        }
    }
}
