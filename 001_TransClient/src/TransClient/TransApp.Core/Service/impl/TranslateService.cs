/*
 * Manages translation settings and translation history in two LiteDB collections. Settings are
 * keyed by a string ID: a global record per app, created with defaults on first lookup, and
 * per-user records whose ID is the app id followed directly by the user name. Per-user lookups
 * fall back to a copy of the app's global defaults, which is stored only when AddTranslateSetting
 * is called.
 */
using LiteDB;
using Newtonsoft.Json;
using TransApp.Core.Models;
using TransApp.Core.NoSQL;
using TransApp.Core.Utils;

namespace TransApp.Core.Service.impl;

public class TranslateService : ITranslateService
{
    private Repository<TranslateHistoryListModel> repositoryHistory = new Repository<TranslateHistoryListModel>();
    private Repository<TranslateSettingModel> repositorySetting;
    public TranslateService() {

        // The MessageHash index backs GetTranslateHistory's lookups by hash.
        repositoryHistory.EnsureIndex(x => x.MessageHash);
        repositorySetting = new Repository<TranslateSettingModel>();
    }
    public List<TranslateSettingModel> GetUserTranslateSetting(string appid)
    {
        return repositorySetting.Find(x => x.AppId == appid).ToList();
    }
    
    

    public TranslateSettingModel GetGlobelTranslateSetting(string appid)
    {
        if (string.IsNullOrEmpty(appid))
        {
            // A null or empty app id shares the single "globel" record.
            appid = "globel";
        }

        var model = repositorySetting.FindByID(appid);
        if (model == null)
        {
            model = new TranslateSettingModel();
            model.ID = appid;
            model.AppId = appid;
            model.UserName = null;
            model.TranslateSend = true;
            model.AutoTranslateReceive = true;
            model.AutoTranslateGroupReceive = false;
            model.TranslateHistory = false;
            model.SendInterceptChinese = false;
            model.FontSize = 14;
            model.FontColor = "#67C23A";
            model.SendAfterConfirmation = false;
            model.GroupMultiFunctional = false;
            model.SendTranslationSettings = "自动";
            model.AiTranslationSettings = "自动";
            // Persisted immediately, so later calls return the stored record rather than these
            // defaults.
            repositorySetting.Add(model);
        }

        return model;
    }

    public TranslateSettingModel GetTranslateSetting(string appid, string currentUserName)
    {
        // Keys are joined without a separator, e.g. app "app1" and user "u2" give "app1u2".
        var id = appid + currentUserName;
        var model = repositorySetting.FindByID(id);
        if (model == null)
        {
            // The fallback is relabelled with the user's ID but not saved; LiteDB's Update only
            // changes existing documents, so call AddTranslateSetting before
            // UpdateTranslateSetting.
            model = GetGlobelTranslateSetting(appid);
            model.ID = id;
            model.AppId = appid;
            model.UserName = currentUserName;

        }

        return model;
    }

    public TranslateSettingModel AddTranslateSetting(string appid, string currentUserName)
    {
        var id = appid + currentUserName;
        var model = repositorySetting.FindByID(id);
        if (model == null)
        {
            model = GetGlobelTranslateSetting(appid);
            model.ID = id;
            model.AppId = appid;
            model.UserName = currentUserName;
            // Stores the derived record; an existing one is returned unchanged.
            repositorySetting.Add(model);


        }

        return model;
    }

    public void UpdateTranslateSetting(TranslateSettingModel existing)
    {

        repositorySetting.Update(existing);
    }
    public void AddTranslateHistory(TranslateHistoryListModel model)
    {
        repositoryHistory.Add(model);
    }
    public void UpdateTranslateHistory(TranslateHistoryListModel model)
    {
        repositoryHistory.Update(model);
    }

    public TranslateHistoryListModel GetTranslateHistory(string appId, string messageHash)
    {
        return repositoryHistory.Find(p => p.AppId == appId && p.MessageHash == messageHash).FirstOrDefault();
    }

    public List<TranslateHistoryListModel> QueryTranslateHistory(string appName, bool querySuccess, bool queryFailure)
    {
        // Loads all history into memory before filtering.
        var query = repositoryHistory.GetList().AsQueryable();
        if (!string.IsNullOrWhiteSpace(appName))
        {
            query = query.Where(p => !string.IsNullOrEmpty(p.AppName) && p.AppName.Contains(appName));
        }
        // Setting only one flag filters by outcome; both set or both clear return every record.
        if(querySuccess && queryFailure==false)
        {
            query = query.Where(p => p.Succeeded==true);
        }
        else if (querySuccess == false && queryFailure == true)
        {
            query = query.Where(p => p.Succeeded == false);
        }

        return query.ToList();
    }

    public bool ExistingUserSetting(string appid, string user)
    {
        // Matches on the AppId and UserName fields rather than the composite ID.
        return repositorySetting.Exists(p => p.AppId == appid && p.UserName == user);
    }

    public void DeleteTranslateSetting(string appid, string currentUserName)
    {
        var id = appid + currentUserName;
       // A missing record makes this a no-op.
       repositorySetting.Delete(id);
    }
}
