/*
 * Declares fetching the full list of product prices and a single price by its integer id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TransApp.SupabaseClient.Models;

namespace TransApp.SupabaseClient.Service
{
    public interface IProductPricesService
    {
        Task<List<ProductPricesModel>> productPricesModels();
        Task<ProductPricesModel> productPricesModelById(int Id);
    }
}
