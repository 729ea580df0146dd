/*
 * Maps one row of the ProductPrices table for a price plan. It carries the character count and
 * price twice: once as display strings and once as numeric columns. It also has int flags for
 * deletion and publishing.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace TransApp.SupabaseClient.Models
{
    [Table("ProductPrices")]
    public class ProductPricesModel : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("user_type")]
        public string UserType { get; set; }

        [Column("product_name")]
        public string ProductName { get; set; }

        [Column("description")]
        public string description { get; set; }

        /// <summary>
        /// Text form; the number for arithmetic is character_count_num below.
        /// </summary>
        [Column("character_count")]
        public string CharacterCount { get; set; }

        /// <summary>
        /// Text form; price_num holds the decimal value.
        /// </summary>
        [Column("price")]
        public string Price { get; set; }

        [Column("time_limit")]
        public string time_limit { get; set; }
        [Column("supports_subaccount")]
        public string supports_subaccount { get; set; }
        /// <summary>
        /// This flag and is_publish are ints rather than bools.
        /// </summary>
        [Column("is_delete")]
        public int is_delete { get; set; }
        [Column("is_publish")]
        public int is_publish { get; set; }

        [Column("character_count_num")]
        public int character_count_num { get; set; }

        [Column("price_num")]
        public decimal price_num { get; set; }

    }
}
