/*
 * Reads the app version table through the injected Supabase client and returns every row, newest
 * first.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Supabase;
using Supabase.Postgrest.Constants;
using TransApp.SupabaseClient.Models;

namespace TransApp.SupabaseClient.Service.impl
{
    public class AppVersionService : IAppVersionService
    {
        private Client supabase;

        public AppVersionService(Client supabase)
        {
            this.supabase = supabase;
        }

        public async Task<List<AppVersionModel>> AppVersionModelList()
        {
            // Sorting by CreatedTime descending puts the most recent version at index 0; an empty
            // table yields an empty list.
            var AppVersionModelList = await supabase.From<AppVersionModel>()
                .Order("CreatedTime", Ordering.Descending).Get();
            return AppVersionModelList.Models;
        }
    }
}
