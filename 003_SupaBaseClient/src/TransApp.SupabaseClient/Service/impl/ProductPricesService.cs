/*
 * Reads product price rows: either the whole table, or one row by its Id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Supabase;
using Supabase.Postgrest.Constants;
using TransApp.SupabaseClient.Models;
using TransApp.SupabaseClient.Service;

namespace TransApp.SupabaseClient.Service.impl
{
    public class ProductPricesService : IProductPricesService
    {
        private Client supabase;

        public ProductPricesService(Client supabase)
        {
            this.supabase = supabase;
        }

        public async Task<List<ProductPricesModel>> productPricesModels()
        {
            // No filter or order, so rows come back in whatever order the server returns.
            var productPrices = await supabase.From<ProductPricesModel>().Get();
            return productPrices.Models;
        }

        public async Task<ProductPricesModel> productPricesModelById(int Id)
        {
            // Expects one row for the Id; the null-forgiving operator silences the compiler but
            // does not check the value.
            var productPricesModel = await supabase.From<ProductPricesModel>().Where(p => p.Id == Id).Single();
            return productPricesModel!;
        }
    }
}
