// 替身（stand-in）：Signal 服务器的预密钥与发送者证书路由。
//   上传的签名预密钥 / Kyber 预密钥要有账号身份密钥的签名（signal_ffi 替身的签名，见 StandInCrypto），否则 422；
//   取预密钥包时一次性预密钥与一次性 Kyber 预密钥各用掉一个（Kyber 用完了给最后手段的那个）。
using SignalCpf.Net.Http;
using SignalCpf.Protocol.Crypto;

namespace SignalServer;

public static class KeyRoutes
{
    public static void Map(WebApplication app, SignalStore store)
    {
        app.MapPut("/v2/keys", (HttpRequest http, PreKeyUploadRequest req, string? identity) =>
        {
            lock (store.Gate)
            {
                if (Auth.Device(store, http) is not (var account, var device)) return Results.Unauthorized();
                var pni = identity == "pni";
                var identityKey = pni ? account.PniIdentityKey : account.AciIdentityKey;
                if (!ValidSigned(identityKey, req.SignedPreKey, req.PqLastResortPreKey)
                    || req.PqPreKeys?.Any(k => !StandInCrypto.Verify(identityKey, k.PublicKey, k.Signature)) == true)
                    return Results.StatusCode(422);
                var keys = pni ? device.PniKeys : device.AciKeys;
                if (req.SignedPreKey is not null) keys.SignedPreKey = req.SignedPreKey;
                if (req.PqLastResortPreKey is not null) keys.PqLastResortPreKey = req.PqLastResortPreKey;
                if (req.PreKeys is { Count: > 0 }) keys.PreKeys = req.PreKeys;
                if (req.PqPreKeys is { Count: > 0 }) keys.PqPreKeys = req.PqPreKeys;
                store.Save(account);
                return Results.NoContent();
            }
        });

        app.MapGet("/v2/keys", (HttpRequest http, string? identity) =>
        {
            lock (store.Gate)
            {
                if (Auth.Device(store, http) is not (_, var device)) return Results.Unauthorized();
                var keys = identity == "pni" ? device.PniKeys : device.AciKeys;
                return Results.Json(new { count = keys.PreKeys.Count, pqCount = keys.PqPreKeys.Count });
            }
        });

        app.MapGet("/v2/keys/{serviceId}/{deviceId}", (HttpRequest http, string serviceId, string deviceId) =>
        {
            lock (store.Gate)
            {
                var (target, pni) = store.ByServiceId(serviceId);
                var accessKey = Auth.AccessKeyHeader(http);
                if (accessKey is null ? Auth.Device(store, http) is null : target is not null && !Auth.AccessKeyMatches(target, accessKey))
                    return Results.Unauthorized();
                if (target is null) return Results.NotFound();
                var devices = deviceId == "*"
                    ? target.Devices
                    : int.TryParse(deviceId, out var id) ? target.Devices.Where(d => d.Id == id).ToList() : [];
                var bundles = new List<DevicePreKeys>();
                foreach (var device in devices)
                {
                    var keys = pni ? device.PniKeys : device.AciKeys;
                    if (keys.SignedPreKey is null) continue;
                    var preKey = keys.PreKeys.FirstOrDefault();
                    if (preKey is not null) keys.PreKeys.RemoveAt(0);
                    var pqPreKey = keys.PqPreKeys.FirstOrDefault();
                    if (pqPreKey is not null) keys.PqPreKeys.RemoveAt(0);
                    bundles.Add(new DevicePreKeys
                    {
                        DeviceId = device.Id,
                        RegistrationId = pni ? device.PniRegistrationId : device.RegistrationId,
                        PreKey = preKey,
                        SignedPreKey = keys.SignedPreKey,
                        PqPreKey = pqPreKey ?? keys.PqLastResortPreKey,
                    });
                }
                if (bundles.Count == 0) return Results.NotFound();
                store.Save(target);
                return Results.Json(new PreKeyBundleResponse
                {
                    IdentityKey = pni ? target.PniIdentityKey : target.AciIdentityKey,
                    Devices = bundles,
                });
            }
        });

        // The handler reads no includeE164 query parameter, which the Signal server's
        // delivery-certificate route takes to decide whether the certificate carries the phone
        // number.
        app.MapGet("/v1/certificate/delivery", (HttpRequest http) =>
        {
            lock (store.Gate)
            {
                if (Auth.Device(store, http) is not (var account, var device)) return Results.Unauthorized();
                var cert = StandInCrypto.SenderCertificate(account.Aci, device.Id,
                    Convert.FromBase64String(account.AciIdentityKey), Convert.FromBase64String(store.Keys.PublicKey));
                return Results.Json(new { certificate = Convert.ToBase64String(cert) });
            }
        });
    }

    public static bool ValidIdentity(string? key)
    {
        try { return key is not null && Convert.FromBase64String(key) is { Length: 33 } k && k[0] == Curve25519KeyPair.DjbType; }
        catch (FormatException) { return false; }
    }

    /// <summary>给了的签名预密钥与 Kyber 预密钥都由身份密钥签过。</summary>
    public static bool ValidSigned(string identityKey, SignedPreKeyEntity? signedPreKey, KyberPreKeyEntity? kyberPreKey) =>
        (signedPreKey is null || StandInCrypto.Verify(identityKey, signedPreKey.PublicKey, signedPreKey.Signature))
        && (kyberPreKey is null || StandInCrypto.Verify(identityKey, kyberPreKey.PublicKey, kyberPreKey.Signature));
}
