/*
 * Declares fetching the list of promotion notices in one asynchronous call.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TransApp.SupabaseClient.Models;

namespace TransApp.SupabaseClient.Service
{
    public interface IPromotionNoticeService
    {
        Task<List<PromotionNoticeModel>> PromotionNoticeList();
    }
}
