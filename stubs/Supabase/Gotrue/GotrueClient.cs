// 替身（stand-in）：Supabase 认证（客户端与认证服务）的替身。用户在表 auth.users（口令只存 PBKDF2 哈希），
// 会话在 auth.sessions（令牌随机生成，SUPABASE_JWT_EXPIRY 秒后过期，默认 3600；刷新令牌只能用一次）。
// 一次性验证码不发邮件，写到 <存储文件夹>/otp/<邮箱>.txt，一小时内有效，用一次作废。
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Supabase.Gotrue.Constants;
using Supabase.Gotrue.Exceptions;
using Supabase.Gotrue.Interfaces;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("TransApp.Server")]

namespace Supabase.Gotrue
{
    public class GotrueClient : IGotrueClient<User, Session>
    {
        private const string Users = "auth.users", Sessions = "auth.sessions";
        private readonly Store store;
        private readonly List<IGotrueClient<User, Session>.AuthEventHandler> listeners = new List<IGotrueClient<User, Session>.AuthEventHandler>();

        internal GotrueClient(Store store)
        {
            this.store = store;
        }

        public Session CurrentSession { get; private set; }

        public User CurrentUser => CurrentSession?.User;

        public Task<Session> SignUp(string email, string password)
        {
            email = CheckEmail(email);
            CheckPassword(password);
            store.Write(Users, rows =>
            {
                var user = Find(rows, email);
                if (user != null && user["email_confirmed_at"].Type != JTokenType.Null)
                {
                    throw new GotrueException(422, "user_already_exists", "User already registered");
                }
                user ??= NewUser(rows, email);
                user["password_hash"] = Hash(password);
                SendOtp(user);
                return 0;
            });
            // 邮箱确认前没有会话
            return Task.FromResult<Session>(null);
        }

        public Task<Session> SignIn(string email, string password)
        {
            email = email?.Trim().ToLowerInvariant();
            var user = store.Read(Users, rows => Find(rows, email));
            if (user == null || !Verify(password, (string)user["password_hash"]))
            {
                throw new GotrueException(400, "invalid_credentials", "Invalid login credentials");
            }
            if (user["email_confirmed_at"].Type == JTokenType.Null)
            {
                throw new GotrueException(400, "email_not_confirmed", "Email not confirmed");
            }
            return Task.FromResult(StartSession((string)user["id"], AuthState.SignedIn));
        }

        // 不存在的邮箱会新建（未确认）用户
        public Task SignInWithOtp(SignInWithPasswordlessEmailOptions options)
        {
            var email = CheckEmail(options.Email);
            store.Write(Users, rows =>
            {
                SendOtp(Find(rows, email) ?? NewUser(rows, email));
                return 0;
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// This stub ignores the type argument, so any outstanding code for the address verifies
        /// and confirms the email; Supabase checks the code against the given type, such as signup,
        /// recovery or magic link.
        /// </summary>
        public Task<Session> VerifyOTP(string email, string token, EmailOtpType type)
        {
            email = email?.Trim().ToLowerInvariant();
            var id = store.Write(Users, rows =>
            {
                var user = Find(rows, email);
                if (user == null || user["otp_hash"].Type == JTokenType.Null || (string)user["otp_hash"] != Sha256(token ?? "")
                    || DateTime.UtcNow - Store.Time(user["otp_sent_at"]) > TimeSpan.FromHours(1))
                {
                    throw new GotrueException(403, "otp_expired", "Token has expired or is invalid");
                }
                user["otp_hash"] = null;
                if (user["email_confirmed_at"].Type == JTokenType.Null) user["email_confirmed_at"] = DateTime.UtcNow;
                return (string)user["id"];
            });
            return Task.FromResult(StartSession(id, AuthState.SignedIn));
        }

        // 访问令牌仍有效就沿用；过期（或要求强制刷新）时用刷新令牌换一个新会话
        public Task<Session> SetSession(string accessToken, string refreshToken, bool forceAccessTokenRefresh = false)
        {
            var current = store.Read(Sessions, rows => rows.FirstOrDefault(r => (string)r["access_token"] == accessToken));
            if (current != null && !forceAccessTokenRefresh && Store.Time(current["expires_at"]) > DateTime.UtcNow)
            {
                CurrentSession = ToSession(current);
                NotifyAuthStateChange(AuthState.SignedIn);
                return Task.FromResult(CurrentSession);
            }
            var used = store.Write(Sessions, rows =>
            {
                var row = rows.FirstOrDefault(r => (string)r["refresh_token"] == refreshToken);
                if (row == null) throw new GotrueException(400, "refresh_token_not_found", "Invalid Refresh Token: Refresh Token Not Found");
                // Removing the whole row also ends the old access token at once, whereas a
                // Supabase access token is a signed JWT that stays usable until it expires.
                rows.Remove(row);
                return row;
            });
            return Task.FromResult(StartSession((string)used["user_id"], AuthState.TokenRefreshed));
        }

        // 不透露邮箱是否注册：未注册也返回成功
        public Task<bool> ResetPasswordForEmail(string email)
        {
            email = CheckEmail(email);
            store.Write(Users, rows =>
            {
                var user = Find(rows, email);
                if (user != null) SendOtp(user);
                return 0;
            });
            return Task.FromResult(true);
        }

        public Task<User> GetUser(string jwt) => Task.FromResult(ToSession(ValidSession(jwt)).User);

        public Task<User> Update(UserAttributes attributes)
        {
            var userId = (string)ValidSession(CurrentSession?.AccessToken)["user_id"];
            if (attributes.Password != null)
            {
                CheckPassword(attributes.Password);
                store.Write(Users, rows => rows.First(r => (string)r["id"] == userId)["password_hash"] = Hash(attributes.Password));
            }
            return Task.FromResult(CurrentUser);
        }

        // 服务端（线路服务器的子账户接口）用：建已确认的用户、设口令、删用户及其会话
        internal string CreateUser(string email, string password)
        {
            email = CheckEmail(email);
            CheckPassword(password);
            return store.Write(Users, rows =>
            {
                if (Find(rows, email) != null) throw new GotrueException(422, "user_already_exists", "User already registered");
                var user = NewUser(rows, email);
                user["password_hash"] = Hash(password);
                user["email_confirmed_at"] = DateTime.UtcNow;
                return (string)user["id"];
            });
        }

        internal void SetPassword(string userId, string password)
        {
            CheckPassword(password);
            store.Write(Users, rows => rows.First(r => (string)r["id"] == userId)["password_hash"] = Hash(password));
        }

        internal void DeleteUser(string userId)
        {
            store.Write(Users, rows => rows.RemoveAll(r => (string)r["id"] == userId));
            store.Write(Sessions, rows => rows.RemoveAll(r => (string)r["user_id"] == userId));
        }

        public void AddStateChangedListener(IGotrueClient<User, Session>.AuthEventHandler authEventHandler)
        {
            lock (listeners) listeners.Add(authEventHandler);
        }

        public void NotifyAuthStateChange(AuthState stateChanged)
        {
            List<IGotrueClient<User, Session>.AuthEventHandler> handlers;
            lock (listeners) handlers = listeners.ToList();
            handlers.ForEach(h => h(this, stateChanged));
        }

        private JObject ValidSession(string accessToken)
        {
            var row = store.Read(Sessions, rows => rows.FirstOrDefault(r => (string)r["access_token"] == accessToken));
            if (row == null) throw new GotrueException(403, "bad_jwt", "invalid JWT: unable to parse or verify signature");
            if (Store.Time(row["expires_at"]) <= DateTime.UtcNow) throw new GotrueException(403, "bad_jwt", "invalid JWT: token is expired");
            return row;
        }

        private Session StartSession(string userId, AuthState state)
        {
            var seconds = int.TryParse(Environment.GetEnvironmentVariable("SUPABASE_JWT_EXPIRY"), out var s) ? s : 3600;
            var now = DateTime.UtcNow;
            var row = new JObject
            {
                ["access_token"] = NewToken(),
                ["refresh_token"] = NewToken(),
                ["user_id"] = userId,
                ["created_at"] = now,
                ["expires_at"] = now.AddSeconds(seconds),
            };
            store.Write(Sessions, rows =>
            {
                rows.Add(row);
                return 0;
            });
            CurrentSession = ToSession(row);
            NotifyAuthStateChange(state);
            return CurrentSession;
        }

        private Session ToSession(JObject row)
        {
            var userId = (string)row["user_id"];
            var email = store.Read(Users, rows => (string)rows.First(r => (string)r["id"] == userId)["email"]);
            return new Session
            {
                AccessToken = (string)row["access_token"],
                RefreshToken = (string)row["refresh_token"],
                CreatedAt = Store.Time(row["created_at"]),
                Expires = Store.Time(row["expires_at"]),
                User = new User { Id = userId, Email = email },
            };
        }

        private static JObject Find(List<JObject> rows, string email) => rows.FirstOrDefault(r => (string)r["email"] == email);

        private static JObject NewUser(List<JObject> rows, string email)
        {
            var user = new JObject
            {
                ["id"] = Guid.NewGuid().ToString(),
                ["email"] = email,
                ["password_hash"] = null,
                ["email_confirmed_at"] = null,
                ["otp_hash"] = null,
                ["otp_sent_at"] = null,
                ["created_at"] = DateTime.UtcNow,
            };
            rows.Add(user);
            return user;
        }

        private void SendOtp(JObject user)
        {
            var code = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
            user["otp_hash"] = Sha256(code);
            user["otp_sent_at"] = DateTime.UtcNow;
            var dir = Path.Combine(store.Dir, "otp");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, (string)user["email"] + ".txt"), code);
        }

        private static string CheckEmail(string email)
        {
            email = email?.Trim().ToLowerInvariant() ?? "";
            if (!Regex.IsMatch(email, @"^[^@\s/\\]+@[^@\s/\\]+\.[^@\s/\\]+$"))
            {
                throw new GotrueException(400, "validation_failed", "Unable to validate email address: invalid format");
            }
            return email;
        }

        private static void CheckPassword(string password)
        {
            if (password == null || password.Length < 6)
            {
                throw new GotrueException(422, "weak_password", "Password should be at least 6 characters.");
            }
        }

        private static string Hash(string password)
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, 100000, HashAlgorithmName.SHA256, 32);
            return Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(hash);
        }

        private static bool Verify(string password, string stored)
        {
            if (password == null || stored == null) return false;
            var parts = stored.Split('$');
            var hash = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[0]), 100000, HashAlgorithmName.SHA256, 32);
            return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(parts[1]));
        }

        private static string Sha256(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

        /// <summary>
        /// These are random strings, not the signed JWTs that Supabase issues, so no claims can be
        /// read from them.
        /// </summary>
        private static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
