/*
 * Per-user app entry in LiteDB with a string key, an in-use flag, a display order and a group
 * flag; ToString gives the ID or an empty string.
 */
using LiteDB;
using TransApp.Core.NoSQL;

namespace TransApp.Core.Models;

public class AppSuportListModel : IMayHaveID
{
    [BsonId]
    public string ID { get; set; }
    public string UserId { get; set; }
    public bool IsUsed { get; set; }
    public string AppName { get; set; }
    public int AppOrder { get; set; }
    public bool IsGroup { get; set; }

    public string GetID()
    {
        return ID;
    }

    public override string ToString()
    {
        return $"{ID ?? ""}";
    }
}
