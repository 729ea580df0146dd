/*
 * Asynchronous contract with two operations: store one ChatHistoryModel, and fetch a UseTodayModel
 * list for a user ID and a type string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TransApp.SupabaseClient.Models;

namespace TransApp.SupabaseClient.Service
{
    public interface IChatHistoryService
    {
        Task AddChatHistory(ChatHistoryModel model);
        Task<List<UseTodayModel>> todayUse(string userId, string type);
    }
}
