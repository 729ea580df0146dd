/*
 * Maps the Tasks table for the Postgrest client; only its id key is mapped.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace TransApp.SupabaseClient.Models
{
    [Table("Tasks")]
    public class TasksModel : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }
    }
}
