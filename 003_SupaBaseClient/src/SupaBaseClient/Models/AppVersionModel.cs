/*
 * Maps one row of the Postgrest table App_Version onto a BaseModel, so that
 * supabase.From<AppVersionModel>() can read and write it. Each property is bound to its column by
 * the Column attribute.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System;

namespace TransApp.SupabaseClient.Models
{
    [Table("App_Version")]
    public class AppVersionModel : BaseModel
    {
        /// <summary>
        /// The false argument keeps id out of inserted payloads, so the database assigns it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("Version")]
        public string Version { get; set; }

        [Column("IsPub")]
        public bool IsPub { get; set; }

        [Column("Created")]
        public string Created { get; set; }

        [Column("CreatedTime")]
        public DateTime CreatedTime { get; set; }

        [Column("Modify")]
        public string Modify { get; set; }

        [Column("ModifyTime")]
        public DateTime ModifyTime { get; set; }




    }
}
