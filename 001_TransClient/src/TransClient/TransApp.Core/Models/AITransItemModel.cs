/*
 * One role/content message stored in LiteDB under an ObjectId key and tied to a parent record
 * through AITransID; GetID and ToString both render that key.
 */
using LiteDB;
using TransApp.Core.NoSQL;

namespace TransApp.Core.Models;

public class AITransItemModel : IMayHaveID
{
    [BsonId]
    public ObjectId ID { get; set; }
    public string AITransID { get; set; }
    public string role { get; set; }
    public string content { get; set; }

    public string GetID()
    {
        return ID.ToString();
    }

    public override string ToString()
    {
        return $"{ID}";
    }
}
