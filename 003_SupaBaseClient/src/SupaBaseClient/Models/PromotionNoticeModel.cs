/*
 * Maps one row of the promotion_notice table. It holds a notice's title and content in parallel zh
 * and en columns, with a publish flag, an author and timestamps.
 */
using Supabase.Postgrest.Attributes;

using Supabase.Postgrest.Models;

using System;







namespace TransApp.SupabaseClient.Models
{
    [Table("promotion_notice")]
    public class PromotionNoticeModel : BaseModel
    {



        /// <summary>
        /// Primary key typed as string, unlike the int keys of the other models here.
        /// </summary>
        [PrimaryKey("id", false)]
        public string Id { get; set; }
        [Column("created_at")]
        public DateTime created_at { get; set; }
        [Column("modified_at")]
        public DateTime modified_at { get; set; }
        [Column("title_zh")]
        public string title_zh { get; set; }
        [Column("content_zh")]
        public string content_zh { get; set; }
        [Column("title_en")]
        public string title_en { get; set; }
        [Column("content_en")]
        public string content_en { get; set; }
        [Column("is_published")]
        public bool is_published { get; set; }
        [Column("author")]
        public string author { get; set; }
    }
}
