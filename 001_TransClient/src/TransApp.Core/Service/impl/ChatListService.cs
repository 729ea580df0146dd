/*
 * Thin wrapper over the chat-list repository that adds chats, fetches them by ID, checks
 * existence, deletes by ID and updates in bulk. ListChat returns the user's own chats plus shared
 * ones with a null UserId, ordered by AppOrder.
 */
using LiteDB;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TransApp.Core.Models;
using TransApp.Core.NoSQL;

namespace TransApp.Core.Service.impl
{
    public class ChatListService : IChatListService
    {
        private Repository<ChatListModel> repository = new Repository<ChatListModel>();

        public void AddChat(ChatListModel model)
        {
            repository.Add(model);
        }

        public ChatListModel GetChat(string id)
        {
           // Returns whatever the repository gives for an unknown ID; no default record is created
           // here.
           return  repository.FindByID(id);
        }

        public List<ChatListModel> ListChat(string userid)
        {
            return repository.Find(p => p.UserId == userid || p.UserId == null).OrderBy(p => p.AppOrder).ToList();
        }

        public bool ExistsChat(string id)
        {
            return repository.Exists(p => p.ID == id);
        }

        public void RemoveChat(string id)
        {
            // Deletion goes by ID, so the caller does not need to load the record first.
            repository.Delete(id);
        }

        public void UpdateList(List<ChatListModel> models)
        {
            foreach (var m in models) { 
                repository.Update(m);
           }
        }
    }
}
