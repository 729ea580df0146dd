/*
 * Maps one row of the Payments table for a single payment. The amount is a decimal and the status
 * an int code. Each row carries the product, session and out_trade_no values. Column attributes
 * bind each property to its column.
 */
using Newtonsoft.Json;

using Supabase.Postgrest.Attributes;

using Supabase.Postgrest.Models;

using System;

using static System.Net.Mime.MediaTypeNames;



namespace TransApp.SupabaseClient.Models
{
    [Table("Payments")]
    public  class PayMentsModel : BaseModel
    {



        /// <summary>
        /// The database assigns the id; it is not sent on insert.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get; set; }
        [Column("user_id")]
        public string UserId { get; set; }
        /// <summary>
        /// A decimal, so monetary values keep their exact digits instead of taking binary
        /// floating-point rounding.
        /// </summary>
        [Column("amount")]
        public decimal amount { get; set; }
        [Column("payment_method")]
        public string payment_method { get; set; }
        /// <summary>
        /// An int code; this model gives the numbers no meaning.
        /// </summary>
        [Column("payment_status")]
        public  int payment_status { get; set; }
        [Column("transaction_date")]
        public DateTime transaction_date { get; set; }
        [Column("product_id")]
        public int product_id { get; set; }
        [Column("product_name")]
        public string product_name { get; set; }
        [Column("session_id")]
        public string session_id { get; set; }
        [Column("out_trade_no")]
        public string out_trade_no { get; set; }
    }
}
