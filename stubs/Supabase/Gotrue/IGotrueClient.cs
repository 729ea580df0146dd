// 替身（stand-in）：Supabase 客户端库的替身，这里是认证客户端接口（Client.Auth）。
using Supabase.Gotrue.Constants;

namespace Supabase.Gotrue.Interfaces
{
    public interface IGotrueClient<TUser, TSession>
    {
        delegate void AuthEventHandler(IGotrueClient<TUser, TSession> sender, AuthState stateChanged);

        TSession CurrentSession { get; }
        TUser CurrentUser { get; }
        Task<TSession> SignUp(string email, string password);
        Task<TSession> SignIn(string email, string password);
        Task SignInWithOtp(SignInWithPasswordlessEmailOptions options);
        Task<TSession> VerifyOTP(string email, string token, EmailOtpType type);
        Task<TSession> SetSession(string accessToken, string refreshToken, bool forceAccessTokenRefresh = false);
        Task<bool> ResetPasswordForEmail(string email);
        Task<TUser> GetUser(string jwt);
        Task<TUser> Update(UserAttributes attributes);
        void AddStateChangedListener(AuthEventHandler authEventHandler);
        void NotifyAuthStateChange(AuthState stateChanged);
    }
}
