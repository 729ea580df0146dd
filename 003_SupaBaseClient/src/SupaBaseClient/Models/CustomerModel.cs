/*
 * Maps one row of the Customers table for a contact record. The row holds contact details,
 * sales-tracking strings, a share flag and a JSON list of RemakeItem entries. Property names are
 * mixed-case, so the Column attribute, not the property name, decides which column each one maps
 * to.
 */
using Supabase.Postgrest.Attributes;

using Supabase.Postgrest.Models;
using System;
using System.Collections.Generic;

namespace TransApp.SupabaseClient.Models
{
    [Table("Customers")]
    public  class CustomerModel: BaseModel
    {
        /// <summary>
        /// Excluded from inserts; the database supplies the id.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get; set; }
        [Column("user_id")]
        public string UserId { get; set; }
        [Column("name")]
        public string Name { get; set; }
        [Column("email")]
        public string Email { get; set; }
        [Column("phone_number")]
        public string PhoneNumber { get; set; }
        [Column("notes")]
        public string Notes { get; set; }
        [Column("updated_at")]
        public DateTime updated_at { get; set; }
        [Column("created_at")]
        public DateTime created_at { get; set; }
        /// <summary>
        /// A string, while the id above is an int.
        /// </summary>
        [Column("parentId")]
        public string parentId { get; set; }
        /// <summary>
        /// Stored as an int rather than a bool, so callers compare numbers here.
        /// </summary>
        [Column("is_share")]
        public int isShare { get; set; }
        [Column("reamke_name")]
        public string reamkeName { get; set; }
        [Column("country")]
        public string  country { get; set; }
        [Column("gender")]
        public int gender { get; set; }
        [Column("grade")]
        public string grade { get; set; }
        [Column("order_stage")]
        public string orderStage { get; set; }
        [Column("sale_stage")]
        public string saleStage { get; set; }
        [Column("media_sources")]
        public string mediaSources { get; set; }
        [Column("custom_tags")]
        public string customTags { get; set; }
        [Column("company")]
        public string company { get; set; }
        [Column("position")]
        public string position { get; set; }
        [Column("remake")]
        public string remake { get; set; }
        [Column("application")]
        public string application { get; set; }
        /// <summary>
        /// One column holding a list of entries, which the serializer turns to and from JSON.
        /// </summary>
        [Column("remake_datas")]
        public List<RemakeItem> remakeDatas { get; set; }
    }
    /// <summary>
    /// Has no Table or Column attributes, so its JSON keys come from the serializer's defaults for
    /// the Remake and createdAt properties.
    /// </summary>
    public class RemakeItem
    {
        public string Remake { get; set; }
        public DateTime createdAt { get; set; }
    }
}
