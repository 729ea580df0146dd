/*
 * Serializes storage-service pushes and writes the first storage manifest for a newly registered
 * primary device. Each push is chained after the previous one through _storagePushes under
 * _storagePushLock, and a push that returns true is followed by a FetchLatest sync message to this
 * account's other devices. CreateStorageManifestAsync runs only for an official-like setup with a
 * storage URL and a 32-byte master key, and reports failures as a STORAGE_SYNC error event instead
 * of throwing.
 */
using System.Security.Cryptography;
using Belvevio;
using Google.Protobuf;
using SignalCpf.Core.Models;
using SignalCpf.Net.Crypto;
using SignalCpf.Storage;

namespace SignalCpf.Client;

public sealed partial class SignalClient
{
    /// <summary>
    /// Guards the read-and-replace of _storagePushes so two callers cannot chain onto the same
    /// previous task.
    /// </summary>
    private readonly object _storagePushLock = new();
    /// <summary>
    /// Tail of the push chain: each new push awaits it and then becomes the new tail.
    /// </summary>
    private Task _storagePushes = Task.CompletedTask;

    /// <summary>
    /// 推到存储服务成功后，让自己的其它设备取最新的清单（SyncMessage.FetchLatest）。
    /// 一个客户端的推送按改动的先后一个接一个地跑：同时推会争同一个清单版本（409 只重试一次，之后这次写就丢了）。
    /// </summary>
    private Task AfterStoragePushAsync(Func<Task<bool>> push, CancellationToken ct)
    {
        lock (_storagePushLock)
            return _storagePushes = PushAfterAsync(_storagePushes, push, ct);
    }

    private async Task PushAfterAsync(Task previous, Func<Task<bool>> push, CancellationToken ct)
    {
        // An earlier push's failure is ignored so it does not block later pushes; that failure
        // still reaches the caller that awaited it.
        try { await previous; }
        catch { }
        // A false result from push skips the FetchLatest sync.
        if (!await push())
            return;
        var (account, _) = await RequireAccountAsync(ct);
        await SendSyncAsync(account.Aci, new SyncMessage
        {
            FetchLatest = new SyncMessage.Types.FetchLatest { Type = SyncMessage.Types.FetchLatest.Types.Type.StorageManifest },
        }, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ct);
    }

    /// <summary>
    /// 本机注册的主设备替手机建存储服务的第一版：还没有清单时写 v1，只有一条账号记录（资料密钥、随账号同步的设置取默认），
    /// StorageSyncHandler 的推送（置顶、设置、用户名…）都改在它上面，关联的设备用同一把主密钥读回。
    /// </summary>
    private async Task CreateStorageManifestAsync(AccountCredentials account, CancellationToken ct)
    {
        if (!_options.IsOfficialLike || string.IsNullOrWhiteSpace(_options.StorageUrl) || account.MasterKey is not { Length: 32 } masterKey)
            return;
        try
        {
            await WriteFirstManifestAsync(account, masterKey, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation still propagates from the filter above; other failures only produce
            // this event.
            await _state.EmitAsync(new SidecarEvent.Error("STORAGE_SYNC", "存储服务的第一版没有写成：" + ex.Message), ct);
        }
    }

    private async Task WriteFirstManifestAsync(AccountCredentials account, byte[] masterKey, CancellationToken ct)
    {
        var auth = await _rest.GetStorageAuthAsync(ct);
        // If the server returns any manifest bytes here, storage is left as it is and nothing is
        // written.
        if (await _rest.GetStorageManifestBytesAsync(auth, 0, ct) is not null)
            return;
        var defaults = new ClientSettings();
        var record = new StorageRecord
        {
            Account = new AccountRecord
            {
                ProfileKey = ByteString.CopyFrom(account.ProfileKey),
                ReadReceipts = defaults.ReadReceipts,
                TypingIndicators = defaults.TypingIndicators,
                LinkPreviews = defaults.LinkPreviews,
                SealedSenderIndicators = defaults.SealedSenderIndicators,
                PhoneNumberSharingMode = AccountRecord.Types.PhoneNumberSharingMode.Nobody,
            },
        };
        // Random 32-byte record IKM and random 16-byte record key; the manifest lists that key as
        // its only identifier, of type Account.
        var storageKey = StorageCipher.DeriveStorageServiceKey(masterKey);
        var recordIkm = RandomNumberGenerator.GetBytes(32);
        var key = RandomNumberGenerator.GetBytes(16);
        // Version 1 must agree with the StorageManifest version and with the version passed to
        // DeriveManifestKey below.
        var manifest = new ManifestRecord { Version = 1, SourceDevice = 1, RecordIkm = ByteString.CopyFrom(recordIkm) };
        manifest.Identifiers.Add(new ManifestRecord.Types.Identifier { Raw = ByteString.CopyFrom(key), Type = ManifestRecord.Types.Identifier.Types.Type.Account });
        var write = new WriteOperation
        {
            Manifest = new StorageManifest
            {
                Version = 1,
                Value = ByteString.CopyFrom(StorageCipher.Encrypt(StorageCipher.DeriveManifestKey(storageKey, 1), manifest.ToByteArray())),
            },
        };
        // The item key is derived from the storage key, the record IKM and the record key (also
        // passed as Base64), so readers need the manifest first to decrypt the record.
        write.InsertItem.Add(new StorageItem
        {
            Key = ByteString.CopyFrom(key),
            Value = ByteString.CopyFrom(StorageCipher.Encrypt(
                StorageCipher.DeriveItemKey(storageKey, recordIkm, key, Convert.ToBase64String(key)), record.ToByteArray())),
        });
        await _rest.WriteStorageAsync(auth, write.ToByteArray(), ct);
    }
}
