/*
 * Wraps Postgrest queries on the QuickReply table behind IQuickReplyService. Every method starts
 * from the Supabase.Client passed to the constructor, builds a query with From<QuickReplyModel>()
 * and returns the models or a success flag. Filters are chained onto one query and all must match
 * together. Insert reads the current auth session to fill in a missing owner before sending the
 * row.
 */
using Supabase;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TransApp.SupabaseClient.Models;
using static Supabase.Postgrest.QueryOptions;



namespace TransApp.SupabaseClient.Service.impl
{
    internal class QuickReplyService : IQuickReplyService
    {
        /// <summary>
        /// Shared by every call; the client's auth session decides CurrentUser for Insert.
        /// </summary>
        private readonly Supabase.Client supabase;
        public QuickReplyService(Supabase.Client supabase)
        {
            this.supabase = supabase;
        }
        /// <summary>
        /// The is_public filter is always applied; label, name and userId each add a filter only
        /// when given.
        /// </summary>
        public async Task<List<QuickReplyModel>> GetQuickReplyList(string userId, bool IsPublic, string lable, string name)
        {
            var QuickReplyModelTable = supabase.From<QuickReplyModel>();
            // 首先添加必要条件
            var Query = QuickReplyModelTable
                .Filter("is_public", Supabase.Postgrest.Constants.Operator.Equals, IsPublic.ToString().ToUpper());

            if (!string.IsNullOrEmpty(lable) )
            {
                // Exact match on the label.
                Query = Query.Filter("label", Supabase.Postgrest.Constants.Operator.Equals, lable );
            }
            if (!string.IsNullOrEmpty(name) )
            {
                // Wrapped in % on both sides, so "ello" matches a name such as "Hello".
                Query = Query.Filter("name", Supabase.Postgrest.Constants.Operator.Like, $"%{name}%" );
            }
            
            // The user filter applies only to private queries; a public query returns public rows
            // of all users.
            if (!string.IsNullOrEmpty(userId) && !IsPublic)
            {
                Query = Query.Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, userId );
            }
            var result = await Query.Get();
            return result.Models;
        }
        /// <summary>
        /// Unlike GetQuickReplyList, this always filters on user_id as well as is_public.
        /// </summary>
        public async Task<List<QuickReplyModel>> GetQuickReplyLable(string userId, bool IsPublic)
        {
            var QuickReplyModelTable = supabase.From<QuickReplyModel>();
            var Query = QuickReplyModelTable
                .Filter("is_public", Supabase.Postgrest.Constants.Operator.Equals, IsPublic.ToString().ToUpper())
                .Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, userId);
            var result = await Query.Get();
            return result.Models;
        }
        /// <summary>
        /// No filters, so this returns every row the query can reach.
        /// </summary>
        public async Task<List<QuickReplyModel>> GetQuickReplyList()
        {
            var QuickReplyModelTable = supabase.From<QuickReplyModel>();
            var result = await QuickReplyModelTable.Get();
            return result.Models;
        }
        /// <summary>
        /// Fills user_id only when it is Guid.Empty and a signed-in user's Id parses as a Guid;
        /// with no session the value stays Empty.
        /// </summary>
        public async Task<QuickReplyModel> Insert(QuickReplyModel quickReplyModel)
        {
            var userId = supabase.Auth.CurrentUser?.Id;
            if (quickReplyModel.user_id == Guid.Empty && Guid.TryParse(userId, out Guid userGuid))
            {
                quickReplyModel.user_id = userGuid;
            }
            // Representation asks the server to send back the stored row, so the result carries
            // the generated id.
            var result = await supabase.From<QuickReplyModel>().Insert(quickReplyModel, new Supabase.Postgrest.QueryOptions { Returning = ReturnType.Representation });
            return result.Model;
        }
        /// <summary>
        /// The row to change is found by the model's primary key id. The result is false when there
        /// is no response message or the status is not a success.
        /// </summary>
        public async Task<bool> UpdateQuickReply(QuickReplyModel quickReplyModel)
        {
            var result = await supabase.From<QuickReplyModel>().Update(quickReplyModel);

            return result.ResponseMessage?.IsSuccessStatusCode ?? false;
        }
        public async Task<bool> DeleteQuickReply(int id)
        {
            // Delete matches rows on the primary key, so the id alone is enough.
            var quickReply = new QuickReplyModel { id = id };  // 创建一个只包含 ID 的 QuickReplyModel 对象
            var result = await supabase.From<QuickReplyModel>().Delete(quickReply);

            return result.ResponseMessage?.IsSuccessStatusCode ?? false;
        }
    }
}
