// 替身（stand-in）：Supabase 客户端库的替身，这里是认证的数据类型：会话、用户、用户属性、免密登录选项。
using Supabase.Gotrue.Constants;

namespace Supabase.Gotrue
{
    public class Session
    {
        internal DateTime Expires;

        public string AccessToken { get; internal set; }
        public string RefreshToken { get; internal set; }
        public DateTime CreatedAt { get; internal set; }
        public User User { get; internal set; }

        public DateTime ExpiresAt() => Expires;
    }

    public class User
    {
        public string Id { get; internal set; }
        public string Email { get; internal set; }
    }

    public class UserAttributes
    {
        public string Password { get; set; }
    }

    public class SignInWithPasswordlessEmailOptions
    {
        public SignInWithPasswordlessEmailOptions(string email) { Email = email; }
        internal string Email { get; }
        public OAuthFlowType FlowType { get; set; }
    }
}
