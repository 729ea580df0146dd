/*
 * Declares inserting a subscription plan row and fetching one by a string id together with a plan
 * type.
 */
using System.Threading.Tasks;
using TransApp.SupabaseClient.Models;

namespace TransApp.SupabaseClient.Service
{
    public interface ISubscriptionPlansService
    {
        Task<SubscriptionPlansModel> Insert(SubscriptionPlansModel subscriptionPlansModel);
        Task<SubscriptionPlansModel> SubscriptionPlansModelById(string Id, int type);
    }
}
