using TransApp.Core.Models;

namespace TransApp.Core.Service
{
    public interface IAccessTokenService
    {
        string GetUuidByLastUpdateTime();
        AccessTokenModel GetAccessTokenModel(string UserName);
        AccessTokenModel accessTokenModel(string uuid);
        List<AccessTokenModel> GetAccessTokenModelList();
        void AddAccessToken(AccessTokenModel model);
        void DeleteAccessToken(AccessTokenModel model);
        void UpdateAccessToken(AccessTokenModel model);
        Task<int> Ping(string url);
    }
}
