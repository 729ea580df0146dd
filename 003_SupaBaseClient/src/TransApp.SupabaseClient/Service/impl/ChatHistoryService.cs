/*
 * Stores chat history rows and reads today's usage through a Supabase client passed in by the
 * constructor: AddChatHistory inserts a ChatHistoryModel, and todayUse calls a database function
 * and maps its rows to UseTodayModel.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Supabase;
using Supabase.Postgrest.Constants;
using TransApp.SupabaseClient.Models;

namespace TransApp.SupabaseClient.Service.impl
{
    public class ChatHistoryService : IChatHistoryService
    {
        /// <summary>
        /// Every method sends its queries and function calls through this client, and Insert also
        /// reads the signed-in user from its Auth.
        /// </summary>
        private Client supabase;

        public ChatHistoryService(Client supabase)
        {
            this.supabase = supabase;
        }

        public async Task AddChatHistory(ChatHistoryModel model)
        {
            await supabase.From<ChatHistoryModel>().Insert(model);
        }

        public async Task<List<UseTodayModel>> todayUse(string userId, string type)
        {
            // The period is fixed to "today", so only userId and type change between calls.
            return await this.supabase.Rpc<List<UseTodayModel>>("gettodaytextcharnew", new { p_period = "today", puserid = userId, type = type });
        }
    }
}
