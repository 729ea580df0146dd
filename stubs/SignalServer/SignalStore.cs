// 替身（stand-in）：Signal 服务器的数据（账号、设备、预密钥、资料、验证会话、每台设备的消息队列），
// 存在 SIGNAL_SERVER_STORE_DIR 下的 JSON 文件里（默认 <本地应用数据>/SignalServer）：
//   accounts/<aci>.json、sessions/<id>.json、queues/<aci>.<设备号>.json、codes/<号码>.txt（验证码）、
//   captchas/<号码>.txt（人机验证的答案）、server.json（服务器签发发送者证书的密钥）、cdn0/...（头像）。
// 所有读写在一把锁里做；内存里的对象就是文件内容。
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SignalCpf.Net.Http;
using SignalCpf.Protocol.Crypto;

namespace SignalServer;

public sealed class Account
{
    public string Number { get; set; } = "";
    public string Aci { get; set; } = "";
    public string Pni { get; set; } = "";
    public string AciIdentityKey { get; set; } = "";
    public string PniIdentityKey { get; set; } = "";
    public string? RegistrationLock { get; set; }
    public string? UnidentifiedAccessKey { get; set; }
    public bool UnrestrictedUnidentifiedAccess { get; set; }
    public bool DiscoverableByPhoneNumber { get; set; } = true;
    public List<Device> Devices { get; set; } = new();
    public List<LinkCode> LinkCodes { get; set; } = new();
    public Dictionary<string, ProfileVersion> Profiles { get; set; } = new();
    public string? CurrentProfileVersion { get; set; }
    /// <summary>主手机由替身扮演时，它握有的私钥与账号密钥（见 ProvisioningRoutes）。</summary>
    public StandInPhone? Phone { get; set; }
    /// <summary>主手机设了 PIN 时它在 SVR2 的记录（见 Svr2Routes）。</summary>
    public Svr2Record? Svr2 { get; set; }

    public Device? Device(int id) => Devices.FirstOrDefault(d => d.Id == id);
}

public sealed class Device
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string Salt { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public int RegistrationId { get; set; }
    public int PniRegistrationId { get; set; }
    public long Created { get; set; }
    public long LastSeen { get; set; }
    public Dictionary<string, bool>? Capabilities { get; set; }
    public DeviceKeys AciKeys { get; set; } = new();
    public DeviceKeys PniKeys { get; set; } = new();

    public void SetPassword(string password)
    {
        Salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        PasswordHash = Hash(password);
    }

    public bool CheckPassword(string password) =>
        CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Hash(password)), Encoding.ASCII.GetBytes(PasswordHash));

    private string Hash(string password) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(Salt + ":" + password)));
}

public sealed class DeviceKeys
{
    public SignedPreKeyEntity? SignedPreKey { get; set; }
    public KyberPreKeyEntity? PqLastResortPreKey { get; set; }
    public List<PreKeyEntity> PreKeys { get; set; } = new();
    public List<KyberPreKeyEntity> PqPreKeys { get; set; } = new();
}

public sealed class LinkCode
{
    public string Code { get; set; } = "";
    public long Expires { get; set; }
}

public sealed class ProfileVersion
{
    public string? Name { get; set; }
    public string? About { get; set; }
    public string? AboutEmoji { get; set; }
    public string? PaymentAddress { get; set; }
    public string? PhoneNumberSharing { get; set; }
    public string? Avatar { get; set; }
    public string? Commitment { get; set; }
}

public sealed class StandInPhone
{
    public string AciIdentityPrivateKey { get; set; } = "";
    public string PniIdentityPrivateKey { get; set; } = "";
    public string ProfileKey { get; set; } = "";
    public string AccountEntropyPool { get; set; } = "";
}

public sealed class VerificationSession
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public bool NeedsCaptcha { get; set; }
    public string? Code { get; set; }
    public bool Verified { get; set; }
    public bool Used { get; set; }
    public long Created { get; set; }
}

public sealed class QueuedMessage
{
    public string Guid { get; set; } = "";
    public string Envelope { get; set; } = "";
}

public sealed class ServerKeys
{
    public string PrivateKey { get; set; } = "";
    public string PublicKey { get; set; } = "";
}

public sealed class SignalStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly Dictionary<string, Account> _accounts = new();
    private readonly Dictionary<string, VerificationSession> _sessions = new();
    private readonly Dictionary<string, List<QueuedMessage>> _queues = new();

    public SignalStore(string dir)
    {
        Dir = dir;
        foreach (var sub in new[] { "accounts", "sessions", "queues", "codes", "captchas", "cdn0" })
            Directory.CreateDirectory(Path.Combine(dir, sub));
        foreach (var file in Directory.GetFiles(Path.Combine(dir, "accounts"), "*.json"))
        {
            var account = Read<Account>(file);
            if (account != null) _accounts[account.Aci] = account;
        }
        foreach (var file in Directory.GetFiles(Path.Combine(dir, "sessions"), "*.json"))
        {
            var session = Read<VerificationSession>(file);
            if (session != null) _sessions[session.Id] = session;
        }
        foreach (var file in Directory.GetFiles(Path.Combine(dir, "queues"), "*.json"))
            _queues[Path.GetFileNameWithoutExtension(file)] = Read<List<QueuedMessage>>(file) ?? new();
        var keyFile = Path.Combine(dir, "server.json");
        Keys = Read<ServerKeys>(keyFile) ?? NewServerKeys(keyFile);
    }

    public string Dir { get; }

    /// <summary>签发发送者证书的服务器密钥（X25519，公钥带 0x05）。</summary>
    public ServerKeys Keys { get; }

    /// <summary>有消息进了某台设备的队列（aci, 设备号）。</summary>
    public event Action<string, int>? Queued;

    public object Gate { get; } = new();

    public IEnumerable<Account> Accounts => _accounts.Values;

    public Account? ByAci(string aci) => _accounts.GetValueOrDefault(aci.ToLowerInvariant());

    public Account? ByNumber(string number) => _accounts.Values.FirstOrDefault(a => a.Number == number);

    /// <summary>按 service id 找账号：<c>PNI:uuid</c> 是号码身份，<c>ACI:uuid</c> 或裸 uuid 是账号身份。</summary>
    public (Account? Account, bool Pni) ByServiceId(string serviceId)
    {
        if (serviceId.StartsWith("PNI:", StringComparison.OrdinalIgnoreCase))
        {
            var pni = serviceId[4..].ToLowerInvariant();
            return (_accounts.Values.FirstOrDefault(a => a.Pni == pni), true);
        }
        if (serviceId.StartsWith("ACI:", StringComparison.OrdinalIgnoreCase)) serviceId = serviceId[4..];
        return (ByAci(serviceId), false);
    }

    public void Save(Account account)
    {
        _accounts[account.Aci] = account;
        Write(Path.Combine(Dir, "accounts", account.Aci + ".json"), account);
    }

    public VerificationSession? Session(string id) => _sessions.GetValueOrDefault(id);

    public void Save(VerificationSession session)
    {
        _sessions[session.Id] = session;
        Write(Path.Combine(Dir, "sessions", session.Id + ".json"), session);
    }

    // ---------- 每台设备的消息队列 ----------

    public void Enqueue(string aci, int device, QueuedMessage message)
    {
        lock (Gate)
        {
            Queue(aci, device).Add(message);
            SaveQueue(aci, device);
        }
        Queued?.Invoke(aci, device);
    }

    public List<QueuedMessage> Pending(string aci, int device)
    {
        lock (Gate) return Queue(aci, device).ToList();
    }

    /// <summary>设备确认收到：从队列里去掉。</summary>
    public void Acknowledge(string aci, int device, string guid)
    {
        lock (Gate)
        {
            if (Queue(aci, device).RemoveAll(m => m.Guid == guid) > 0) SaveQueue(aci, device);
        }
    }

    public void DropQueue(string aci, int device)
    {
        lock (Gate)
        {
            _queues.Remove(aci + "." + device);
            File.Delete(Path.Combine(Dir, "queues", aci + "." + device + ".json"));
        }
    }

    private List<QueuedMessage> Queue(string aci, int device)
    {
        var key = aci + "." + device;
        if (!_queues.TryGetValue(key, out var queue)) _queues[key] = queue = new();
        return queue;
    }

    private void SaveQueue(string aci, int device) =>
        Write(Path.Combine(Dir, "queues", aci + "." + device + ".json"), Queue(aci, device));

    // ---------- 文件 ----------

    private ServerKeys NewServerKeys(string file)
    {
        var pair = Curve25519.GenerateKeyPair();
        var keys = new ServerKeys
        {
            PrivateKey = Convert.ToBase64String(pair.PrivateKey),
            PublicKey = Convert.ToBase64String([Curve25519KeyPair.DjbType, .. pair.PublicKeyRaw]),
        };
        Write(file, keys);
        return keys;
    }

    private static T? Read<T>(string file) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(file), Json); }
        catch (Exception ex) when (ex is IOException or JsonException) { return null; }
    }

    private static void Write(string file, object value)
    {
        var temp = file + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, value.GetType(), Json));
        File.Move(temp, file, true);
    }
}
