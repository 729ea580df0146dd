/*
 * Maps one row of the QuickReply table, read and written by QuickReplyService. A row is either
 * public or tied to one user through user_id. It carries a name, label, type, content and image
 * value.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System;

namespace TransApp.SupabaseClient.Models
{
    [Table("QuickReply")]
    public class QuickReplyModel : BaseModel
    {

        [PrimaryKey("id", false)]
        public int id { get; set; }
        [Column("created_at")]
        public DateTime created_at { get; set; }
        /// <summary>
        /// QuickReplyService.Insert fills this from the signed-in user only while it is still
        /// Guid.Empty.
        /// </summary>
        [Column("user_id")]
        public Guid user_id { get; set; }
        [Column("name")]
        public string name { get; set; }
        [Column("label")]
        public string label { get; set; }
        /// <summary>
        /// GetQuickReplyList filters on this as the text TRUE or FALSE.
        /// </summary>
        [Column("is_public")]
        public bool is_public { get; set; }
        [Column("type")]
        public string type { get; set; }
        [Column("content")]
        public string content { get; set; }
        [Column("image")]
        public string image { get; set; }
    }
}
