/*
 * Keeps the account's encrypted storage records and the local message store in step, in both
 * directions. SyncContactsAsync pulls data. It derives a storage key from the 32-byte master key,
 * then fetches and decrypts the manifest, reads the items it lists and decrypts each one with its
 * own item key. It applies contacts, groups, sticker packs, call links, story lists and the
 * account record to IMessageStore, then emits events through ClientState. Each TryPush method goes
 * the other way: it re-reads the manifest, rewrites one or more records, raises the manifest
 * version by one and sends the items with the re-encrypted manifest in one WriteOperation,
 * retrying once on HTTP 409. Progress and failures are appended to a log file under the data
 * directory.
 */
using Google.Protobuf;
using Belvevio;
using SignalCpf.Core.Models;
using SignalCpf.LibSignal.Native;
using SignalCpf.Net.Crypto;
using SignalCpf.Net.Http;
using SignalCpf.Storage;
using ContactRecord = Belvevio.ContactRecord;
namespace SignalCpf.Client.Handlers;
/// <summary>
/// 官方链的联系人备注走 Storage Service ContactRecord.nickname / note（根姓名 manifest）。
/// </summary>
internal sealed class StorageSyncHandler
{
    /// <summary>
    /// REST client for the storage auth, manifest, item read and write calls. Its Options also
    /// decide whether any push runs: the profile must be official-like and the storage URL
    /// non-blank.
    /// </summary>
    private readonly SignalRestClient _rest;
    private readonly IMessageStore _messages;
    /// <summary>
    /// Supplies the account snapshot (master key, ACI, device id, username-link entropy and handle)
    /// and receives every sidecar event this class raises.
    /// </summary>
    private readonly ClientState _state;
    /// <summary>
    /// Applies incoming sticker pack records during sync. The constructor builds it over the same
    /// REST client, store and data directory.
    /// </summary>
    private readonly StickerPackHandler _stickers;
    /// <summary>
    /// Full path of storage-sync.log. It is set once in the constructor and only Log reads it.
    /// </summary>
    private readonly string _logPath;
    public StorageSyncHandler(SignalRestClient rest, IMessageStore messages, ClientState state)
    {
        _rest = rest;
        _messages = messages;
        _state = state;
        _stickers = new StickerPackHandler(rest, messages, rest.Options.DataDirectory);
        // The logs folder is created up front so that Log can append without checking.
        // CreateDirectory does nothing when the folder already exists.
        var logDir = Path.Combine(rest.Options.DataDirectory, "logs");
        Directory.CreateDirectory(logDir);
        _logPath = Path.Combine(logDir, "storage-sync.log");
    }
    public async Task SyncContactsAsync(byte[] masterKey, CancellationToken ct = default)
    {
        // The key length is checked before any logging or network call, so a wrong-length key
        // fails at once and nothing is written to the log.
        if (masterKey.Length != 32)
        {
            throw new InvalidOperationException("MasterKey must be 32 bytes");
        }
        Log($"start storageUrl={_rest.Options.StorageUrl} api={_rest.Options.ApiBaseUrl} profile={_rest.Options.Profile}");
        // A blank storage URL throws. The empty-manifest case further down only emits a
        // notification instead.
        if (string.IsNullOrWhiteSpace(_rest.Options.StorageUrl))
        {
            throw new InvalidOperationException("StorageUrl 未配置。请设置 SIGNAL_SERVER_PROFILE=official 后重启。");
        }
        // Every later key comes from this one. The manifest key combines it with the manifest
        // version, and each item key combines it with the record IKM and the raw item id.
        var storageKey = StorageCipher.DeriveStorageServiceKey(masterKey);
        StorageAuthCredentials auth;
        // Auth and manifest failures are logged and then rethrown unchanged, so the caller sees
        // the original exception type and message.
        try
        {
            auth = await _rest.GetStorageAuthAsync(ct);
            Log("storage auth ok");
        }
        catch (Exception ex)
        {
            Log("storage auth fail: " + ex.Message);
            throw;
        }
        byte[]? manifestBytes;
        try
        {
            // 0 is passed as the version argument. A null result is treated as an empty store
            // rather than as an error.
            manifestBytes = await _rest.GetStorageManifestBytesAsync(auth, 0, ct);
        }
        catch (Exception ex)
        {
            Log("manifest fail: " + ex.Message);
            throw;
        }
        // When nothing is stored, a notification event goes out and the method returns normally,
        // leaving all local data untouched.
        if (manifestBytes is null)
        {
            Log("manifest returned 204 NoContent");
            await _state.EmitAsync(
                new SidecarEvent.Error("NOTIFICATION", "Storage Service 返回空（204）。请确认手机已添加好友且账号已同步。"),
                ct);
            return;
        }
        Log($"manifest bytes={manifestBytes.Length}");
        var encryptedManifest = StorageManifest.Parser.ParseFrom(manifestBytes);
        // The manifest key depends on the version the server returned. Manifests that the push
        // methods wrote under version+1 therefore decrypt here with the matching key.
        var manifestKey = StorageCipher.DeriveManifestKey(storageKey, encryptedManifest.Version);
        byte[] plainManifest;
        // Only manifest decryption is wrapped: a failure here is reported as a likely wrong master
        // key. A failure parsing the decrypted bytes on the next line propagates unchanged.
        try
        {
            plainManifest = StorageCipher.Decrypt(manifestKey, encryptedManifest.Value.Span);
        }
        catch (Exception ex)
        {
            Log("manifest decrypt failed: " + ex.Message);
            throw new InvalidOperationException("无法解密通讯录清单（MasterKey 可能不对，请重新扫码链接设备）", ex);
        }
        var manifest = ManifestRecord.Parser.ParseFrom(plainManifest);
        // A manifest without record IKM yields an empty array, and that array is still passed to
        // DeriveItemKey for every item below.
        var recordIkm = manifest.RecordIkm.Length == 0 ? Array.Empty<byte>() : manifest.RecordIkm.ToByteArray();
        Log($"manifest version={manifest.Version} identifiers={manifest.Identifiers.Count} hasRecordIkm={recordIkm.Length != 0}");
        AccountRecord? accountRec = null;
        // Only these six identifier types are fetched. Identifiers of any other type are never
        // requested, so their records are neither applied nor counted.
        var rawKeys = manifest.Identifiers
            .Where(i => i.Type == ManifestRecord.Types.Identifier.Types.Type.Contact
                        || i.Type is ManifestRecord.Types.Identifier.Types.Type.Groupv2
                                    or ManifestRecord.Types.Identifier.Types.Type.StickerPack
                                    or ManifestRecord.Types.Identifier.Types.Type.CallLink
                                    or ManifestRecord.Types.Identifier.Types.Type.StoryDistributionList
                                    or ManifestRecord.Types.Identifier.Types.Type.Account)
            .Select(i => i.Raw.ToByteArray())
            .ToList();
        // An empty id list returns early with a notification, so ReadStorageItemsAsync is never
        // called with zero keys.
        if (rawKeys.Count == 0)
        {
            Log("no CONTACT/GROUPV2/STICKER_PACK/CALL_LINK identifiers in manifest");
            await _state.EmitAsync(
                new SidecarEvent.Error("NOTIFICATION", "Storage Service：清单里没有联系人、群组或贴纸记录"),
                ct);
            return;
        }
        Log($"storage ids={rawKeys.Count}");
        var itemsBytes = await _rest.ReadStorageItemsAsync(auth, rawKeys, ct);
        var items = StorageItems.Parser.ParseFrom(itemsBytes);
        Log($"items returned={items.Items.Count}");
        // One timestamp is shared by every conversation created in this pass, so all new
        // conversations get the same activity time.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var contactCount = 0;
        var groupCount = 0;
        var stickerCount = 0;
        var callLinkCount = 0;
        var storyListCount = 0;
        var decryptFail = 0;
        // Holds the conversation most recently touched by any record type. Only this one gets a
        // ConversationUpdated event at the end, not one event per record.
        Conversation? lastConv = null;
        foreach (var item in items.Items)
        {
            // Each item's key is derived from its own raw key bytes and their Base64 text. Items
            // therefore decrypt independently, and one bad item does not stop the loop.
            var base64Key = Convert.ToBase64String(item.Key.Span);
            var itemKey = StorageCipher.DeriveItemKey(storageKey, recordIkm, item.Key.Span, base64Key);
            byte[] plainRecord;
            try
            {
                plainRecord = StorageCipher.Decrypt(itemKey, item.Value.Span);
            }
            catch
            {
                // Both decryption failures and undecodable plaintext add to decryptFail and skip
                // the item. The count appears only in the log and in the final notification text.
                decryptFail++;
                continue;
            }
            StorageRecord record;
            try
            {
                record = StorageRecord.Parser.ParseFrom(plainRecord);
            }
            catch
            {
                decryptFail++;
                continue;
            }
            // Records of any kind not listed in the switch fall through untouched.
            switch (record.RecordCase)
            {
                case StorageRecord.RecordOneofCase.Contact:
                    {
                        // A null result means the contact was hidden or had no usable id. Such a
                        // record changes neither lastConv nor contactCount, so contactCount counts
                        // applied contacts, not records seen.
                        var conv = await UpsertContactRecordAsync(record.Contact, now, ct);
                        if (conv is not null)
                        {
                            lastConv = conv;
                            contactCount++;
                        }
                        break;
                    }
                case StorageRecord.RecordOneofCase.GroupV2:
                    {
                        var conv = await UpsertGroupV2RecordAsync(record.GroupV2, now, ct);
                        if (conv is not null)
                        {
                            lastConv = conv;
                            groupCount++;
                        }
                        break;
                    }
                case StorageRecord.RecordOneofCase.StickerPack:
                    // Sticker packs, call links and story lists are counted once per record,
                    // whatever their handler did with them.
                    await _stickers.ApplyStorageRecordAsync(record.StickerPack, ct);
                    stickerCount++;
                    break;
                case StorageRecord.RecordOneofCase.CallLink:
                    await ApplyCallLinkRecordAsync(record.CallLink, ct);
                    callLinkCount++;
                    break;
                case StorageRecord.RecordOneofCase.StoryDistributionList:
                    await ApplyStoryDistributionListRecordAsync(record.StoryDistributionList, ct);
                    storyListCount++;
                    break;
                case StorageRecord.RecordOneofCase.Account:
                    // The account record is kept for after the loop. Note-to-self flags are
                    // applied right away, but username, story settings and pins wait until every
                    // item has been processed.
                    accountRec = record.Account;
                    {
                        var noteToSelfConv = await ApplyAccountNoteToSelfAsync(record.Account, ct);
                        if (noteToSelfConv is not null)
                        {
                            lastConv = noteToSelfConv;
                        }
                    }
                    break;
            }
        }
        // This runs once after the loop. If several account records came back, the last one seen
        // is used.
        if (accountRec is not null)
        {
            // Settings are written onto the account returned by the state snapshot. Pins are then
            // rebuilt from the account record, and a non-null result replaces lastConv because it
            // is the later change.
            var (account, _) = _state.Snapshot();
            if (account is not null)
            {
                // Blank usernames become null and others are trimmed; for example "  alice.01 "
                // becomes "alice.01".
                account.Username = string.IsNullOrWhiteSpace(accountRec.Username) ? null : accountRec.Username.Trim();
                account.StoriesDisabled = accountRec.StoriesDisabled;
                account.StoryViewReceiptsEnabled =
                    Core.Util.StoryViewedWire.FromOptional(accountRec.StoryViewReceiptsEnabled);
                account.HasViewedOnboardingStory = accountRec.HasViewedOnboardingStory;
                account.HasSetMyStoriesPrivacy = accountRec.HasSetMyStoriesPrivacy;
            }
            var pinnedConv = await ApplyAccountPinsAsync(accountRec, ct);
            if (pinnedConv is not null)
            {
                lastConv = pinnedConv;
            }
        }
        Log($"contacts={contactCount} groups={groupCount} stickers={stickerCount} callLinks={callLinkCount} storyLists={storyListCount} decryptFail={decryptFail}");
        // Events go out in a fixed order: call history only if a call link was seen, one
        // conversation update, stories only if an account record was seen, and finally the summary
        // notification, which is always sent once the loop has run.
        if (callLinkCount > 0)
        {
            await _state.EmitAsync(new SidecarEvent.CallHistoryChanged(), ct);
        }
        if (lastConv is not null)
        {
            await _state.EmitAsync(new SidecarEvent.ConversationUpdated(lastConv), ct);
        }
        if (accountRec is not null)
        {
            await _state.EmitAsync(new SidecarEvent.StoriesChanged(), ct);
        }
        // Example: 12 contacts, 3 groups and 2 failed items give a summary with 12, 3 and a suffix
        // for the 2 failures. With no failures the suffix is dropped. Sticker, call link and story
        // counts appear only in the log.
        var msg = decryptFail > 0
            ? $"已从 Storage 同步 {contactCount} 个联系人、{groupCount} 个群（{decryptFail} 条解密失败）"
            : $"已从 Storage 同步 {contactCount} 个联系人、{groupCount} 个群";
        await _state.EmitAsync(new SidecarEvent.Error("NOTIFICATION", msg), ct);
    }
    /// <summary>本地改备注后推送 Storage 写操作；409 重试一次。</summary>
    public async Task<bool> TryPushConversationAttributesAsync(string conversationId, CancellationToken ct = default)
    {
        // A push is skipped with false unless the profile is official-like and a storage URL is
        // set. Every push method checks this same gate first.
        if (!_rest.Options.IsOfficialLike || string.IsNullOrWhiteSpace(_rest.Options.StorageUrl))
        {
            return false;
        }
        var (account, _) = _state.Snapshot();
        var masterKey = account?.MasterKey;
        // Without a 32-byte master key in the snapshot nothing can be encrypted, so the push
        // reports false instead of throwing.
        if (masterKey is null || masterKey.Length != 32)
        {
            return false;
        }
        // The conversation is read once before the loop, so both attempts push the same snapshot
        // of its flags.
        var conv = await _messages.GetConversationAsync(conversationId, ct);
        if (conv is null)
        {
            return false;
        }
        // Every push uses this retry pattern. A 409 on attempt 0 starts attempt 1, which refetches
        // the manifest. A 409 on attempt 1, or any other exception, is logged and returns false. A
        // false from the single pass breaks out and also returns false, so only a completed write
        // returns true.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                var ok = await PushOnceAsync(masterKey, account!, conv, ct);
                if (ok)
                {
                    return true;
                }
            }
            catch (SignalApiException shttp) when (shttp.StatusCode == 409 && attempt == 0)
            {
                Log($"write 409 {conversationId}, retry");
                continue;
            }
            catch (Exception ex)
            {
                Log($"write fail {conversationId}: {ex.Message}");
                return false;
            }
            break;
        }
        return false;
    }
    /// <summary>贴纸排序同步到 Storage StickerPackRecord.position。</summary>
    public async Task<bool> TryPushStickerPositionsAsync(CancellationToken ct = default)
    {
        // The gate and key checks match the conversation push. Sticker positions are read from the
        // local cache inside the pass, so there is no argument to validate here.
        if (!_rest.Options.IsOfficialLike || string.IsNullOrWhiteSpace(_rest.Options.StorageUrl))
        {
            return false;
        }
        var (account, _) = _state.Snapshot();
        var masterKey = account?.MasterKey;
        if (masterKey is null || masterKey.Length != 32)
        {
            return false;
        }
        // On a 409 from the first try, the whole read-modify-write runs again against the manifest
        // the server now holds.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                var ok = await PushStickerPositionsOnceAsync(masterKey, account!, ct);
                if (ok)
                {
                    return true;
                }
            }
            catch (SignalApiException shttp) when (shttp.StatusCode == 409 && attempt == 0)
            {
                Log("write sticker positions 409, retry");
                continue;
            }
            catch (Exception ex)
            {
                Log($"write sticker positions fail: {ex.Message}");
                return false;
            }
            break;
        }
        return false;
    }
    /// <summary>通话历史同步到 Storage CallLinkRecord。</summary>
    public async Task<bool> TryPushCallLinkAsync(CallLinkRow row, CancellationToken ct = default)
    {
        if (!_rest.Options.IsOfficialLike || string.IsNullOrWhiteSpace(_rest.Options.StorageUrl))
        {
            return false;
        }
        // The row must carry a 16-byte root key, because remote call links are matched by that
        // key. Any other length, or null, returns false before the account is even checked.
        if (row.RootKey is not { Length: 16 })
        {
            return false;
        }
        var (account, _) = _state.Snapshot();
        var masterKey = account?.MasterKey;
        if (masterKey is null || masterKey.Length != 32)
        {
            return false;
        }
        // Same two-attempt loop. A second pass re-reads the call links, so a merge on retry sees
        // any record written in between.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                var ok = await PushCallLinkOnceAsync(masterKey, account!, row, ct);
                if (ok)
                {
                    return true;
                }
            }
            catch (SignalApiException shttp) when (shttp.StatusCode == 409 && attempt == 0)
            {
                Log("write call link 409, retry");
                continue;
            }
            catch (Exception ex)
            {
                Log($"write call link fail: {ex.Message}");
                return false;
            }
            break;
        }
        return false;
    }

    /// <summary>Story 分发列表自定义名单同步（成员列表走 device message，非 Storage）。</summary>
    public async Task<bool> TryPushStoryDistributionListAsync(StoryDistributionList list,
        CancellationToken ct = default)
    {
        if (!_rest.Options.IsOfficialLike || string.IsNullOrWhiteSpace(_rest.Options.StorageUrl))
        {
            return false;
        }
        // A list whose id cannot be turned into bytes is rejected here, because the pass matches
        // the remote record by identifier bytes.
        if (Core.Util.StorySend.TryIdBytes(list.Id) is null)
        {
            return false;
        }
        var (account, _) = _state.Snapshot();
        var masterKey = account?.MasterKey;
        if (masterKey is null || masterKey.Length != 32)
        {
            return false;
        }
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                var ok = await PushStoryDistributionListOnceAsync(masterKey, account!, list, ct);
                if (ok)
                {
                    return true;
                }
            }
            catch (SignalApiException shttp) when (shttp.StatusCode == 409 && attempt == 0)
            {
                Log("write story list 409, retry");
                continue;
            }
            catch (Exception ex)
            {
                Log($"write story list fail: {ex.Message}");
                return false;
            }
            break;
        }
        return false;
    }

    /// <summary>电话号码隐私（phoneNumberSharingMode + unlistedPhoneNumber）写回账号 StorageRecord。</summary>
    public async Task<bool> TryPushPhoneNumberPrivacyAsync(bool share, bool discoverable, CancellationToken ct = default)
    {
        if (!_rest.Options.IsOfficialLike || string.IsNullOrWhiteSpace(_rest.Options.StorageUrl))
        {
            return false;
        }
        var (account, _) = _state.Snapshot();
        var masterKey = account?.MasterKey;
        if (masterKey is null || masterKey.Length != 32)
        {
            return false;
        }
        // share maps only to Everybody or Nobody, and discoverable is inverted into the unlisted
        // flag. For example, share=false with discoverable=true gives Nobody with unlisted=false.
        var mode = share
            ? AccountRecord.Types.PhoneNumberSharingMode.Everybody
            : AccountRecord.Types.PhoneNumberSharingMode.Nobody;
        var unlisted = !discoverable;
        // The mode and unlisted values are computed once, so a retry writes the same pair.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                var ok = await PushAccountSharingOnceAsync(masterKey, account!, mode, unlisted, ct);
                if (ok)
                {
                    return true;
                }
            }
            catch (SignalApiException shttp) when (shttp.StatusCode == 409 && attempt == 0)
            {
                Log("write phoneNumberPrivacy 409, retry");
                continue;
            }
            catch (Exception ex)
            {
                Log($"write phoneNumberPrivacy fail: {ex.Message}");
                return false;
            }
            break;
        }
        return false;
    }

    /// <summary>已读回执写回账号 AccountRecord.readReceipts。</summary>
    public Task<bool> TryPushReadReceiptsAsync(bool enabled, CancellationToken ct = default) =>
        TryPushAccountFlagAsync(rec =>
        {
            // The lambda returns false when the record already holds the value.
            // PushAccountMutateOnceAsync then writes nothing and this call returns false, so false
            // can also mean the setting was already in step.
            if (rec.ReadReceipts == enabled)
            {
                return false;
            }
            rec.ReadReceipts = enabled;
            return true;
        }, $"readReceipts={enabled}", ct);

    /// <summary>打字状态写回账号 typingIndicators。</summary>
    public Task<bool> TryPushTypingIndicatorsAsync(bool enabled, CancellationToken ct = default) =>
        TryPushAccountFlagAsync(rec =>
        {
            if (rec.TypingIndicators == enabled)
            {
                return false;
            }
            rec.TypingIndicators = enabled;
            return true;
        }, $"typingIndicators={enabled}", ct);

    /// <summary>链接预览写回账号 linkPreviews。</summary>
    public Task<bool> TryPushLinkPreviewsAsync(bool enabled, CancellationToken ct = default) =>
        TryPushAccountFlagAsync(rec =>
        {
            if (rec.LinkPreviews == enabled)
            {
                return false;
            }
            rec.LinkPreviews = enabled;
            return true;
        }, $"linkPreviews={enabled}", ct);

    /// <summary>默认阅后即焚秒数写回账号 universalExpireTimer。</summary>
    public Task<bool> TryPushUniversalExpireTimerAsync(int seconds, CancellationToken ct = default) =>
        TryPushAccountFlagAsync(rec =>
        {
            // Negative seconds are clamped to 0 before the unsigned cast; for example -5 becomes 0
            // while 3600 stays 3600. The log detail still shows the raw argument.
            var value = (uint)Math.Max(0, seconds);
            if (rec.UniversalExpireTimer == value)
            {
                return false;
            }
            rec.UniversalExpireTimer = value;
            return true;
        }, $"universalExpireTimer={seconds}", ct);

    /// <summary>静音会话归档写回账号 keepMutedChatsArchived。</summary>
    public Task<bool> TryPushKeepMutedChatsArchivedAsync(bool enabled, CancellationToken ct = default) =>
        TryPushAccountFlagAsync(rec =>
        {
            if (rec.KeepMutedChatsArchived == enabled)
            {
                return false;
            }
            rec.KeepMutedChatsArchived = enabled;
            return true;
        }, $"keepMutedChatsArchived={enabled}", ct);

    /// <summary>密封发送提示写回账号 sealedSenderIndicators。</summary>
    public Task<bool> TryPushSealedSenderIndicatorsAsync(bool enabled, CancellationToken ct = default) =>
        TryPushAccountFlagAsync(rec =>
        {
            if (rec.SealedSenderIndicators == enabled)
            {
                return false;
            }
            rec.SealedSenderIndicators = enabled;
            return true;
        }, $"sealedSenderIndicators={enabled}", ct);

    /// <summary>默认快捷回应列表写回账号 preferredReactionEmoji。</summary>
    public Task<bool> TryPushPreferredReactionEmojiAsync(IReadOnlyList<string> emoji,
        CancellationToken ct = default) =>
        TryPushAccountFlagAsync(rec =>
        {
            // The check compares against the normalized list, so input that normalizes to the
            // stored list causes no write. Otherwise the stored list is replaced as a whole rather
            // than merged.
            var normalized = Core.Util.PreferredReactions.Normalize(emoji);
            if (Core.Util.PreferredReactions.Same(rec.PreferredReactionEmoji, normalized))
            {
                return false;
            }
            rec.PreferredReactionEmoji.Clear();
            rec.PreferredReactionEmoji.AddRange(normalized);
            return true;
        }, "preferredReactionEmoji", ct);

    /// <summary>屏蔽限时动态写回账号 storiesDisabled。</summary>
    public Task<bool> TryPushStoriesDisabledAsync(bool disabled, CancellationToken ct = default) =>
        TryPushAccountFlagAsync(rec =>
        {
            if (rec.StoriesDisabled == disabled)
            {
                return false;
            }
            rec.StoriesDisabled = disabled;
            return true;
        }, $"storiesDisabled={disabled}", ct);

    /// <summary>Story 新手引导已浏览写回账号 hasViewedOnboardingStory。</summary>
    public Task<bool> TryPushHasViewedOnboardingStoryAsync(bool viewed, CancellationToken ct = default) =>
        TryPushAccountFlagAsync(rec =>
        {
            if (rec.HasViewedOnboardingStory == viewed)
            {
                return false;
            }
            rec.HasViewedOnboardingStory = viewed;
            return true;
        }, $"hasViewedOnboardingStory={viewed}", ct);

    /// <summary>Story 隐私已设置标记写回账号 hasSetMyStoriesPrivacy。</summary>
    public Task<bool> TryPushHasSetMyStoriesPrivacyAsync(bool set, CancellationToken ct = default) =>
        TryPushAccountFlagAsync(rec =>
        {
            if (rec.HasSetMyStoriesPrivacy == set)
            {
                return false;
            }
            rec.HasSetMyStoriesPrivacy = set;
            return true;
        }, $"hasSetMyStoriesPrivacy={set}", ct);

    /// <summary>Story 已读回执写回账号 storyViewReceiptsEnabled。</summary>
    public Task<bool> TryPushStoryViewReceiptsAsync(bool enabled, CancellationToken ct = default) =>
        TryPushAccountFlagAsync(rec =>
        {
            // The value is compared in its wire form, the same form that FromOptional reads back
            // during SyncContactsAsync.
            var wire = Core.Util.StoryViewedWire.ToOptional(enabled);
            if (rec.StoryViewReceiptsEnabled == wire)
            {
                return false;
            }
            rec.StoryViewReceiptsEnabled = wire;
            return true;
        }, $"storyViewReceiptsEnabled={enabled}", ct);

    /// <summary>用户名写回账号 username。</summary>
    public Task<bool> TryPushUsernameAsync(string? username, CancellationToken ct = default) =>
        TryPushAccountFlagAsync(rec =>
        {
            // A blank or null username becomes the empty string, which also removes the username
            // link. A non-empty name keeps the link or refreshes it from the account snapshot.
            var normalized = string.IsNullOrWhiteSpace(username) ? "" : username.Trim();
            var changed = !string.Equals(rec.Username, normalized, StringComparison.Ordinal);
            rec.Username = normalized;
            // Both steps always run, and the record is written when either the name or the link
            // differs. For example, an unchanged name with a new link handle still writes.
            var linkChanged = ApplyUsernameLink(rec, normalized.Length == 0);
            return changed || linkChanged;
        }, $"username={username}", ct);

    /// <summary>用户名推送同时带上 UsernameLink（与官方 account_sync_handler 行为一致）。</summary>
    private bool ApplyUsernameLink(AccountRecord rec, bool clear)
    {
        // Clearing only counts as a change when a link was actually present.
        if (clear)
        {
            if (rec.UsernameLink is null)
            {
                return false;
            }
            rec.UsernameLink = null;
            return true;
        }
        var (account, _) = _state.Snapshot();
        var entropy = account?.UsernameLinkEntropy;
        // A link is only set when the snapshot holds 32 bytes of entropy and a handle that parses
        // as a GUID. Otherwise the existing link stays as it is and no change is reported.
        if (entropy is null || entropy.Length != 32 ||
            !TryUsernameLinkServerId(account!.UsernameLinkHandle, out var serverId))
        {
            return false;
        }
        var current = rec.UsernameLink;
        // Matching entropy and server id mean the record is already current, so repeated pushes do
        // not write again.
        if (current is not null &&
            current.Entropy.Span.SequenceEqual(entropy) &&
            current.ServerId.Span.SequenceEqual(serverId))
        {
            return false;
        }
        rec.UsernameLink = new AccountRecord.Types.UsernameLink
        {
            Entropy = ByteString.CopyFrom(entropy),
            ServerId = ByteString.CopyFrom(serverId),
        };
        return true;
    }

    private static bool TryUsernameLinkServerId(string? handle, out byte[] serverId)
    {
        // serverId is assigned an empty array first so the out value is defined on every false
        // path.
        serverId = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(handle) || !Guid.TryParse(handle.Trim(), out var guid))
        {
            return false;
        }
        serverId = new byte[16];
        // With bigEndian the 16 bytes follow the GUID's textual order, so handle
        // 00112233-4455-6677-8899-aabbccddeeff gives bytes 00 11 22 through ff.
        return guid.TryWriteBytes(serverId, bigEndian: true, out _);
    }

    /// <summary>
    /// Shared wrapper for every single-field account push. It applies the same gate, key check and
    /// two-attempt loop, and logDetail names the field in each log line.
    /// </summary>
    private async Task<bool> TryPushAccountFlagAsync(Func<AccountRecord, bool> mutate, string logDetail,
        CancellationToken ct)
    {
        if (!_rest.Options.IsOfficialLike || string.IsNullOrWhiteSpace(_rest.Options.StorageUrl))
        {
            return false;
        }
        var (account, _) = _state.Snapshot();
        var masterKey = account?.MasterKey;
        if (masterKey is null || masterKey.Length != 32)
        {
            return false;
        }
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                var ok = await PushAccountMutateOnceAsync(masterKey, account!, mutate, logDetail, ct);
                if (ok)
                {
                    return true;
                }
            }
            catch (SignalApiException shttp) when (shttp.StatusCode == 409 && attempt == 0)
            {
                Log($"write {logDetail} 409, retry");
                continue;
            }
            catch (Exception ex)
            {
                Log($"write {logDetail} fail: {ex.Message}");
                return false;
            }
            break;
        }
        return false;
    }
    /// <summary>读账号号码隐私（phoneNumberSharingMode + unlistedPhoneNumber）。读不到返回 null。</summary>
    public async Task<AccountStoragePrefs?> TryLoadNumberPrivacyAsync(CancellationToken ct = default)
    {
        if (!_rest.Options.IsOfficialLike || string.IsNullOrWhiteSpace(_rest.Options.StorageUrl))
        {
            return null;
        }
        var masterKey = _state.Snapshot().Account?.MasterKey;
        if (masterKey is null || masterKey.Length != 32)
        {
            return null;
        }
        try
        {
            // A null here (no manifest, no account identifier, or nothing decryptable) becomes a
            // null result.
            var rec = await TryReadAccountRecordAsync(masterKey, ct);
            if (rec is null)
            {
                return null;
            }
            // share is true only for Everybody; any other mode, including unset, reads as not
            // shared. An empty reaction list is returned as null rather than as an empty list, and
            // a blank username as null.
            var share = rec.PhoneNumberSharingMode == AccountRecord.Types.PhoneNumberSharingMode.Everybody;
            var discoverable = !rec.UnlistedPhoneNumber;
            return new AccountStoragePrefs(
                share, discoverable,
                rec.ReadReceipts,
                rec.TypingIndicators,
                rec.LinkPreviews,
                (int)rec.UniversalExpireTimer,
                rec.KeepMutedChatsArchived,
                rec.SealedSenderIndicators,
                rec.PreferredReactionEmoji.Count == 0
                    ? null
                    : Core.Util.PreferredReactions.Normalize(rec.PreferredReactionEmoji),
                string.IsNullOrWhiteSpace(rec.Username) ? null : rec.Username.Trim(),
                rec.StoriesDisabled,
                Core.Util.StoryViewedWire.FromOptional(rec.StoryViewReceiptsEnabled),
                rec.HasViewedOnboardingStory,
                rec.HasSetMyStoriesPrivacy);
        }
        catch (Exception ex)
        {
            // Any failure, including auth or decryption, is logged and turned into null, so
            // callers cannot tell a read error from a missing record.
            Log("read phoneNumberPrivacy fail: " + ex.Message);
            return null;
        }
    }
    private async Task<bool> PushOnceAsync(
        byte[] masterKey,
        AccountCredentials account,
        Conversation conv,
        CancellationToken ct)
    {
        // A single read-modify-write pass for one conversation. Exceptions escape to the retry
        // loop in TryPushConversationAttributesAsync.
        var storageKey = StorageCipher.DeriveStorageServiceKey(masterKey);
        var auth = await _rest.GetStorageAuthAsync(ct);
        var manifestBytes = await _rest.GetStorageManifestBytesAsync(auth, 0, ct);
        if (manifestBytes is null)
        {
            Log("write skip: empty manifest");
            return false;
        }
        var encryptedManifest = StorageManifest.Parser.ParseFrom(manifestBytes);
        var manifestKey = StorageCipher.DeriveManifestKey(storageKey, encryptedManifest.Version);
        // Unlike SyncContactsAsync, decryption and parse errors are not wrapped here, so a wrong
        // key surfaces as a generic failure that the caller logs.
        var manifest = ManifestRecord.Parser.ParseFrom(
            StorageCipher.Decrypt(manifestKey, encryptedManifest.Value.Span));
        var recordIkm = manifest.RecordIkm.Length == 0 ? Array.Empty<byte>() : manifest.RecordIkm.ToByteArray();
        // Only contact, group and account records are read, because these are the only kinds a
        // conversation push can change.
        var rawKeys = manifest.Identifiers
            .Where(i => i.Type == ManifestRecord.Types.Identifier.Types.Type.Contact
                        || i.Type is ManifestRecord.Types.Identifier.Types.Type.Groupv2
                                    or ManifestRecord.Types.Identifier.Types.Type.Account)
            .Select(i => i.Raw.ToByteArray())
            .ToList();
        if (rawKeys.Count == 0)
        {
            return false;
        }
        var itemsBytes = await _rest.ReadStorageItemsAsync(auth, rawKeys, ct);
        var items = StorageItems.Parser.ParseFrom(itemsBytes);
        StorageItem? targetItem = null;
        StorageRecord? targetRecord = null;
        StorageItem? accountItem = null;
        StorageRecord? accountRecord = null;
        // The loop does not stop at a match. If two records match the conversation, the later one
        // is the one updated.
        foreach (var item in items.Items)
        {
            var base64Key = Convert.ToBase64String(item.Key.Span);
            var itemKey = StorageCipher.DeriveItemKey(storageKey, recordIkm, item.Key.Span, base64Key);
            byte[] plainRecord;
            try
            {
                plainRecord = StorageCipher.Decrypt(itemKey, item.Value.Span);
            }
            catch
            {
                continue;
            }
            StorageRecord record;
            try
            {
                record = StorageRecord.Parser.ParseFrom(plainRecord);
            }
            catch
            {
                continue;
            }
            // The account record is picked up before the conversation match so that pin and
            // note-to-self changes can go in the same write.
            if (record.RecordCase == StorageRecord.RecordOneofCase.Account)
            {
                accountItem = item;
                accountRecord = record;
                continue;
            }
            if (!MatchesConversation(record, conv))
            {
                continue;
            }
            targetItem = item;
            targetRecord = record;
        }
        var inserts = new List<StorageItem>();
        if (targetRecord is not null && targetItem is not null)
        {
            // Nickname and note come from the stored contact, looked up by service id or, failing
            // that, the conversation id. A missing contact passes nulls, which clears both fields
            // on the record.
            var serviceId = conv.ServiceId ?? conv.Id;
            var c = await _messages.GetContactAsync(serviceId, ct);
            // ApplyAttributes changes targetRecord in place, and the whole record is re-encrypted
            // under its original item key. The write therefore replaces that item rather than
            // adding a new one.
            ApplyAttributes(targetRecord, conv, c?.Nickname, c?.Note);
            inserts.Add(EncryptItem(storageKey, recordIkm, targetItem.Key, targetRecord));
        }
        if (accountRecord?.Account is not null && accountItem is not null
            && (ApplyPinned(accountRecord.Account, conv) | ApplyNoteToSelf(accountRecord.Account, conv, account)))
        {
            inserts.Add(EncryptItem(storageKey, recordIkm, accountItem.Key, accountRecord));
        }
        // No matching record and no account change means there is nothing to write, so the
        // manifest version is left alone.
        if (inserts.Count == 0)
        {
            Log($"write skip {conv.Id}: no matching storage record");
            return false;
        }
        // Version example: with the server at 41, the manifest is written as 42 and encrypted with
        // the key for 42. A competing write in between surfaces as the 409 that triggers the
        // single retry.
        var newVersion = encryptedManifest.Version + 1;
        var newManifest = manifest.Clone();
        newManifest.Version = newVersion;
        // Device ids of 0 or below are written as 1.
        newManifest.SourceDevice = (uint)(account.DeviceId > 0 ? account.DeviceId : 1);
        var newManifestKey = StorageCipher.DeriveManifestKey(storageKey, newVersion);
        var write = new WriteOperation
        {
            Manifest = new StorageManifest
            {
                Version = newVersion,
                Value = ByteString.CopyFrom(
                    StorageCipher.Encrypt(newManifestKey, newManifest.ToByteArray())),
            },
        };
        // Only inserts are sent. The cloned manifest keeps its identifier list unchanged, because
        // the rewritten items reuse their existing keys.
        write.InsertItem.AddRange(inserts);
        await _rest.WriteStorageAsync(auth, write.ToByteArray(), ct);
        Log($"write ok {conv.Id} version={newVersion} items={inserts.Count}");
        return true;
    }
    private async Task<bool> PushStickerPositionsOnceAsync(
        byte[] masterKey,
        AccountCredentials account,
        CancellationToken ct)
    {
        // Positions come from the local cache. With no cached packs nothing is written, even if
        // the storage service holds packs.
        var cached = await _messages.ListStickerPacksAsync(ct);
        if (cached.Count == 0)
        {
            return false;
        }
        // Keys are case-insensitive so hex pack ids match whatever case PackIdHex produces.
        // ToDictionary throws on a duplicate pack id, which ends the attempt in the outer catch.
        // Negative positions become 0.
        var wanted = cached.ToDictionary(p => p.PackId, p => (uint)Math.Max(0, p.Position),
            StringComparer.OrdinalIgnoreCase);
        var storageKey = StorageCipher.DeriveStorageServiceKey(masterKey);
        var auth = await _rest.GetStorageAuthAsync(ct);
        var manifestBytes = await _rest.GetStorageManifestBytesAsync(auth, 0, ct);
        if (manifestBytes is null)
        {
            Log("write sticker positions skip: empty manifest");
            return false;
        }
        var encryptedManifest = StorageManifest.Parser.ParseFrom(manifestBytes);
        var manifestKey = StorageCipher.DeriveManifestKey(storageKey, encryptedManifest.Version);
        var manifest = ManifestRecord.Parser.ParseFrom(
            StorageCipher.Decrypt(manifestKey, encryptedManifest.Value.Span));
        var recordIkm = manifest.RecordIkm.Length == 0 ? Array.Empty<byte>() : manifest.RecordIkm.ToByteArray();
        var rawKeys = manifest.Identifiers
            .Where(i => i.Type == ManifestRecord.Types.Identifier.Types.Type.StickerPack)
            .Select(i => i.Raw.ToByteArray())
            .ToList();
        if (rawKeys.Count == 0)
        {
            return false;
        }
        var itemsBytes = await _rest.ReadStorageItemsAsync(auth, rawKeys, ct);
        var items = StorageItems.Parser.ParseFrom(itemsBytes);
        var inserts = new List<StorageItem>();
        foreach (var item in items.Items)
        {
            var base64Key = Convert.ToBase64String(item.Key.Span);
            var itemKey = StorageCipher.DeriveItemKey(storageKey, recordIkm, item.Key.Span, base64Key);
            byte[] plainRecord;
            try
            {
                plainRecord = StorageCipher.Decrypt(itemKey, item.Value.Span);
            }
            catch
            {
                continue;
            }
            StorageRecord record;
            try
            {
                record = StorageRecord.Parser.ParseFrom(plainRecord);
            }
            catch
            {
                continue;
            }
            // Deleted packs (non-zero deleted timestamp) and pack ids that are not 16 bytes are
            // skipped, so their positions are never rewritten.
            if (record.RecordCase != StorageRecord.RecordOneofCase.StickerPack
                || record.StickerPack is null
                || record.StickerPack.DeletedAtTimestamp != 0)
            {
                continue;
            }
            if (record.StickerPack.PackId is not { Length: 16 })
            {
                continue;
            }
            var packId = StickerPackHandler.PackIdHex(record.StickerPack.PackId.Span);
            // Only packs whose stored position differs are re-encrypted. For example, local 2
            // against remote 2 is skipped, while local 0 against remote 5 is written as 0. Packs
            // missing from the cache are left alone.
            if (!wanted.TryGetValue(packId, out var pos) || record.StickerPack.Position == pos)
            {
                continue;
            }
            record.StickerPack.Position = pos;
            inserts.Add(EncryptItem(storageKey, recordIkm, item.Key, record));
        }
        // If every position already matches, the manifest version is not raised.
        if (inserts.Count == 0)
        {
            return false;
        }
        var newVersion = encryptedManifest.Version + 1;
        var newManifest = manifest.Clone();
        newManifest.Version = newVersion;
        newManifest.SourceDevice = (uint)(account.DeviceId > 0 ? account.DeviceId : 1);
        var newManifestKey = StorageCipher.DeriveManifestKey(storageKey, newVersion);
        var write = new WriteOperation
        {
            Manifest = new StorageManifest
            {
                Version = newVersion,
                Value = ByteString.CopyFrom(
                    StorageCipher.Encrypt(newManifestKey, newManifest.ToByteArray())),
            },
        };
        write.InsertItem.AddRange(inserts);
        await _rest.WriteStorageAsync(auth, write.ToByteArray(), ct);
        Log($"write sticker positions ok version={newVersion} items={inserts.Count}");
        return true;
    }
    /// <summary>合并并写回单条 CallLinkRecord（与官方 CallLinkUpdates 思路一致，简化为全量 merge + replace）。</summary>
    private async Task<bool> PushCallLinkOnceAsync(
        byte[] masterKey,
        AccountCredentials account,
        CallLinkRow row,
        CancellationToken ct)
    {
        var storageKey = StorageCipher.DeriveStorageServiceKey(masterKey);
        var auth = await _rest.GetStorageAuthAsync(ct);
        var manifestBytes = await _rest.GetStorageManifestBytesAsync(auth, 0, ct);
        if (manifestBytes is null)
        {
            Log("write call link skip: empty manifest");
            return false;
        }
        var encryptedManifest = StorageManifest.Parser.ParseFrom(manifestBytes);
        var manifestKey = StorageCipher.DeriveManifestKey(storageKey, encryptedManifest.Version);
        var manifest = ManifestRecord.Parser.ParseFrom(
            StorageCipher.Decrypt(manifestKey, encryptedManifest.Value.Span));
        var recordIkm = manifest.RecordIkm.Length == 0 ? Array.Empty<byte>() : manifest.RecordIkm.ToByteArray();
        var rawKeys = manifest.Identifiers
            .Where(i => i.Type == ManifestRecord.Types.Identifier.Types.Type.CallLink)
            .Select(i => i.Raw.ToByteArray())
            .ToList();
        // No call-link identifiers is not an error here: the search is skipped and a new record is
        // created below.
        StorageItem? targetItem = null;
        StorageRecord? targetRecord = null;
        if (rawKeys.Count > 0)
        {
            var itemsBytes = await _rest.ReadStorageItemsAsync(auth, rawKeys, ct);
            var items = StorageItems.Parser.ParseFrom(itemsBytes);
            foreach (var item in items.Items)
            {
                var base64Key = Convert.ToBase64String(item.Key.Span);
                var itemKey = StorageCipher.DeriveItemKey(storageKey, recordIkm, item.Key.Span, base64Key);
                byte[] plainRecord;
                try
                {
                    plainRecord = StorageCipher.Decrypt(itemKey, item.Value.Span);
                }
                catch
                {
                    continue;
                }
                StorageRecord record;
                try
                {
                    record = StorageRecord.Parser.ParseFrom(plainRecord);
                }
                catch
                {
                    continue;
                }
                if (record.RecordCase != StorageRecord.RecordOneofCase.CallLink)
                {
                    continue;
                }
                // Records are matched by root key through SameRootKey, and the first match ends
                // the search.
                var rk = record.CallLink?.RootKey;
                if (rk is not { Length: 16 } || !Core.Util.CallLinkStorage.SameRootKey(rk.ToByteArray(), row.RootKey))
                {
                    continue;
                }
                targetItem = item;
                targetRecord = record;
                break;
            }
        }
        // With no remote record, the local row is written as it is. With one, the remote values
        // and the row are merged first, so the write keeps data from both sides.
        var storageRow = ToCallLinkStorageRecord(row);
        var existing = targetRecord?.CallLink;
        if (existing is not null)
        {
            var existingRow = Core.Util.CallLinkStorage.TryCreate(
                existing.RootKey.ToByteArray(),
                existing.AdminPasskey.Length == 0 ? null : existing.AdminPasskey.ToByteArray(),
                (long)existing.DeletedAtTimestampMs);
            var merged = Core.Util.CallLinkStorage.Merge(existingRow, row);
            storageRow = ToCallLinkStorageRecord(merged);
        }
        var newManifest = manifest.Clone();
        ByteString itemKeyBytes;
        if (targetItem is not null && targetRecord is not null)
        {
            // When the merged record equals the stored one, nothing is written and the pass
            // returns false, which the retry loop reports as false.
            if (CallLinkRecordsEqual(targetRecord.CallLink, storageRow.CallLink))
            {
                return false;
            }
            itemKeyBytes = targetItem.Key;
        }
        else
        {
            // A new record gets a generated storage id. That id is also added to the cloned
            // manifest so the manifest lists the new item.
            itemKeyBytes = ByteString.CopyFrom(Core.Util.CallLinkStorage.GenerateStorageId());
            newManifest.Identifiers.Add(new ManifestRecord.Types.Identifier
            {
                Raw = itemKeyBytes,
                Type = ManifestRecord.Types.Identifier.Types.Type.CallLink,
            });
        }
        var newVersion = encryptedManifest.Version + 1;
        newManifest.Version = newVersion;
        newManifest.SourceDevice = (uint)(account.DeviceId > 0 ? account.DeviceId : 1);
        var newManifestKey = StorageCipher.DeriveManifestKey(storageKey, newVersion);
        var write = new WriteOperation
        {
            Manifest = new StorageManifest
            {
                Version = newVersion,
                Value = ByteString.CopyFrom(
                    StorageCipher.Encrypt(newManifestKey, newManifest.ToByteArray())),
            },
        };
        // Exactly one item is inserted per call-link pass, under either the existing key or the
        // new one.
        write.InsertItem.Add(EncryptItem(storageKey, recordIkm, itemKeyBytes, storageRow));
        await _rest.WriteStorageAsync(auth, write.ToByteArray(), ct);
        Log($"write call link ok version={newVersion} room={row.RoomId}");
        return true;
    }

    private async Task<bool> PushStoryDistributionListOnceAsync(
        byte[] masterKey,
        AccountCredentials account,
        StoryDistributionList list,
        CancellationToken ct)
    {
        // The conversion happens before any network call, so a list that cannot be converted
        // returns false without fetching auth.
        var wantedRecord = Core.Util.StorySend.ToStorageRecord(list);
        if (wantedRecord is null)
        {
            return false;
        }
        // This wrapper is what gets encrypted. wantedRecord on its own is used for matching and
        // comparison.
        var wanted = new StorageRecord { StoryDistributionList = wantedRecord };

        var storageKey = StorageCipher.DeriveStorageServiceKey(masterKey);
        var auth = await _rest.GetStorageAuthAsync(ct);
        var manifestBytes = await _rest.GetStorageManifestBytesAsync(auth, 0, ct);
        if (manifestBytes is null)
        {
            Log("write story list skip: empty manifest");
            return false;
        }
        var encryptedManifest = StorageManifest.Parser.ParseFrom(manifestBytes);
        var manifestKey = StorageCipher.DeriveManifestKey(storageKey, encryptedManifest.Version);
        var manifest = ManifestRecord.Parser.ParseFrom(
            StorageCipher.Decrypt(manifestKey, encryptedManifest.Value.Span));
        var recordIkm = manifest.RecordIkm.Length == 0 ? Array.Empty<byte>() : manifest.RecordIkm.ToByteArray();
        var rawKeys = manifest.Identifiers
            .Where(i => i.Type == ManifestRecord.Types.Identifier.Types.Type.StoryDistributionList)
            .Select(i => i.Raw.ToByteArray())
            .ToList();
        StorageItem? targetItem = null;
        StorageRecord? targetRecord = null;
        if (rawKeys.Count > 0)
        {
            var itemsBytes = await _rest.ReadStorageItemsAsync(auth, rawKeys, ct);
            var items = StorageItems.Parser.ParseFrom(itemsBytes);
            foreach (var item in items.Items)
            {
                var base64Key = Convert.ToBase64String(item.Key.Span);
                var itemKey = StorageCipher.DeriveItemKey(storageKey, recordIkm, item.Key.Span, base64Key);
                byte[] plainRecord;
                try
                {
                    plainRecord = StorageCipher.Decrypt(itemKey, item.Value.Span);
                }
                catch
                {
                    continue;
                }
                StorageRecord record;
                try
                {
                    record = StorageRecord.Parser.ParseFrom(plainRecord);
                }
                catch
                {
                    continue;
                }
                if (record.RecordCase != StorageRecord.RecordOneofCase.StoryDistributionList
                    || record.StoryDistributionList is null)
                {
                    continue;
                }
                // Records are matched on exact identifier bytes, and the first match ends the
                // search.
                if (!record.StoryDistributionList.Identifier.Span
                        .SequenceEqual(wantedRecord.Identifier.Span))
                {
                    continue;
                }
                targetItem = item;
                targetRecord = record;
                break;
            }
        }
        var newManifest = manifest.Clone();
        ByteString itemKeyBytes;
        if (targetItem is not null && targetRecord is not null)
        {
            // An equal stored record means no write and a false result.
            if (Core.Util.StorySend.StorageRecordsEqual(targetRecord.StoryDistributionList, wantedRecord))
            {
                return false;
            }
            itemKeyBytes = targetItem.Key;
        }
        else
        {
            // A new list gets an id from the same generator the call-link push uses, plus a
            // StoryDistributionList identifier entry in the new manifest.
            itemKeyBytes = ByteString.CopyFrom(Core.Util.CallLinkStorage.GenerateStorageId());
            newManifest.Identifiers.Add(new ManifestRecord.Types.Identifier
            {
                Raw = itemKeyBytes,
                Type = ManifestRecord.Types.Identifier.Types.Type.StoryDistributionList,
            });
        }
        var newVersion = encryptedManifest.Version + 1;
        newManifest.Version = newVersion;
        newManifest.SourceDevice = (uint)(account.DeviceId > 0 ? account.DeviceId : 1);
        var newManifestKey = StorageCipher.DeriveManifestKey(storageKey, newVersion);
        var write = new WriteOperation
        {
            Manifest = new StorageManifest
            {
                Version = newVersion,
                Value = ByteString.CopyFrom(
                    StorageCipher.Encrypt(newManifestKey, newManifest.ToByteArray())),
            },
        };
        write.InsertItem.Add(EncryptItem(storageKey, recordIkm, itemKeyBytes, wanted));
        await _rest.WriteStorageAsync(auth, write.ToByteArray(), ct);
        Log($"write story list ok version={newVersion} id={list.Id}");
        return true;
    }

    /// <summary>账号共享/发现写入 AccountRecord（与官方 phoneNumberSharingMode + unlistedPhoneNumber 一致）。</summary>
    private async Task<bool> PushAccountSharingOnceAsync(
        byte[] masterKey,
        AccountCredentials account,
        AccountRecord.Types.PhoneNumberSharingMode mode,
        bool unlisted,
        CancellationToken ct) =>
        await PushAccountMutateOnceAsync(masterKey, account, rec =>
        {
            // The write is skipped only when both fields already match; a change to either one
            // writes both.
            if (rec.PhoneNumberSharingMode == mode && rec.UnlistedPhoneNumber == unlisted)
            {
                return false;
            }
            rec.PhoneNumberSharingMode = mode;
            rec.UnlistedPhoneNumber = unlisted;
            return true;
        }, $"mode={mode} unlisted={unlisted}", ct);

    /// <summary>
    /// Core of every account push. It reads the account record, lets mutate change it in place, and
    /// writes only when mutate returns true.
    /// </summary>
    private async Task<bool> PushAccountMutateOnceAsync(
        byte[] masterKey,
        AccountCredentials account,
        Func<AccountRecord, bool> mutate,
        string logDetail,
        CancellationToken ct)
    {
        var storageKey = StorageCipher.DeriveStorageServiceKey(masterKey);
        var auth = await _rest.GetStorageAuthAsync(ct);
        var manifestBytes = await _rest.GetStorageManifestBytesAsync(auth, 0, ct);
        if (manifestBytes is null)
        {
            Log($"write account skip: empty manifest ({logDetail})");
            return false;
        }
        var encryptedManifest = StorageManifest.Parser.ParseFrom(manifestBytes);
        var manifestKey = StorageCipher.DeriveManifestKey(storageKey, encryptedManifest.Version);
        var manifest = ManifestRecord.Parser.ParseFrom(
            StorageCipher.Decrypt(manifestKey, encryptedManifest.Value.Span));
        var recordIkm = manifest.RecordIkm.Length == 0 ? Array.Empty<byte>() : manifest.RecordIkm.ToByteArray();
        var rawKeys = manifest.Identifiers
            .Where(i => i.Type == ManifestRecord.Types.Identifier.Types.Type.Account)
            .Select(i => i.Raw.ToByteArray())
            .ToList();
        if (rawKeys.Count == 0)
        {
            return false;
        }
        var itemsBytes = await _rest.ReadStorageItemsAsync(auth, rawKeys, ct);
        var items = StorageItems.Parser.ParseFrom(itemsBytes);
        StorageItem? accountItem = null;
        StorageRecord? accountRecord = null;
        foreach (var item in items.Items)
        {
            var base64Key = Convert.ToBase64String(item.Key.Span);
            var itemKey = StorageCipher.DeriveItemKey(storageKey, recordIkm, item.Key.Span, base64Key);
            byte[] plainRecord;
            try
            {
                plainRecord = StorageCipher.Decrypt(itemKey, item.Value.Span);
            }
            catch
            {
                continue;
            }
            StorageRecord record;
            try
            {
                record = StorageRecord.Parser.ParseFrom(plainRecord);
            }
            catch
            {
                continue;
            }
            // The first decryptable account record wins and any later ones are ignored.
            if (record.RecordCase != StorageRecord.RecordOneofCase.Account)
            {
                continue;
            }
            accountItem = item;
            accountRecord = record;
            break;
        }
        // A missing account record is logged as a skip and returns false rather than throwing, so
        // the retry loop does not run a second time.
        if (accountRecord?.Account is null || accountItem is null)
        {
            Log($"write account skip: no AccountRecord ({logDetail})");
            return false;
        }
        // mutate receives the decoded record and may change it. Returning false abandons the write
        // and leaves the server untouched.
        if (!mutate(accountRecord.Account))
        {
            return false;
        }
        var newVersion = encryptedManifest.Version + 1;
        var newManifest = manifest.Clone();
        newManifest.Version = newVersion;
        newManifest.SourceDevice = (uint)(account.DeviceId > 0 ? account.DeviceId : 1);
        var newManifestKey = StorageCipher.DeriveManifestKey(storageKey, newVersion);
        var write = new WriteOperation
        {
            Manifest = new StorageManifest
            {
                Version = newVersion,
                Value = ByteString.CopyFrom(
                    StorageCipher.Encrypt(newManifestKey, newManifest.ToByteArray())),
            },
        };
        write.InsertItem.Add(EncryptItem(storageKey, recordIkm, accountItem.Key, accountRecord));
        await _rest.WriteStorageAsync(auth, write.ToByteArray(), ct);
        Log($"write account ok version={newVersion} {logDetail}");
        return true;
    }

    private async Task<AccountRecord?> TryReadAccountRecordAsync(byte[] masterKey, CancellationToken ct)
    {
        // Read-only counterpart of PushAccountMutateOnceAsync. It follows the same fetch and
        // decrypt path and returns the first decodable account record, or null.
        var storageKey = StorageCipher.DeriveStorageServiceKey(masterKey);
        var auth = await _rest.GetStorageAuthAsync(ct);
        var manifestBytes = await _rest.GetStorageManifestBytesAsync(auth, 0, ct);
        if (manifestBytes is null)
        {
            return null;
        }
        var encryptedManifest = StorageManifest.Parser.ParseFrom(manifestBytes);
        var manifestKey = StorageCipher.DeriveManifestKey(storageKey, encryptedManifest.Version);
        var manifest = ManifestRecord.Parser.ParseFrom(
            StorageCipher.Decrypt(manifestKey, encryptedManifest.Value.Span));
        var recordIkm = manifest.RecordIkm.Length == 0 ? Array.Empty<byte>() : manifest.RecordIkm.ToByteArray();
        var rawKeys = manifest.Identifiers
            .Where(i => i.Type == ManifestRecord.Types.Identifier.Types.Type.Account)
            .Select(i => i.Raw.ToByteArray())
            .ToList();
        if (rawKeys.Count == 0)
        {
            return null;
        }
        var itemsBytes = await _rest.ReadStorageItemsAsync(auth, rawKeys, ct);
        var items = StorageItems.Parser.ParseFrom(itemsBytes);
        foreach (var item in items.Items)
        {
            var base64Key = Convert.ToBase64String(item.Key.Span);
            var itemKey = StorageCipher.DeriveItemKey(storageKey, recordIkm, item.Key.Span, base64Key);
            byte[] plainRecord;
            try
            {
                plainRecord = StorageCipher.Decrypt(itemKey, item.Value.Span);
            }
            catch
            {
                continue;
            }
            StorageRecord record;
            try
            {
                record = StorageRecord.Parser.ParseFrom(plainRecord);
            }
            catch
            {
                continue;
            }
            if (record.RecordCase == StorageRecord.RecordOneofCase.Account)
            {
                return record.Account;
            }
        }
        return null;
    }
    private static bool MatchesConversation(StorageRecord record, Conversation conv)
    {
        // A contact matches when its resolved id equals either the conversation id or its service
        // id, ignoring case. A contact with no resolvable id never matches.
        if (record.RecordCase == StorageRecord.RecordOneofCase.Contact)
        {
            var serviceId = ResolveServiceId(record.Contact);
            return !string.IsNullOrWhiteSpace(serviceId)
                   && (string.Equals(serviceId, conv.Id, StringComparison.OrdinalIgnoreCase)
                       || string.Equals(serviceId, conv.ServiceId, StringComparison.OrdinalIgnoreCase));
        }
        // A group needs a 32-byte master key. The derived group id is compared with conv.Id, and
        // the derived service id with either field.
        if (record.RecordCase == StorageRecord.RecordOneofCase.GroupV2
            && record.GroupV2.MasterKey.Length == 32)
        {
            var mk = record.GroupV2.MasterKey.ToByteArray();
            var groupId = GroupV2Native.FromMasterKey(mk);
            var serviceId = GroupV2Native.MasterKeyServiceId(mk);
            return string.Equals(groupId, conv.Id, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(serviceId, conv.ServiceId, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(serviceId, conv.Id, StringComparison.OrdinalIgnoreCase);
        }
        // Records of every other kind never match a conversation.
        return false;
    }
    private static void ApplyAttributes(StorageRecord record, Conversation conv, string? nickname = null,
        string? note = null)
    {
        // A contact push copies every conversation flag. The nickname is stored as the given name
        // only, so a local "Ann Lee" goes out as Given "Ann Lee" with no family part.
        if (record.RecordCase == StorageRecord.RecordOneofCase.Contact)
        {
            record.Contact.Archived = conv.IsArchived;
            record.Contact.Blocked = conv.IsBlocked;
            // Negative mute times are clamped to 0 before the unsigned cast, so -1 becomes 0.
            record.Contact.MutedUntilTimestamp = (ulong)Math.Max(0, conv.MutedUntilMs);
            record.Contact.MarkedUnread = conv.IsMarkedUnread;
            // 发出的 ContactRecord 必须把 hidden 一并带上，否则
            // 本地恢复出厂会清掉 hidden。
            record.Contact.Hidden = conv.IsHidden;
            record.Contact.HideStory = conv.HideStory;
            // 陌生人会话带回(同步)到手机端的同一会话，否则手机端仍按请求态显示聊天框 Accept。
            record.Contact.Whitelisted = Core.Util.MessageRequestState.ToWhitelisted(conv.IsMessageRequest);
            record.Contact.Nickname = string.IsNullOrWhiteSpace(nickname)
                ? null
                : new ContactRecord.Types.Name { Given = nickname.Trim() };
            // A blank note becomes the empty string, whereas a blank nickname sets the field to
            // null.
            record.Contact.Note = string.IsNullOrWhiteSpace(note) ? "" : note.Trim();
            return;
        }

        // Group records get no nickname, note, hidden or message-request values here;
        // DontNotifyForMentionsIfMuted is the one flag only groups carry.
        if (record.RecordCase == StorageRecord.RecordOneofCase.GroupV2)
        {
            record.GroupV2.Archived = conv.IsArchived;
            record.GroupV2.Blocked = conv.IsBlocked;
            record.GroupV2.MutedUntilTimestamp = (ulong)Math.Max(0, conv.MutedUntilMs);
            record.GroupV2.MarkedUnread = conv.IsMarkedUnread;
            record.GroupV2.DontNotifyForMentionsIfMuted = conv.DontNotifyForMentionsIfMuted;
            record.GroupV2.HideStory = conv.HideStory;
            return;
        }
    }
    /// <summary>把本地置顶(最多 10 个)镜像进 AccountRecord.pinnedConversations；返回是否有改动。</summary>
    private static bool ApplyPinned(AccountRecord account, Conversation conv)
    {
        // SamePin is used for the lookup, so pins written in binary or E.164 form are still found.
        var existing = account.PinnedConversations.FirstOrDefault(p => SamePin(p, conv));
        if (conv.IsPinned)
        {
            if (existing is not null)
            {
                return false;
            }
            // Entries are removed from the end until fewer than 10 remain, so after the insert the
            // list holds at most 10.
            while (account.PinnedConversations.Count >= 10)
            {
                account.PinnedConversations.RemoveAt(account.PinnedConversations.Count - 1);
            }
            // PinOrder is clamped into range. For example, PinOrder 7 with 3 pins inserts at index
            // 3 (the end), and a negative order inserts at the front.
            var pos = Math.Clamp(conv.PinOrder, 0, account.PinnedConversations.Count);
            account.PinnedConversations.Insert(pos, ToPinned(conv));
            return true;
        }
        // An unpinned conversation removes its entry. One that is pinned neither locally nor
        // remotely gives no change.
        if (existing is not null)
        {
            account.PinnedConversations.Remove(existing);
            return true;
        }
        return false;
    }
    /// <summary>Note to Self 归档/未读标志镜像进账号 NoteToSelf*（本端会话 id 即用户 ACI）。</summary>
    private static bool ApplyNoteToSelf(AccountRecord rec, Conversation conv, AccountCredentials account)
    {
        // Without a known ACI there is no own conversation to match, so nothing changes.
        if (string.IsNullOrWhiteSpace(account.Aci))
        {
            return false;
        }
        if (!string.Equals(conv.Id, account.Aci, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(conv.ServiceId, account.Aci, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Each flag is compared before it is assigned, so the result is true only when a value
        // actually changed.
        var changed = false;
        if (rec.NoteToSelfArchived != conv.IsArchived)
        {
            rec.NoteToSelfArchived = conv.IsArchived;
            changed = true;
        }
        if (rec.NoteToSelfMarkedUnread != conv.IsMarkedUnread)
        {
            rec.NoteToSelfMarkedUnread = conv.IsMarkedUnread;
            changed = true;
        }
        return changed;
    }
    private async Task<Conversation?> ApplyAccountNoteToSelfAsync(AccountRecord rec, CancellationToken ct)
    {
        // The conversation is looked up by the user's own ACI. If it does not exist locally,
        // nothing is created and null is returned.
        var account = _state.Snapshot().Account;
        var aci = account?.Aci;
        if (string.IsNullOrWhiteSpace(aci))
        {
            return null;
        }
        var conv = await _messages.GetConversationAsync(aci, ct);
        if (conv is null)
        {
            return null;
        }
        await _messages.SetConversationArchivedAsync(aci, rec.NoteToSelfArchived, ct);
        await _messages.SetConversationMarkedUnreadAsync(aci, rec.NoteToSelfMarkedUnread, ct);
        // Marking unread while the unread count is zero sets the count to 1 so the flag shows. An
        // existing higher count is left alone.
        if (rec.NoteToSelfMarkedUnread && conv.UnreadCount == 0)
        {
            await _messages.SetConversationUnreadAsync(aci, 1, ct);
        }
        // The conversation is re-read so the returned copy carries the flags just written. If the
        // re-read gives null, the earlier copy is returned.
        return await _messages.GetConversationAsync(aci, ct) ?? conv;
    }
    /// <summary>从远端账号记录把置顶回填本地；返回受影响的样本会话(没变返回 null)。</summary>
    private async Task<Conversation?> ApplyAccountPinsAsync(AccountRecord rec, CancellationToken ct)
    {
        // Remote pins are matched only against the conversations this call returns, with 2000
        // passed as its argument.
        var convs = await _messages.ListConversationsAsync(2000, ct);
        var ids = new List<string>();
        // At most the first 10 remote pins are used, in remote order. Pins with no local
        // conversation are dropped, and a conversation matched twice is kept once.
        foreach (var pin in rec.PinnedConversations.Take(10))
        {
            var conv = convs.FirstOrDefault(c => SamePin(pin, c));
            if (conv is not null && !ids.Exists(id => string.Equals(id, conv.Id, StringComparison.OrdinalIgnoreCase)))
            {
                ids.Add(conv.Id);
            }
        }
        // Order counts as well as membership, so local [A,B] against remote [B,A] still replaces
        // the pins.
        var before = convs.Where(c => c.IsPinned).OrderBy(c => c.PinOrder).Select(c => c.Id).ToList();
        var unchanged = before.Count == ids.Count
                        && before.Zip(ids, (a, b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
                            .All(x => x);
        if (unchanged)
        {
            return null;
        }
        await _messages.ReplacePinnedConversationsAsync(ids, ct);
        Conversation? last = null;
        // Both newly pinned and previously pinned ids are re-read, so the returned conversation is
        // one whose pin state may have changed. The last id that reads back non-null wins.
        foreach (var id in ids.Concat(before).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            last = await _messages.GetConversationAsync(id, ct) ?? last;
        }
        Log($"pins inbound wanted={ids.Count} changed=true");
        return last;
    }
    /// <summary>本地会话 vs 账号里的一条置顶。官方按 serviceId 匹配，fork 的 serviceId 常为空，
    /// 所以这里用群 master key / UUID 字节 / PNI 互相比对，不能只信 serviceId。</summary>
    private static bool SamePin(AccountRecord.Types.PinnedConversation pin, Conversation conv)
    {
        // Group pins are compared by master key bytes, parsed from ServiceId first and then Id. A
        // group conversation never matches a contact pin.
        if (conv.IsGroup)
        {
            if (pin.GroupMasterKey.Length != 32)
            {
                return false;
            }
            byte[] key;
            if (!GroupV2Native.TryParseMasterKey(conv.ServiceId, out key)
                && !GroupV2Native.TryParseMasterKey(conv.Id, out key))
            {
                return false;
            }
            return pin.GroupMasterKey.Span.SequenceEqual(key);
        }
        // A contact pin is compared against the service id, or the conversation id when there is
        // none. It is tried first as text, then as binary, then as E.164.
        var serviceId = conv.ServiceId ?? conv.Id;
        var contact = pin.Contact;
        if (contact is null)
        {
            return false;
        }
        if (!string.IsNullOrWhiteSpace(contact.ServiceId)
            && string.Equals(contact.ServiceId, serviceId, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // 官方 Android 写的是 17 字节带前缀(原生 pinned_conversation_record 已校验) → 去前缀后
        // 再按 16 字节 UUID 转成文本形态比对。否则官方管理的置顶永远匹配不上。
        var bin = contact.ServiceIdBinary;
        // A 17-byte value has its first byte dropped and the remaining 16 bytes are compared as a
        // UUID string, ignoring case. A binary value of 16 or 17 bytes decides the match alone;
        // E.164 is then not checked.
        if (bin.Length is 16 or 17)
        {
            var span = bin.Span;
            if (span.Length == 17)
            {
                span = span.Slice(1);
            }
            return string.Equals(Core.Compat.GuidCompat.FromBytes(span, bigEndian: true).ToString(),
                serviceId, StringComparison.OrdinalIgnoreCase);
        }
        // E.164 is the last resort and is compared as a plain string.
        return !string.IsNullOrWhiteSpace(contact.E164)
               && string.Equals(contact.E164, serviceId, StringComparison.OrdinalIgnoreCase);
    }
    private static AccountRecord.Types.PinnedConversation ToPinned(Conversation conv)
    {
        // A group whose master key cannot be parsed from either field falls through and is written
        // as a contact pin.
        if (conv.IsGroup
            && (GroupV2Native.TryParseMasterKey(conv.ServiceId, out var key)
                || GroupV2Native.TryParseMasterKey(conv.Id, out key)))
        {
            return new AccountRecord.Types.PinnedConversation { GroupMasterKey = ByteString.CopyFrom(key) };
        }
        var serviceId = conv.ServiceId ?? conv.Id ?? "";
        var c = new AccountRecord.Types.PinnedConversation.Types.Contact();
        // The "PNI:" prefix is stripped only for parsing. ServiceId keeps the full text, while
        // ServiceIdBinary holds just the 16 big-endian UUID bytes. Anything that is not a GUID,
        // such as a phone number, goes into E164 instead.
        if (Guid.TryParse(serviceId.StartsWith("PNI:", StringComparison.OrdinalIgnoreCase)
                ? serviceId[4..] : serviceId, out var guid))
        {
            c.ServiceId = serviceId;
            var bytes = new byte[16];
            guid.TryWriteBytes(bytes, bigEndian: true, out _);
            c.ServiceIdBinary = ByteString.CopyFrom(bytes);
        }
        else
        {
            c.E164 = serviceId;
        }
        return new AccountRecord.Types.PinnedConversation { Contact = c };
    }
    /// <summary>
    /// This is the reverse of the decrypt path: it derives the key the same way from the raw id and
    /// its Base64 text, so items written here decrypt in the sync loop. Reusing rawKey makes the
    /// write replace the item with that id.
    /// </summary>
    private static StorageItem EncryptItem(
        byte[] storageKey,
        byte[] recordIkm,
        ByteString rawKey,
        StorageRecord record)
    {
        var base64Key = Convert.ToBase64String(rawKey.Span);
        var itemKey = StorageCipher.DeriveItemKey(storageKey, recordIkm, rawKey.Span, base64Key);
        return new StorageItem
        {
            Key = rawKey,
            Value = ByteString.CopyFrom(
                StorageCipher.Encrypt(itemKey, record.ToByteArray())),
        };
    }

    private async Task ApplyStoryDistributionListRecordAsync(
        StoryDistributionListRecord record,
        CancellationToken ct)
    {
        // Records that cannot be converted into a local list are skipped without logging.
        var list = Core.Util.StorySend.TryFromStorage(record);
        if (list is null)
        {
            return;
        }
        await _messages.UpsertStoryDistributionListAsync(list, ct);
    }

    private async Task ApplyCallLinkRecordAsync(CallLinkRecord record, CancellationToken ct)
    {
        // A root key of any length other than 16 is passed as null, and an empty admin passkey as
        // null. A null result from TryCreate skips the record.
        var incoming = Core.Util.CallLinkStorage.TryCreate(
            record.RootKey.Length == 16 ? record.RootKey.ToByteArray() : null,
            record.AdminPasskey.Length == 0 ? null : record.AdminPasskey.ToByteArray(),
            (long)record.DeletedAtTimestampMs);
        if (incoming is null)
        {
            return;
        }
        // The incoming record is merged with the local row found by root key, so local data
        // survives when the remote record lacks it. The merged row is then upserted.
        var existing = await _messages.GetCallLinkByRootKeyAsync(incoming.RootKey, ct);
        await _messages.UpsertCallLinkAsync(Core.Util.CallLinkStorage.Merge(existing, incoming), ct);
    }

    private static StorageRecord ToCallLinkStorageRecord(CallLinkRow row)
    {
        var link = new CallLinkRecord
        {
            RootKey = ByteString.CopyFrom(row.RootKey),
        };
        // A deletion time takes precedence: a deleted link carries no admin passkey. For example,
        // DeletedAtMs 5000 with a passkey writes only the root key and the timestamp.
        if (row.DeletedAtMs != 0)
        {
            link.DeletedAtTimestampMs = (ulong)row.DeletedAtMs;
        }
        else if (row.AdminPasskey is { Length: > 0 } passkey)
        {
            link.AdminPasskey = ByteString.CopyFrom(row.AdminPasskey!);
        }
        return new StorageRecord { CallLink = link };
    }

    private static bool CallLinkRecordsEqual(CallLinkRecord? left, CallLinkRecord? right)
    {
        // Two nulls count as equal; exactly one null does not.
        if (left is null || right is null)
        {
            return left is null && right is null;
        }
        if (left.DeletedAtTimestampMs != right.DeletedAtTimestampMs)
        {
            return false;
        }
        if (!left.RootKey.Span.SequenceEqual(right.RootKey.Span))
        {
            return false;
        }
        return left.AdminPasskey.Span.SequenceEqual(right.AdminPasskey.Span);
    }
    /// <summary>
    /// Log swallows every error, so an unwritable log cannot break a sync or a push. Timestamps use
    /// local time.
    /// </summary>
    private void Log(string line)
    {
        try
        {
            File.AppendAllText(_logPath, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch
        {
            // ignore
        }
    }
    private async Task<Conversation?> UpsertContactRecordAsync(
        ContactRecord contact,
        long now,
        CancellationToken ct)
    {
        // Hidden contacts are not imported. They return null, so the sync does not count them.
        if (contact.Hidden)
        {
            return null;
        }
        // A record without any usable identifier is skipped.
        var serviceId = ResolveServiceId(contact);
        if (string.IsNullOrWhiteSpace(serviceId))
        {
            return null;
        }
        var title = BuildTitle(contact, serviceId);
        // The profile name falls back to the built title, so the stored contact always has a
        // display name.
        var profile = ReadProfileName(contact) ?? title;
        await _messages.UpsertContactAsync(
            new SignalCpf.Storage.ContactRecord
            {
                ServiceId = serviceId,
                Number = string.IsNullOrWhiteSpace(contact.E164) ? null : contact.E164,
                ProfileName = profile,
                ProfileKey = contact.ProfileKey.Length == 0 ? null : contact.ProfileKey.ToByteArray(),
            },
            ct);
        // Nickname, note and username are written even when blank, as null, which clears any
        // previous local values.
        await _messages.SetContactNicknameAsync(serviceId, ReadNickname(contact), ct);
        await _messages.SetContactNoteAsync(serviceId, string.IsNullOrWhiteSpace(contact.Note) ? null : contact.Note.Trim(), ct);
        await _messages.SetContactUsernameAsync(serviceId,
            string.IsNullOrWhiteSpace(contact.Username) ? null : contact.Username.Trim(), ct);
        var own = _state.Snapshot().Account?.Aci;
        // The user's own contact is titled "Note to Self" whatever names the record carries.
        var displayTitle = !string.IsNullOrWhiteSpace(own) && string.Equals(own, serviceId, StringComparison.OrdinalIgnoreCase)
            ? "Note to Self"
            : title;
        var existing = await _messages.GetConversationAsync(serviceId, ct);
        if (existing is null)
        {
            // A new conversation uses the service id as both its conversation id and its service
            // id. It starts with an unread count of 1 when marked unread, otherwise 0.
            var conv = new Conversation(
                serviceId,
                serviceId,
                displayTitle,
                string.IsNullOrWhiteSpace(contact.Username) ? null : "@" + contact.Username.TrimStart('@'),
                now,
                contact.MarkedUnread ? 1 : 0,
                false,
                false,
                null,
                0,
                null,
                contact.Archived,
                (long)contact.MutedUntilTimestamp,
                contact.Blocked,
                Core.Util.MessageRequestState.FromWhitelisted(contact.Whitelisted),
                contact.MarkedUnread,
                false,
                contact.Hidden,
                null,
                0,
                null,
                contact.HideStory);
            await _messages.UpsertConversationAsync(conv, ct);
            return conv;
        }
        // An existing conversation keeps its identity. Only its flags change, and its title too if
        // it differs.
        await ApplyAttributesAsync(
            existing.Id,
            contact.Archived,
            (long)contact.MutedUntilTimestamp,
            contact.Blocked,
            contact.MarkedUnread,
            ct,
            hidden: contact.Hidden,
            hideStory: contact.HideStory,
            messageRequest: Core.Util.MessageRequestState.FromWhitelisted(contact.Whitelisted));
        // The ordinal comparison means a change in letter case alone also updates the title.
        if (!string.Equals(existing.Title, displayTitle, StringComparison.Ordinal))
        {
            await _messages.UpsertConversationAsync(existing with { Title = displayTitle }, ct);
        }
        // The conversation is re-read so callers get the state after all the setters above.
        return await _messages.GetConversationAsync(existing.Id, ct) ?? existing;
    }
    private async Task<Conversation?> UpsertGroupV2RecordAsync(
        GroupV2Record group,
        long now,
        CancellationToken ct)
    {
        // Group records without a 32-byte master key are skipped.
        if (group.MasterKey.Length != 32)
        {
            return null;
        }
        var masterKey = group.MasterKey.ToByteArray();
        // Local group conversations are keyed by the id derived from the master key, so the same
        // group always maps to one conversation here.
        var id = GroupV2Native.FromMasterKey(masterKey);
        var serviceId = GroupV2Native.MasterKeyServiceId(masterKey);
        var existing = await _messages.GetConversationAsync(id, ct);
        if (existing is null)
        {
            // A new group gets a fixed placeholder title and is never a message request.
            var conv = new Conversation(
                id,
                serviceId,
                "群组",
                null,
                now,
                group.MarkedUnread ? 1 : 0,
                true,
                false,
                null,
                0,
                null,
                group.Archived,
                (long)group.MutedUntilTimestamp,
                group.Blocked,
                IsMessageRequest: false,
                group.MarkedUnread,
                group.DontNotifyForMentionsIfMuted,
                false,
                null,
                0,
                null,
                group.HideStory);
            await _messages.UpsertConversationAsync(conv, ct);
            return conv;
        }
        // A group row with a blank service id gets the derived one and IsGroup set before its
        // flags are applied.
        if (string.IsNullOrWhiteSpace(existing.ServiceId))
        {
            await _messages.UpsertConversationAsync(
                existing with { ServiceId = serviceId, IsGroup = true },
                ct);
        }
        await ApplyAttributesAsync(
            existing.Id,
            group.Archived,
            (long)group.MutedUntilTimestamp,
            group.Blocked,
            group.MarkedUnread,
            ct,
            dontNotifyForMentionsIfMuted: group.DontNotifyForMentionsIfMuted,
            hideStory: group.HideStory);
        return await _messages.GetConversationAsync(existing.Id, ct) ?? existing;
    }
    private async Task ApplyAttributesAsync(
        string conversationId,
        bool archived,
        long mutedUntilMs,
        bool blocked,
        bool markedUnread,
        CancellationToken ct,
        bool? dontNotifyForMentionsIfMuted = null,
        bool? hidden = null,
        bool? hideStory = null,
        bool messageRequest = false)
    {
        // Archived, muted, blocked, message-request and marked-unread are written on every call.
        // messageRequest defaults to false, so group calls always clear it.
        await _messages.SetConversationArchivedAsync(conversationId, archived, ct);
        await _messages.SetConversationMutedUntilAsync(conversationId, mutedUntilMs, ct);
        await _messages.SetConversationBlockedAsync(conversationId, blocked, ct);
        await _messages.SetConversationMessageRequestAsync(conversationId, messageRequest, ct);
        await _messages.SetConversationMarkedUnreadAsync(conversationId, markedUnread, ct);
        // Optional flags are written only when a value is passed. Contact calls do not pass the
        // mentions flag, so it stays as stored.
        if (dontNotifyForMentionsIfMuted is { } mentions)
        {
            await _messages.SetConversationDontNotifyMentionsAsync(conversationId, mentions, ct);
        }
        if (hidden is { } isHidden)
        {
            await _messages.SetConversationHiddenAsync(conversationId, isHidden, ct);
        }
        if (hideStory is { } isHideStory)
        {
            await _messages.SetConversationHideStoryAsync(conversationId, isHideStory, ct);
        }
        // As with Note to Self, marking unread with a zero unread count raises the count to 1.
        if (markedUnread)
        {
            var current = await _messages.GetConversationAsync(conversationId, ct);
            if (current is not null && current.UnreadCount == 0)
            {
                await _messages.SetConversationUnreadAsync(conversationId, 1, ct);
            }
        }
    }
    private static string? ResolveServiceId(ContactRecord contact)
    {
        // Resolution order is ACI text, then 16-byte binary ACI, then E.164 trimmed, then PNI. A
        // record carrying only a PNI therefore resolves to "PNI:" followed by the lowercase UUID.
        if (!string.IsNullOrWhiteSpace(contact.Aci))
        {
            return NormalizeUuid(contact.Aci);
        }
        if (contact.AciBinary.Length == 16)
        {
            return Core.Compat.GuidCompat.FromBytes(contact.AciBinary.Span, bigEndian: true).ToString().ToLowerInvariant();
        }
        if (!string.IsNullOrWhiteSpace(contact.E164))
        {
            return contact.E164.Trim();
        }
        if (!string.IsNullOrWhiteSpace(contact.Pni))
        {
            return "PNI:" + NormalizeUuid(contact.Pni);
        }
        return null;
    }
    private static string BuildTitle(ContactRecord contact, string fallback)
    {
        // Note 昵称优先；其次 Signal Profile 名；最后 @username / E164 / fallback。
        return ReadNickname(contact)
            ?? ReadProfileName(contact)
            ?? FirstNonEmpty(
                string.IsNullOrWhiteSpace(contact.Username) ? null : "@" + contact.Username.TrimStart('@'),
                contact.E164,
                fallback)
            ?? fallback;
    }
    private static string? ReadNickname(ContactRecord contact)
    {
        // The nickname joins its given and family parts and is null when both are blank.
        return JoinName(contact.Nickname?.Given, contact.Nickname?.Family);
    }
    private static string? ReadProfileName(ContactRecord contact)
    {
        // Tried in order: the system nickname, the system given and family name, then the profile
        // given and family name.
        return FirstNonEmpty(
            contact.SystemNickname,
            JoinName(contact.SystemGivenName, contact.SystemFamilyName),
            JoinName(contact.GivenName, contact.FamilyName));
    }
    private static string? JoinName(string? given, string? family)
    {
        // Example: given " Ann " with family "Lee" gives "Ann Lee". With only family "Lee" it
        // gives "Lee", and with both blank it gives null.
        var g = string.IsNullOrWhiteSpace(given) ? null : given.Trim();
        var f = string.IsNullOrWhiteSpace(family) ? null : family.Trim();
        if (g is not null && f is not null)
        {
            return g + " " + f;
        }
        return g ?? f;
    }
    /// <summary>
    /// Returns the first non-blank value, trimmed, or null when all values are blank.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }
        return null;
    }
    /// <summary>
    /// Parsing and reformatting make variants such as braces or upper case compare equal; for
    /// example "{ABCDEF00-...}" yields the plain lowercase dashed form. Text that is not a GUID is
    /// only trimmed and lowercased.
    /// </summary>
    private static string NormalizeUuid(string value)
    {
        var trimmed = value.Trim();
        if (!Guid.TryParse(trimmed, out var guid))
        {
            return trimmed.ToLowerInvariant();
        }
        return guid.ToString().ToLowerInvariant();
    }
}
