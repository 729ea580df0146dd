/*
 * Declares a single asynchronous query that returns all app version records.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TransApp.SupabaseClient.Models;

namespace TransApp.SupabaseClient.Service
{
    public interface IAppVersionService
    {
        Task<List<AppVersionModel>> AppVersionModelList();
    }
}
