/*
 * Wraps reads and updates of UserProfiles rows and one auth call, all through the Supabase.Client
 * passed to the constructor. Some methods load a profile and write back the changed model. Others
 * build a Where filter with Set and send a column-only update, which leaves the other columns as
 * they are. Child profiles are found through the parent column, and OnlineUser counts a subset of
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TransApp.SupabaseClient.Models;



namespace TransApp.SupabaseClient.Service.impl
{
    public class UserProfilesService : IUserProfilesService
    {
        private readonly Supabase.Client supabase;
        public UserProfilesService(Supabase.Client supabase)
        {
            this.supabase = supabase;
        }

        /// <summary>
        /// Upsert inserts the row, or replaces the existing row with the same key.
        /// </summary>
        public async Task<UserProfilesModel> Insert(UserProfilesModel userProfilesModel)
        {
            var result = await supabase.From<UserProfilesModel>().Upsert(userProfilesModel);
            return result.Model;
        }

        /// <summary>
        /// Single asks for exactly one row matching the Id.
        /// </summary>
        public async Task<UserProfilesModel> UserProfilesModelById (string Id)
        {
            var userProfile = await supabase.From<UserProfilesModel>()
                .Where(p => p.Id == Id)
                .Single()
                ; 
            return userProfile;
        }

        public async Task<List<UserProfilesModel>> UserProfilesByParentId(string parentId)
        {
            var userProfile = (await supabase.From<UserProfilesModel>()
             .Where(p => p.parent == parentId)
             .Get()).Models;
            return userProfile;
        }

        /// <summary>
        /// Sets the available count to charCount outright rather than subtracting from it. The
        /// result is true once the awaited update returns.
        /// </summary>
        public async Task<bool> updateUserProfilesChar(int charCount, string userId)
        {
            await supabase.From<UserProfilesModel>().Where(p => p.Id == userId).Set(p => p.available_characters, charCount).Update();
            return true;
        }
        /// <summary>
        /// Asks the server for an exact count of child profiles whose Client_isOnline is 0, without
        /// fetching the rows.
        /// </summary>
        public async Task<int> OnlineUser(string userId)
        {
            var userProfile = await supabase.From<UserProfilesModel>()
             .Where(p => p.parent == userId)
             .Where(p => p.Client_isOnline == 0)
             .Count(Supabase.Postgrest.Constants.CountType.Exact);
            return userProfile;
        }
        /// <summary>
        /// 更新用户
        /// </summary>
        public async Task UserProfilesModelByIdAsync(string userId,int usedCharCount,int usedTokenCount)
        {
            var userProfile =  (await supabase.From<UserProfilesModel>()
                .Where(p => p.Id == userId)
                .Get()).Models.FirstOrDefault();
            if (userProfile != null)
            {
                userProfile.available_characters -= usedCharCount;
                userProfile.used_characters += usedCharCount;
                userProfile.available_token -= usedTokenCount;
                userProfile.used_token += usedTokenCount;
                await supabase.From<UserProfilesModel>().Update(userProfile);
            }
        }
        /// <summary>
        /// 更新用户客户端信息
        /// </summary>
        public async Task UpdateClientInfo(string userId, string appVersion, string operatingSystem, string registrationIp)
        {
            // The three client fields change in a single update on the matching Id.
            await supabase.From<UserProfilesModel>().Where(p => p.Id == userId)
                  .Set(p => p.app_version, appVersion)
                  .Set(p => p.operating_system, operatingSystem)
                  .Set(p=> p.registration_ip, registrationIp)
                  .Update();
        }

        /// <summary>
        /// Changes the signed-in user's password through the auth API. Because it is async void,
        /// callers get no Task to await and cannot see when the update finishes.
        /// </summary>
        public async void ChangePassword(string password)
        {
            await supabase.Auth.Update(new Supabase.Gotrue.UserAttributes
            {
                Password = password,
            });
        }
    }
}
