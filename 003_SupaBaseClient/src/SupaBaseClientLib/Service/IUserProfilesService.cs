/*
 * Declares the user-profile operations as a contract only: insert, lookups by id and by parent id,
 * character and token usage updates, online count, client-info update and a password change; all
 * return a Task except ChangePassword, which is synchronous.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TransApp.SupabaseClient.Models;

namespace TransApp.SupabaseClient.Service
{
    public interface IUserProfilesService
    {
        Task<UserProfilesModel> Insert(UserProfilesModel userProfilesModel);
        Task<UserProfilesModel> UserProfilesModelById(string Id);
        Task<List<UserProfilesModel>> UserProfilesByParentId(string parentId);
        Task<bool> updateUserProfilesChar(int charCount, string userId);
        Task<int> OnlineUser(string userId);
        Task UserProfilesModelByIdAsync(string userId, int usedCharCount, int usedTokenCount);
        Task UpdateClientInfo(string userId, string appVersion, string operatingSystem, string registrationIp);
        void ChangePassword(string password);
    }
}
