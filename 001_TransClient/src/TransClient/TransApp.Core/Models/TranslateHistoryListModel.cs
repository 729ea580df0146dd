/*
 * LiteDB document for one translation record: the message and its translated texts, the source and
 * target language codes, the app and conversation it came from, a message hash, a timestamp and a
 * duration.
 */
using LiteDB;
using TransApp.Core.NoSQL;

namespace TransApp.Core.Models;

public class TranslateHistoryListModel : IMayHaveID
{
    [BsonId]
    public string ID { get; set; }
    public string AppId { get; set; }
    public string AppType { get; set; }
    public string AppName { get; set; }
    public string ConversationId { get; set; }
    public bool IsGroup { get; set; }
    public bool IsSentByMe { get; set; }
    public string MessageHash { get; set; }
    public string Lang { get; set; }
    public string LangTarget { get; set; }
    public string Message { get; set; }
    public string TranslatedText { get; set; }
    public string TranslateTextBack { get; set; }
    public string TranslationRoute { get; set; }
    public DateTime CreatedAt { get; set; }
    public long ElapsedMilliseconds { get; set; }
    /// <summary>
    /// Defaults to true, so a record counts as succeeded unless the caller sets it false.
    /// </summary>
    public bool Succeeded { get; set; } = true;

    public string GetID()
    {
        return ID;
    }
}
