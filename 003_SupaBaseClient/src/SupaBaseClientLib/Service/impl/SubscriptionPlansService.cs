/*
 * Reads and writes subscription plan rows through the shared Supabase.Client. Insert stamps the
 * row with the signed-in user's Id before sending it and returns the stored row. The lookup
 * returns the newest plan of a given type for a user, or null when there is none.
 */
using Supabase;
using System;
using System.Linq;
using System.Threading.Tasks;
using static Supabase.Postgrest.QueryOptions;
using TransApp.SupabaseClient.Models;



namespace TransApp.SupabaseClient.Service.impl
{
   public class SubscriptionPlansService : ISubscriptionPlansService
    {
        private readonly Supabase.Client supabase;
        public SubscriptionPlansService(Supabase.Client supabase)
        {
            this.supabase = supabase;
        }

        public async Task<SubscriptionPlansModel> Insert(SubscriptionPlansModel subscriptionPlansModel)
        {
            // Needs a signed-in user: when CurrentUser is null this throws before any request is
            // sent, and any UserId already on the model is overwritten.
            subscriptionPlansModel.UserId = supabase.Auth.CurrentUser.Id;
            var result = await supabase.From<SubscriptionPlansModel>().Insert(subscriptionPlansModel, new Supabase.Postgrest.QueryOptions { Returning = ReturnType.Representation });
            return result.Model;
        }

        public async Task<SubscriptionPlansModel> SubscriptionPlansModelById(string Id, int type)
        {
            // Sorting by created_at descending and then taking Limit(1) keeps only the latest
            // matching plan.
            var userProfile = (await supabase.From<SubscriptionPlansModel>()
                .Where(p => p.UserId == Id)
                .Where(p => p.type == type)
                .Order("created_at", Supabase.Postgrest.Constants.Ordering.Descending)
                 .Limit(1)
                .Get()).Models;
            // FirstOrDefault gives null when the user has no plan of that type.
            return userProfile.FirstOrDefault();
        }
    }
}
