/*
 * LiteDB document with one proxy configuration, scoped by UserId and AppID and keyed by ObjectId.
 * It also carries version, operating-system and user-agent strings.
 */
using LiteDB;
using TransApp.Core.NoSQL;

namespace TransApp.Core.Models;

public class SystemProxyModel : IMayHaveID
{
    [BsonId]
    public ObjectId ID { get; set; }
    public string UserId { get; set; }
    public string AppID { get; set; }
    public bool UseProxy { get; set; }
    public string ProxyProtocol { get; set; }
    public string Host { get; set; }
    public int Port { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public string version { get; set; }
    public string UserOperatingSystem { get; set; }
    public string userAgent { get; set; }

    /// <summary>
    /// Returns null while ID is unset.
    /// </summary>
    public string GetID()
    {
        return ID?.ToString();
    }
}
