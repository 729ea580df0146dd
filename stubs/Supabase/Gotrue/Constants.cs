// 替身（stand-in）：Supabase 客户端库的替身，这里是认证用的常量。
namespace Supabase.Gotrue.Constants
{
    /// <summary>
    /// Holds only two of the library's auth states, which also include SignedOut.
    /// </summary>
    public enum AuthState { SignedIn, TokenRefreshed }

    public enum EmailOtpType { Email }

    public enum OAuthFlowType { PKCE }
}
