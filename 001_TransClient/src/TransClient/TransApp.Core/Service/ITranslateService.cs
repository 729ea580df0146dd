/*
 * Storage contract for translation settings and history. Settings exist per app id, both globally
 * and per user name, with an explicit add, an existence check and a delete. History records are
 * fetched by app id and message hash, or queried by app name with separate flags for succeeded and
 * failed records.
 */
using TransApp.Core.Models;

namespace TransApp.Core.Service
{
    public interface ITranslateService
    {
        List<TranslateSettingModel> GetUserTranslateSetting(string appid);
        TranslateSettingModel GetGlobelTranslateSetting(string appid);
        TranslateSettingModel GetTranslateSetting(string appid, string currentUserName);
        TranslateSettingModel AddTranslateSetting(string appid, string currentUserName);
        void UpdateTranslateSetting(TranslateSettingModel existing);
        void AddTranslateHistory(TranslateHistoryListModel model);
        void UpdateTranslateHistory(TranslateHistoryListModel model);
        TranslateHistoryListModel GetTranslateHistory(string appId, string messageHash);
        List<TranslateHistoryListModel> QueryTranslateHistory(string appName, bool querySuccess, bool queryFailure);
        bool ExistingUserSetting(string appid, string user);
        void DeleteTranslateSetting(string appid, string currentUserName);
    }
}
