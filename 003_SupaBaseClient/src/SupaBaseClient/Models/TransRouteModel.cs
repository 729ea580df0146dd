/*
 * Maps rows of the TransRoute table, pairing each route's name with its URL. The id key is not
 * sent on insert.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace TransApp.SupabaseClient.Models
{
    /// <summary>
    /// 翻译线路（WelcomeRouteVM 显示的 RouteName / RouteUrl）
    /// </summary>
    [Table("TransRoute")]
    public class TransRouteModel : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }
        [Column("route_name")]
        public string RouteName { get; set; }
        [Column("route_url")]
        public string RouteUrl { get; set; }
    }
}
