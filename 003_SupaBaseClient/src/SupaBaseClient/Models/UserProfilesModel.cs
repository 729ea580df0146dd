/*
 * Maps one row of the UserProfiles table, which UserProfilesService reads and changes. The row
 * tracks identity, role and subscription fields. It holds paired available and used counters for
 * characters and tokens, a parent link to another profile, and client details such as app version,
 * OS, IP and online state.
 */
using System;

using System.Linq.Expressions;
using Supabase.Postgrest.Attributes;

using Supabase.Postgrest.Models;

using Supabase.Postgrest;



namespace TransApp.SupabaseClient.Models
{
    [Table("UserProfiles")]
    public class UserProfilesModel: BaseModel
    {

        /// <summary>
        /// 主键
        /// </summary>
        [PrimaryKey("Id")]
        public string Id { get; set; }
        /// <summary>
        /// authID
        /// </summary>
        [Column("auth_id")]
        public Guid auth_id { get; set; }
        [Column("email")]
        public string email { get; set; }
        [Column("user_name")]
        public string userName { get; set; }
        [Column("full_name")]
        public string fullName { get; set; }
        [Column("email_confirmed")]
        public bool email_confirmed { get; set; }
        [Column("role")]
        public int role { get; set; }

        [Column("open_id")]
        public string open_id { get; set; }
        /// <summary>
        /// UserProfilesModelByIdAsync lowers this and raises used_characters by the same amount;
        /// updateUserProfilesChar overwrites it.
        /// </summary>
        [Column("available_characters")]
        public int available_characters { get; set; }
        /// <summary>
        /// Decremented together with the increment of used_token.
        /// </summary>
        [Column("available_token")]
        public int available_token { get; set; }
        [Column("subscription_status")]
        public string subscription_status { get; set; }
        [Column("subscription_plan")]
        public string subscription_plan { get; set; }
        [Column("subscription_expiry")]
        public DateTime subscription_expiry { get; set; }
        [Column("last_login")]
        public DateTime last_login { get; set; }
        [Column("created_at")]
        public DateTime created_at { get; set; }
        [Column("updated_at")]
        public DateTime updated_at { get; set; }
        [Column("used_characters")]
        public int used_characters { get; set; }
        [Column("used_token")]
        public int used_token { get; set; }
        /// <summary>
        /// Holds another profile's Id; UserProfilesByParentId and OnlineUser filter on it.
        /// </summary>
        [Column("parent")]
        public string parent { get; set; }
        [Column("free_time_limit")]
        public DateTime free_time_limit { get; set; }
        /// <summary>
        /// Set by UpdateClientInfo together with operating_system and registration_ip.
        /// </summary>
        [Column("AppVersion")]
        public string app_version { get; set; }
        [Column("OperatingSystem")]
        public string operating_system { get; set; }

        /// <summary>
        /// An int; OnlineUser counts child profiles where this equals 0.
        /// </summary>
        [Column("Client_isOnline")]
        public int Client_isOnline { get; set; }
        [Column("RegistrationIP")]

        public string registration_ip { get; set; }

    }
}
