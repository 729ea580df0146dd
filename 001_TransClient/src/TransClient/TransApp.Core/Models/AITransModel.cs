/*
 * Stores AI translation settings in LiteDB under a string key: a reply switch, send and receive
 * translation switches, role, route, tone and scenario text, and a linked chat id; ToString gives
 * the ID or an empty string.
 */
using LiteDB;
using TransApp.Core.NoSQL;

namespace TransApp.Core.Models;

public class AITransModel : IMayHaveID
{
    [BsonId]
    public string ID { get; set; }
    public bool IsOpenAIReply { get; set; }
    public bool AITranslateSend { get; set; }
    public bool AITranslateReceive { get; set; }
    public string AIRole { get; set; }

    public string TransRoute { get; set; }
    public string Tone { get; set; }
    public string ReplyTone { get; set; }
    public string Scenario { get; set; }

    public string OpenAiChatID { get; set; }

    public string GetID()
    {
        return ID;
    }

    public override string ToString()
    {
        return $"{ID ?? ""}";
    }
}
