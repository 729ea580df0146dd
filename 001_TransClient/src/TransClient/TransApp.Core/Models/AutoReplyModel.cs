/*
 * LiteDB document holding an on/off flag and a list of reply items, keyed by a string ID.
 */
using LiteDB;
using TransApp.Core.NoSQL;

namespace TransApp.Core.Models;

public class AutoReplyModel : IMayHaveID
{
    [BsonId]
    public string ID { get; set; }
    public bool UseAutoReply { get; set; }
    public List<AutoReplyItemModel> Datas { get; set; } = new List<AutoReplyItemModel>();

    public string GetID()
    {
        return ID;
    }
}
