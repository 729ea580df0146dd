/*
 * LiteDB document keyed by ObjectId, holding per-user name, model, key and prompt strings plus the
 * BuildIn and Encrypted flags.
 */
using LiteDB;
using TransApp.Core.NoSQL;

namespace TransApp.Core.Models;

public class OpenAiChatModel : IMayHaveID
{
    [BsonId]
    public ObjectId ID { get; set; }
    public string UserId { get; set; }
    public bool BuildIn { get; set; }
    public string Key { get; set; }
    public bool Encrypted { get; set; }
    public string Name { get; set; }
    public string Model { get; set; }
    public string Prompts { get; set; }
    public string Description { get; set; }

    /// <summary>
    /// Returns null while ID is unset, otherwise the ObjectId's string form.
    /// </summary>
    public string GetID()
    {
        return ID?.ToString();
    }
}
