// 替身（stand-in）：Signal 存储服务（账号的加密记录，各设备共用），数据在 <store>/storage/<aci>/。
//   GET /v1/storage/auth（账号认证）→ {username: aci, password}：这次进程里给这个账号的口令（存储路由用 Basic 认证）。
//   GET /v1/storage/manifest → 最新的 StorageManifest（protobuf）；还没有时 204。
//   GET /v1/storage/manifest/version/{v} → 比 v 新时给最新的，否则 204。
//   PUT /v1/storage/read：ReadOperation → StorageItems（有的那些）。
//   PUT /v1/storage：WriteOperation；manifest.version 必须是当前版本 + 1，否则 409 且正文为当前清单；
//     clearAll 先清空，再删 deleteKey、写 insertItem（同一个 key 覆盖，客户端改记录时沿用原 key），最后换上新清单。
//   替身手机注册时（ProvisioningRoutes）像手机那样建第一版：清单 v1 只有一条账号记录（资料密钥、已读回执等默认开）。
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Belvevio;
using Google.Protobuf;
using SignalCpf.Net.Crypto;
using SignalCpf.Net.Http;
using SignalCpf.Protocol.Crypto;

namespace SignalServer;

public static class StorageRoutes
{
    private const string ProtobufContentType = "application/x-protobuf";

    public static void Map(WebApplication app, SignalStore store)
    {
        var passwords = new ConcurrentDictionary<string, string>();
        var gate = new object();

        app.MapGet("/v1/storage/auth", (HttpRequest http) =>
        {
            lock (store.Gate)
            {
                if (Auth.Device(store, http) is not (var account, _)) return Results.Unauthorized();
                // The Signal server derives storage credentials from a shared secret with HMAC;
                // this stub makes a random password per account. It keeps the password only in
                // this in-memory dictionary, so a password from an earlier run no longer passes
                // Dir.
                var password = passwords.GetOrAdd(account.Aci, _ => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant());
                return Results.Json(new StorageAuthCredentials { Username = account.Aci, Password = password });
            }
        });

        string? Dir(HttpRequest http)
        {
            if (Auth.Basic(http.Headers.Authorization) is not (var user, var password)
                || !passwords.TryGetValue(user, out var expected) || expected != password) return null;
            var dir = Path.Combine(store.Dir, "storage", user);
            Directory.CreateDirectory(Path.Combine(dir, "items"));
            return dir;
        }
        static StorageManifest? Manifest(string dir) =>
            File.Exists(Path.Combine(dir, "manifest")) ? StorageManifest.Parser.ParseFrom(File.ReadAllBytes(Path.Combine(dir, "manifest"))) : null;

        app.MapGet("/v1/storage/manifest", (HttpRequest http) =>
        {
            lock (gate)
            {
                if (Dir(http) is not { } dir) return Results.Unauthorized();
                return Manifest(dir) is { } manifest ? Results.Bytes(manifest.ToByteArray(), ProtobufContentType) : Results.NoContent();
            }
        });

        app.MapGet("/v1/storage/manifest/version/{version:long}", (HttpRequest http, long version) =>
        {
            lock (gate)
            {
                if (Dir(http) is not { } dir) return Results.Unauthorized();
                return Manifest(dir) is { } manifest && (long)manifest.Version > version
                    ? Results.Bytes(manifest.ToByteArray(), ProtobufContentType)
                    : Results.NoContent();
            }
        });

        app.MapPut("/v1/storage/read", async (HttpRequest http) =>
        {
            var read = ReadOperation.Parser.ParseFrom(await Body(http));
            lock (gate)
            {
                if (Dir(http) is not { } dir) return Results.Unauthorized();
                var items = new StorageItems();
                foreach (var key in read.ReadKey)
                    if (File.Exists(ItemPath(dir, key)))
                        items.Items.Add(new StorageItem { Key = key, Value = ByteString.CopyFrom(File.ReadAllBytes(ItemPath(dir, key))) });
                return Results.Bytes(items.ToByteArray(), ProtobufContentType);
            }
        });

        app.MapPut("/v1/storage", async (HttpRequest http) =>
        {
            var write = WriteOperation.Parser.ParseFrom(await Body(http));
            lock (gate)
            {
                if (Dir(http) is not { } dir) return Results.Unauthorized();
                if (write.Manifest is null) return Results.BadRequest();
                var current = Manifest(dir);
                if (write.Manifest.Version != (current?.Version ?? 0) + 1)
                    {
                    if (current is null) return Results.StatusCode(409);
                    var conflict = current.ToByteArray();
                    return Results.Stream(async body =>
                    {
                        http.HttpContext.Response.StatusCode = 409;
                        await body.WriteAsync(conflict);
                    }, ProtobufContentType);
                }
                if (write.ClearAll)
                    foreach (var file in Directory.GetFiles(Path.Combine(dir, "items"))) File.Delete(file);
                foreach (var key in write.DeleteKey)
                    File.Delete(ItemPath(dir, key));
                foreach (var item in write.InsertItem)
                    File.WriteAllBytes(ItemPath(dir, item.Key), item.Value.ToByteArray());
                File.WriteAllBytes(Path.Combine(dir, "manifest"), write.Manifest.ToByteArray());
                return Results.Ok();
            }
        });
    }

    /// <summary>替身手机的第一版存储：用账号熵池导出的主密钥加密，和客户端读写的是同一种格式。</summary>
    public static void CreateForPhone(SignalStore store, Account account, string aep)
    {
        var storageKey = StorageCipher.DeriveStorageServiceKey(AccountEntropyPool.DeriveMasterKey(aep));
        var recordIkm = RandomNumberGenerator.GetBytes(32);
        var rawKey = RandomNumberGenerator.GetBytes(16);
        var record = new StorageRecord
        {
            Account = new AccountRecord
            {
                ProfileKey = ByteString.CopyFrom(Convert.FromBase64String(account.Phone!.ProfileKey)),
                ReadReceipts = true,
                TypingIndicators = true,
                LinkPreviews = true,
                PhoneNumberSharingMode = AccountRecord.Types.PhoneNumberSharingMode.Nobody,
            },
        };
        var manifest = new ManifestRecord { Version = 1, SourceDevice = 1, RecordIkm = ByteString.CopyFrom(recordIkm) };
        manifest.Identifiers.Add(new ManifestRecord.Types.Identifier
        {
            Raw = ByteString.CopyFrom(rawKey),
            Type = ManifestRecord.Types.Identifier.Types.Type.Account,
        });
        var dir = Path.Combine(store.Dir, "storage", account.Aci);
        Directory.CreateDirectory(Path.Combine(dir, "items"));
        var itemKey = StorageCipher.DeriveItemKey(storageKey, recordIkm, rawKey, Convert.ToBase64String(rawKey));
        File.WriteAllBytes(ItemPath(dir, ByteString.CopyFrom(rawKey)), StorageCipher.Encrypt(itemKey, record.ToByteArray()));
        File.WriteAllBytes(Path.Combine(dir, "manifest"), new StorageManifest
        {
            Version = 1,
            Value = ByteString.CopyFrom(StorageCipher.Encrypt(StorageCipher.DeriveManifestKey(storageKey, 1), manifest.ToByteArray())),
        }.ToByteArray());
    }

    private static string ItemPath(string dir, ByteString key) =>
        Path.Combine(dir, "items", Convert.ToHexString(key.Span).ToLowerInvariant());

    private static async Task<byte[]> Body(HttpRequest http)
    {
        using var buffer = new MemoryStream();
        await http.Body.CopyToAsync(buffer);
        return buffer.ToArray();
    }
}
