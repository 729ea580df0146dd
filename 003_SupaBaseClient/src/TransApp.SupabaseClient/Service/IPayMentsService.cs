/*
 * Declares inserting a payment, updating a pay status by trade number, and registering a Realtime
 * handler for Postgres change events.
 */
using System.Threading.Tasks;
using Supabase.Realtime.Interfaces;
using TransApp.SupabaseClient.Models;

namespace TransApp.SupabaseClient.Service
{
    public interface IPayMentsService
    {
        Task<bool> updateLisent(IRealtimeChannel.PostgresChangesHandler postgresChangesHandler);
        Task<bool> updatePayStatus(string out_trade_no);
        Task<PayMentsModel> Insert(PayMentsModel payMentsModel);
    }
}
