using Supabase;
using Supabase.Gotrue;
using TransApp.Core.Utils;
using TransApp.SupabaseClient.Service;
using Xunit;

namespace TransApp.Tests.SupabaseTests;

// 服务共用一个 Supabase.Client（一个登录会话），所以这些测试放在同一集合里依次运行；每个测试用自己的新邮箱
[CollectionDefinition("Supabase")]
public class SupabaseCollection { }

internal static class Sb
{
    public static T Get<T>() => IocUtil.Instance.Resolve<T>();

    public static Client Client => Get<Client>();

    /// <summary>
    /// The Guid in N format gives a new address on each call.
    /// </summary>
    public static string NewEmail(string domain = "test.example") => $"u{Guid.NewGuid():N}@{domain}";

    // 验证码不发邮件，写在存储文件夹的 otp/<邮箱>.txt
    public static string Otp(string email) => File.ReadAllText(Path.Combine(TestHost.Dir, "supabase", "otp", email + ".txt"));

    // 注册并用验证码确认，得到已登录的会话
    public static async Task<Session> NewUserAsync(string email = null, string password = "secret1")
    {
        email ??= NewEmail();
        var auth = Get<IAuthService>();
        await auth.EmailSignUp(email, password);
        return await auth.EmailVerifyOTP(email, Otp(email));
    }
}
