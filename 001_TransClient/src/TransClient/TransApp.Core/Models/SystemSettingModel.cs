/*
 * LiteDB document of per-user display and behaviour switches plus a culture name string, keyed by
 * a string ID. Every flag defaults to false.
 */
using LiteDB;
using TransApp.Core.NoSQL;

namespace TransApp.Core.Models;

public class SystemSettingModel : IMayHaveID
{
    [BsonId]
    public string ID { get; set; }
    public string UserId { get; set; }
    public bool LandscapeMode { get; set; }
    public bool DayMode { get; set; }
    public bool IsGroupView { get; set; }
    public bool IsAutoSetting { get; set; }
    public bool IsAutoGroupMessage { get; set; }
    public string GlobalCultureName { get; set; }

    public string GetID()
    {
        return ID;
    }
}
