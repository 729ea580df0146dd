/*
 * Returns all promotion notices, newest first by created_at, through the shared Supabase client.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Supabase;
using Supabase.Postgrest.Constants;
using TransApp.SupabaseClient.Models;

namespace TransApp.SupabaseClient.Service.impl
{
    public class PromotionNoticeService : IPromotionNoticeService
    {
        private Client supabase;

        public PromotionNoticeService(Client supabase)
        {
            this.supabase = supabase;
        }

        public async Task<List<PromotionNoticeModel>> PromotionNoticeList()
        {
            // No paging or filter, so every notice row is fetched in one request; an empty table
            // gives an empty list.
            var promotionNoticeList = await supabase.From<PromotionNoticeModel>()
                .Order("created_at", Ordering.Descending).Get();
            return promotionNoticeList.Models;
        }
    }
}
