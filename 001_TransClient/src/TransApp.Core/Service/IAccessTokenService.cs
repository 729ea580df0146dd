/*
 * Interface for managing access-token records: lookups by user name or id, listing, add, update
 * and delete, a last-update-time id query and an async ping of a URL.
 */
using TransApp.Core.Models;

namespace TransApp.Core.Service
{
    public interface IAccessTokenService
    {
        string GetIdByLastUpdateTime();
        AccessTokenModel GetAccessTokenModel(string UserName);
        AccessTokenModel GetAccessTokenModelById(string id);
        List<AccessTokenModel> GetAccessTokenModelList();
        void AddAccessToken(AccessTokenModel model);
        void DeleteAccessToken(AccessTokenModel model);
        void UpdateAccessToken(AccessTokenModel model);
        Task<int> Ping(string url);
    }
}
