/*
 * Maps rows of the UserException table: an error message and stack trace, the user's id and name,
 * the app version and a creation time.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System;

namespace TransApp.SupabaseClient.Models
{
    [Table("UserException")]
    public class UserExceptionModel : BaseModel
    {
        /// <summary>
        /// As in the other models, id is left out of inserts so the database assigns it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get; set; }
        [Column("message")]
        public string message { get; set; }
        [Column("stack_trace")]
        public string stack_trace { get; set; }
        [Column("user_id")]
        public string user_id { get; set; }
        [Column("user_name")]
        public string user_name { get; set; }
        [Column("app_version")]
        public string app_version { get; set; }
        [Column("created_at")]
        public DateTime created_at { get; set; }
    }
}
