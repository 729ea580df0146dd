/*
 * Records payments, marks them paid by trade number, and subscribes a handler to realtime update
 * events on the payments table, all through the shared client.
 */
using System.Threading.Tasks;
using Newtonsoft.Json;
using Supabase;
using Supabase.Realtime.Interfaces;
using Supabase.Realtime.PostgresChanges;
using TransApp.SupabaseClient.Models;
namespace TransApp.SupabaseClient.Service.impl
{
    public class PayMentsService : IPayMentsService
    {
        private Client supabase;

        public PayMentsService(Client supabase)
        {
            this.supabase = supabase;
        }

        public async Task<bool> updateLisent(IRealtimeChannel.PostgresChangesHandler postgresChangesHandler)
        {
            // Depends on the client's realtime connection, opened at initialization; the handler
            // runs for each update event, not once.
            await supabase.From<PayMentsModel>().On(PostgresChangesOptions.ListenType.Updates, postgresChangesHandler);
            return true;
        }

        public async Task<bool> updatePayStatus(string out_trade_no)
        {
            // Sets payment_status to 1 on every row whose out_trade_no matches; true is returned
            // whenever no exception is thrown, even if no row matched.
            await supabase.From<PayMentsModel>()
            .Filter("out_trade_no", Supabase.Postgrest.Constants.Operator.Equals, out_trade_no)
            .Set(p => p.payment_status, 1)
            .Update();
            return true;
        }

        public async Task<PayMentsModel> Insert(PayMentsModel payMentsModel)
        {
            // Same stamping and returned-row pattern as customer Insert; needs a signed-in user.
            payMentsModel.UserId = this.supabase.Auth.CurrentUser!.Id;
            var ss = await supabase.From<PayMentsModel>().Insert(payMentsModel, new Supabase.Postgrest.QueryOptions { Returning = Supabase.Postgrest.QueryOptions.ReturnType.Representation });
            return ss.Model!;
        }

    }
}
