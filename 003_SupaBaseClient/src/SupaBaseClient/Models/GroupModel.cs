/*
 * Holds one aggregated row of a customer count per application and time bucket. It derives from
 * the Functions BaseResponse and has no Table mapping, so it is filled from a response body. Its
 * snake_case properties match the JSON keys.
 */
using Supabase.Functions.Responses;
using System;

namespace TransApp.SupabaseClient.Models
{
    public  class GroupModel : Supabase.Functions.Responses.BaseResponse
    {
        public string application { get; set; }
        public int customer_count { get; set; }
        public DateTime time_point { get; set; }
        public int hour_of_day { get; set; }
        public int day_of_week { get; set; }
        public int month_of_year { get; set; }
    }
 
}
