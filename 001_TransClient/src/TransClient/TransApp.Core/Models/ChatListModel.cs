/*
 * LiteDB document for one chat entry, keyed by a string ID and tagged with its owning UserId.
 * AppOrder is an int and defaults to 0, and GetID returns ID unchanged.
 */
using LiteDB;
using TransApp.Core.NoSQL;

namespace TransApp.Core.Models;

public class ChatListModel : IMayHaveID
{
    [BsonId]
    public string ID { get; set; }
    public string UserId { get; set; }
    public string AppType { get; set; }
    public string AppName { get; set; }
    public string AppGroup { get; set; }
    public int AppOrder { get; set; }
    public string CurrentUser { get; set; }
    public string ProxyIP { get; set; }

    public string GetID()
    {
        return ID;
    }
}
