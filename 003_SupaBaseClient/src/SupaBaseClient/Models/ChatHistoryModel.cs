/*
 * Maps one row of the Chat_History table for a single translation. Each row records the source and
 * translated text with their character counts, the language pair, the route, the token count and
 * the owning customer and user. Column attributes bind the mixed-case properties to their
 * snake_case columns.
 */
using Supabase.Postgrest.Attributes;

using Supabase.Postgrest.Models;

using System;







namespace TransApp.SupabaseClient.Models
{
    [Table("Chat_History")]
    public class ChatHistoryModel : BaseModel
    {



        /// <summary>
        /// Left out of inserts, so the database generates the id.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get; set; }
        [Column("created_at")]
        public DateTime CreatedAt { get; set; }
        [Column("customer_id")]
        public string CustomerId { get; set; }
        [Column("original_text")]
        public string OriginalText { get; set; }
        /// <summary>
        /// Stored beside the text rather than derived from it, so the writer must set it.
        /// </summary>
        [Column("original_text_char_count")]
        public int OriginalTextCharCount { get; set; }
        [Column("translated_text")]
        public string TranslatedText { get; set; }
        [Column("translated_text_char_count")]
        public int TranslatedTextCharCount { get; set; }
        [Column("source_language")]
        public string SourceLanguage { get; set; }
        [Column("target_language")]
        public string TargetLanguage { get; set; }
        /// <summary>
        /// A separate column from created_at, and both need their own value.
        /// </summary>
        [Column("timestamp")]
        public DateTime timestamp { get; set; }
        [Column("user_id")]
        public string user_id { get; set; }

        [Column("app_type")]
        public string AppType { get; set; }

        [Column("translation_route")]
        public string TranslationRoute { get; set; }
        /// <summary>
        /// Plain int, so a missing value comes through as 0.
        /// </summary>
        [Column("original_text_tokens")]
        public int OriginalTextTokens { get; set; }
    }
}
