/*
 * Maps rows of the SubscriptionPlans table for the Supabase Postgrest client, tying each property
 * to a column through its attribute.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System;

namespace TransApp.SupabaseClient.Models
{
    [Table("SubscriptionPlans")]
    public class SubscriptionPlansModel : BaseModel
    {
        /// <summary>
        /// Passing false keeps id out of inserts, so the database assigns it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get; set; }
        [Column("user_id")]
        public string UserId { get; set; }
        /// <summary>
        /// 套餐类型：0 字符翻译套餐
        /// </summary>
        [Column("type")]
        public int type { get; set; }
        [Column("plan_name")]
        public string plan_name { get; set; }
        [Column("created_at")]
        public DateTime created_at { get; set; }
    }
}
