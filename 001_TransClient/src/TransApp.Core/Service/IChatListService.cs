/*
 * Storage contract for chat entries keyed by a string id, with listing per user, existence checks,
 * removal and bulk update.
 */
using TransApp.Core.Models;

namespace TransApp.Core.Service
{
    public interface IChatListService
    {
        void AddChat(ChatListModel model);
        ChatListModel GetChat(string id);
        List<ChatListModel> ListChat(string userid);
        bool ExistsChat(string id);
        void RemoveChat(string id);
        void UpdateList(List<ChatListModel> models);
    }
}
