/*
 * Refreshes one group conversation from the server. After a per-conversation throttle, it derives
 * the group secret and public params from the stored master key. It turns the account's received
 * auth credential into a presentation and uses that as basic auth. A parsed snapshot is applied
 * and ends the call; otherwise change logs are applied from the locally stored revision. Missing
 * inputs end the refresh early without throwing.
 */
using SignalCpf.Core.Options;
using SignalCpf.LibSignal.Native;
using SignalCpf.Net.Http;

namespace SignalCpf.Client.Handlers;

internal sealed partial class GroupV2SyncHandler
{
    /// <summary>
    /// 拉一个群的当前状态：群认证 presentation → <c>GET /v1/groups/</c> 的快照；
    /// 拿不到快照时从本地版本起读 /v1/groups/logs/。不 force 时 10 分钟内只拉一次。
    /// </summary>
    public async Task RefreshAsync(string conversationId, bool force, CancellationToken ct = default)
    {
        if (!CanRefresh() || string.IsNullOrWhiteSpace(conversationId)) return;
        lock (_gate)
        {
            if (!force && _lastFetch.TryGetValue(conversationId, out var at) && DateTimeOffset.UtcNow - at < GroupThrottle)
                return;
            // The time is stored before any network work, so a refresh that fails later still
            // blocks non-forced calls for the throttle window. The lock makes the check and the
            // store atomic across concurrent callers.
            _lastFetch[conversationId] = DateTimeOffset.UtcNow;
        }

        var conv = await _messages.GetConversationAsync(conversationId, ct);
        if (conv is null || !TryMasterKey(conv, out var masterKey)) return;
        var (account, _) = _state.Snapshot();
        // Both ACI and PNI are needed to look up the received credential below.
        if (account is null || string.IsNullOrWhiteSpace(account.Aci) || string.IsNullOrWhiteSpace(account.Pni))
            return;
        var secret = GroupV2Native.TryGetSecretParams(masterKey);
        var publicParams = GroupV2Native.TryGetPublicParams(masterKey);
        if (secret is null || publicParams is null) return;

        var received = await GetReceivedCredentialAsync(account.Aci, account.Pni, ct);
        if (received is not { Length: > 0 })
        {
            Log($"no auth credential for {conversationId}");
            return;
        }
        var presentation = GroupV2AuthNative.TryCreatePresentation(
            _rest.Options.Profile == SignalServerProfile.Staging, secret, received);
        if (presentation is not { Length: > 0 }) return;
        // The same basic-auth value serves the snapshot fetch and the log fallback.
        var basicAuth = GroupV2AuthNative.FormatStorageBasicAuth(publicParams, presentation);

        try
        {
            // A null parse result and a SignalApiException both fall through to the log path.
            // Other exception types propagate to the caller.
            var group = TryParseGroup(await _rest.GetGroupV2Async(basicAuth, ct), out var endorsements);
            if (group is not null)
            {
                await ApplySnapshotAsync(conv, account.Aci, secret, group, endorsements, ct);
                return;
            }
        }
        catch (SignalApiException ex)
        {
            Log($"group fetch fail {conversationId}: {ex.Message}");
        }

        // Logs are requested from the revision already stored locally, so only the missing changes
        // are applied.
        var from = await _messages.GetGroupRevisionAsync(conversationId, ct);
        if (!await TryApplyLogsAsync(conv, account.Aci, secret, basicAuth, from, ct))
            Log($"logs not applied {conversationId} from={from}");
    }
}
