using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using SignalCpf.Core.Models;
using SignalCpf.Core.Options;

namespace SignalCpf.Core.Util;

/// <summary>
/// SFU endpoint discovery for group calls (mirrors RingRTC <c>endpoints::sfu_url</c>).
/// </summary>
public static class CallingSfu
{
    public const string OfficialUrl = "https://sfu.voip.signal.org";
    public const string StagingUrl = "https://sfu.staging.voip.signal.org";

    /// <summary>
    /// Only reads use these options. Serialize calls use the defaults, and the JsonPropertyName
    /// attributes set the outgoing names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Other profiles have no SFU, and callers get null.
    /// </summary>
    public static string? UrlFor(SignalServerProfile profile) => profile switch
    {
        SignalServerProfile.Official => OfficialUrl,
        SignalServerProfile.Staging => StagingUrl,
        _ => null
    };

    /// <summary>GET peek URL: <c>{sfu}/v2/conference/participants</c> (RingRTC client.rs).</summary>
    public static string ParticipantsUrl(string sfuUrl) =>
        $"{sfuUrl.TrimEnd('/')}/v2/conference/participants";

    // ----------------------------------------------------------------
    // Call links  (RingRTC rust/device/sfu/src/endpoints.rs CALL_LINK_REQUEST,
    //              rust/device/src/group_call.rs read_call_link)
    // ----------------------------------------------------------------

    /// <summary>Base endpoint for call-link metadata: GET/PUT/DELETE <c>{sfu}/v1/call-link</c>.</summary>
    public static string CallLinkEndpoint(string sfuUrl) =>
        $"{sfuUrl.TrimEnd('/')}/v1/call-link";

    /// <summary>
    /// Auth header for GET/PUT/DELETE on a call link: a scheme prefix followed by the base64
    /// of the presentation bytes. Empty presentation yields an empty header.
    /// </summary>
    public static string AuthorizationFromCallLinkPresentation(ReadOnlySpan<byte> presentation)
    {
        if (presentation.IsEmpty) return "";
        // The "auth." prefix marks an ordinary presentation. Create uses "create." instead, so the
        // two are not interchangeable.
        return "Bearer auth." + Convert.ToBase64String(presentation.ToArray());
    }

    /// <summary>Auth header for the call-link <em>create</em> PUT (RingRTC <c>create-bearer</c>).</summary>
    public static string AuthorizationFromCallLinkCreatePresentation(ReadOnlySpan<byte> presentation)
    {
        if (presentation.IsEmpty) return "";
        return "Bearer create." + Convert.ToBase64String(presentation.ToArray());
    }

    /// <summary>Lowercase hex of the call-link room id (its 32 group-identifier bytes).</summary>
    public static string RoomIdHex(ReadOnlySpan<byte> groupIdentifier) =>
        Convert.ToHexString(groupIdentifier).ToLowerInvariant();

    /// <summary>
    /// Basic auth header for a non-call-link group membership credential: <c>{uuid}:{token}</c>
    /// is base64-encoded. The UUID is the part of the token before the first <c>:</c>, or the
    /// whole token if it has no separator.
    /// </summary>
    public static string? AuthorizationFromMembershipToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        var sep = token.IndexOf(':');
        // The UUID is repeated before the full token. Example: token "u1:abc" gives "u1:u1:abc",
        // base64-encoded.
        var uuid = sep < 0 ? token : token[..sep];
        // A token starting with ':' has an empty UUID and is rejected.
        if (string.IsNullOrWhiteSpace(uuid)) return null;
        var inner = uuid + ":" + token;
        return "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(inner));
    }

    /// <summary>
    /// Parse a <c>GET /v2/conference/participants</c> response into a peek snapshot. A 404 means
    /// the conference has not been created yet — that is an empty call, not an error (RingRTC
    /// <c>PeekInfo</c>). Any other failure also yields an empty snapshot.
    /// </summary>
    public static GroupCallPeekInfo ParseParticipantsResponse(int statusCode, string? json)
    {
        if (statusCode == 404)
            return new GroupCallPeekInfo(null, 0, 0, null, null, null, null, null, 0);
        // Errors and empty bodies give the same empty snapshot as 404, so callers cannot tell a
        // failure from an empty call.
        if (statusCode is < 200 or >= 300 || string.IsNullOrWhiteSpace(json))
            return new GroupCallPeekInfo(null, 0, 0, null, null, null, null, null, 0);

        PeekDto? dto;
        try { dto = JsonSerializer.Deserialize<PeekDto>(json, JsonOpts); }
        catch (JsonException) { return new GroupCallPeekInfo(null, 0, 0, null, null, null, null, null, 0); }
        if (dto is null) return new GroupCallPeekInfo(null, 0, 0, null, null, null, null, null, 0);

        var participants = dto.Participants ?? [];
        var pending = dto.PendingClients ?? [];
        // Counts users, not devices. Example: three devices where two share an opaque id gives 2.
        var distinctIds = participants
            .Select(p => p.OpaqueUserId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .Count();
        // If no device has an opaque id, fall back to the raw device count.
        var count = distinctIds > 0 ? distinctIds : participants.Count;

        // The pending count includes entries with demux id 0, but the row lists drop them, so the
        // count can exceed the row count.
        return new GroupCallPeekInfo(
            dto.ConferenceId,
            count,
            pending.Count,
            pending
                .Where(p => p.DemuxId != 0)
                .Select(p => new CallLinkPendingJoiner(p.DemuxId, PendingLabel(p.DemuxId, p.OpaqueUserId)))
                .ToArray(),
            participants
                .Where(p => p.DemuxId != 0)
                .Select(p => new CallLinkPendingJoiner(p.DemuxId, PendingLabel(p.DemuxId, p.OpaqueUserId)))
                .ToArray(),
            null,
            null,
            null,
            0);
    }

    /// <summary>
    /// Row label for a call-link roster entry: the last 8 characters of the trimmed opaque user id,
    /// or <c>#</c> followed by the demux id when there is no opaque user id.
    /// </summary>
    public static string PendingLabel(uint demuxId, string? opaqueUserId)
    {
        if (string.IsNullOrWhiteSpace(opaqueUserId))
            return "#" + demuxId.ToString(CultureInfo.InvariantCulture);
        var trimmed = opaqueUserId.Trim();
        // Example: "abcdef0123456789" shows as "23456789".
        if (trimmed.Length > 8) return trimmed[^8..];
        return trimmed;
    }

    /// <summary>
    /// Parse a call-link <c>GET /v1/call-link</c> response. A 404 means the SFU does not know the
    /// link; a successful status with an empty body is a found link without metadata; other
    /// failures and unparseable bodies yield <c>null</c>.
    /// </summary>
    public static CallLinkPeekInfo? ParseCallLinkResponse(int statusCode, string? json)
    {
        if (statusCode == 404)
            return new CallLinkPeekInfo(false, false, 0, null, null, null, 0, null);
        if (statusCode is < 200 or >= 300) return null;
        if (string.IsNullOrWhiteSpace(json))
            return new CallLinkPeekInfo(true, false, 0, null, null, null, 0, null);

        CallLinkDto? dto;
        try { dto = JsonSerializer.Deserialize<CallLinkDto>(json, JsonOpts); }
        catch (JsonException) { return null; }
        if (dto is null) return null;

        // Name is still the encrypted base64 field. Decrypt it with
        // CallLinkNameCipher.TryDecryptFromBase64 and the root key. An expiration of 0 stays 0,
        // which IsExpired treats as never expired.
        return new CallLinkPeekInfo(
            true,
            dto.Revoked,
            0,
            dto.Name,
            string.IsNullOrWhiteSpace(dto.Restrictions) ? null : dto.Restrictions,
            null,  // the call-link name endpoint doesn't report a roster
            dto.Expiration == 0 ? 0 : (long)dto.Expiration,
            null);
    }

    /// <summary>Build the JSON body for a call-link <em>update</em> PUT (RingRTC <c>update_name</c>).</summary>
    public static string BuildUpdateRequestJson(
        ReadOnlySpan<byte> adminPasskey,
        ReadOnlySpan<byte> encryptedName,
        bool requireAdminApproval)
    {
        // An empty encrypted name is sent as "", the same wire form Encrypt gives for no name.
        var body = new CallLinkUpdateDto
        {
            AdminPasskey = Convert.ToBase64String(adminPasskey.ToArray()),
            Name = encryptedName.Length == 0 ? "" : Convert.ToBase64String(encryptedName.ToArray()),
            Restrictions = CallLinkNameCipher.RestrictionsWire(requireAdminApproval)
        };
        return JsonSerializer.Serialize(body);
    }

    /// <summary>Build the JSON body for a call-link <em>delete</em> DELETE (RingRTC <c>delete_call_link</c>).</summary>
    public static string BuildDeleteRequestJson(ReadOnlySpan<byte> adminPasskey)
    {
        var body = new CallLinkDeleteDto { AdminPasskey = Convert.ToBase64String(adminPasskey.ToArray()) };
        return JsonSerializer.Serialize(body);
    }

    /// <summary>RingRTC treats 404 on delete as already-gone success.</summary>
    public static bool IsCallLinkDeleteSuccess(int statusCode) =>
        statusCode is >= 200 and < 300 or 404;

    /// <summary>
    /// Build the JSON body for <c>POST /v1/conference/join</c>
    /// (<c>rust/device/sfu/src/endpoints.rs</c>). The admin passkey is omitted when empty.
    /// </summary>
    public static string BuildJoinRequestJson(
        string iceUfrag, string icePwd, ReadOnlySpan<byte> dhePublicKey,
        ReadOnlySpan<byte> hkdfExtraInfo = default,
        bool requiresSvc = false,
        ReadOnlySpan<byte> adminPasskey = default)
    {
        // The DHE key and extra info go out as lowercase hex, but the admin passkey as base64.
        // Empty extra info is still sent as "", while an empty passkey drops the field.
        var body = new JoinRequestDto
        {
            IceUfrag = iceUfrag,
            IcePwd = icePwd,
            DhePublicKey = Convert.ToHexString(dhePublicKey.ToArray()).ToLowerInvariant(),
            HkdfExtraInfo = hkdfExtraInfo.Length == 0
                ? ""
                : Convert.ToHexString(hkdfExtraInfo.ToArray()).ToLowerInvariant(),
            RequiresSvc = requiresSvc,
            AdminPasskey = adminPasskey.Length == 0 ? null : Convert.ToBase64String(adminPasskey.ToArray())
        };
        return JsonSerializer.Serialize(body);
    }

    private sealed class JoinRequestDto
    {
        [JsonPropertyName("iceUfrag")] public string IceUfrag { get; set; } = "";
        [JsonPropertyName("icePwd")] public string IcePwd { get; set; } = "";
        [JsonPropertyName("dhePublicKey")] public string DhePublicKey { get; set; } = "";
        [JsonPropertyName("hkdfExtraInfo")] public string HkdfExtraInfo { get; set; } = "";
        [JsonPropertyName("requiresSvc")] public bool RequiresSvc { get; set; }
        /// <summary>
        /// WhenWritingNull leaves the key out entirely instead of writing null.
        /// </summary>
        [JsonPropertyName("adminPasskey"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? AdminPasskey { get; set; }
    }

    /// <summary>
    /// Parse a <c>POST /v1/conference/join</c> response (RingRTC <c>JoinResponse</c>).
    /// The server's DHE public key must be 32 bytes of hex.
    /// </summary>
    public static GroupCallJoinInfo? ParseJoinResponse(int statusCode, string? json)
    {
        if (statusCode is < 200 or >= 300) return null;
        if (string.IsNullOrWhiteSpace(json)) return null;

        JoinResponseDto? dto;
        try { dto = JsonSerializer.Deserialize<JoinResponseDto>(json, JsonOpts); }
        catch (JsonException) { return null; }
        // ICE credentials and the server key are all required. Any missing field rejects the whole
        // response.
        if (dto is null || string.IsNullOrWhiteSpace(dto.IceUfrag) ||
            string.IsNullOrWhiteSpace(dto.IcePwd) || string.IsNullOrWhiteSpace(dto.DhePublicKey))
            return null;

        byte[] serverDhePublicKey;
        // Surrounding whitespace is trimmed before the hex is decoded.
        try { serverDhePublicKey = Convert.FromHexString(dto.DhePublicKey.Trim()); }
        catch (FormatException) { return null; }
        if (serverDhePublicKey.Length != 32) return null;

        var endpoints = new List<System.Net.IPEndPoint>();
        if (dto.UdpAddresses is not null)
        {
            foreach (var item in dto.UdpAddresses)
            {
                // Addresses that fail to parse are skipped, not fatal, so the endpoint list may be
                // empty.
                if (TryParseUdpAddress(item, out var ep) && ep is not null)
                    endpoints.Add(ep);
            }
        }

        // A missing clientStatus becomes "" so the result never holds null there.
        return new GroupCallJoinInfo(
            dto.DemuxId, dto.IceUfrag, dto.IcePwd, serverDhePublicKey, endpoints,
            dto.ConferenceId,
            dto.ClientStatus ?? "");
    }

    /// <summary>SFU may send <c>{ip, port}</c> (or <c>{address, port}</c>) or a <c>"host:port"</c> string.</summary>
    internal static bool TryParseUdpAddress(JsonElement item, out System.Net.IPEndPoint? endpoint)
    {
        endpoint = null;
        switch (item.ValueKind)
        {
            case JsonValueKind.Object:
            {
                // "ip" wins over "address" when both are present.
                var addr = item.TryGetProperty("ip", out var ipEl) ? ipEl.GetString()
                    : item.TryGetProperty("address", out var addrEl) ? addrEl.GetString()
                    : null;
                // A port that fails to parse, or is fractional, stays 0 and is rejected below.
                int port = 0;
                if (item.TryGetProperty("port", out var portEl))
                {
                    if (portEl.ValueKind == JsonValueKind.Number)
                        portEl.TryGetInt32(out port);
                    else if (portEl.ValueKind == JsonValueKind.String)
                        int.TryParse(portEl.GetString(), out port);
                }
                if (string.IsNullOrWhiteSpace(addr) || port <= 0 || port > 65_535)
                    return false;
                // Only IPv4 addresses are accepted.
                if (!System.Net.IPAddress.TryParse(addr, out var ip) ||
                    ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    return false;
                endpoint = new System.Net.IPEndPoint(ip, port);
                return true;
            }
            case JsonValueKind.String:
                return TryParseHostPort(item.GetString(), out endpoint);
            default:
                return false;
        }
    }

    /// <summary>Parse <c>"203.0.113.28:12347"</c> (host:port string form).</summary>
    private static bool TryParseHostPort(string? raw, out System.Net.IPEndPoint? endpoint)
    {
        endpoint = null;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        // colon <= 0 rejects an empty host, and a trailing colon rejects an empty port.
        var colon = raw.LastIndexOf(':');
        if (colon <= 0 || colon == raw.Length - 1) return false;
        var host = raw[..colon];
        if (host.StartsWith('[') && host.EndsWith(']')) return false; // IPv6 not routable on v4 sockets here
        // Unbracketed IPv6 text also ends here, because it parses as IPv6 and fails the family
        // check.
        if (!System.Net.IPAddress.TryParse(host, out var ip) ||
            ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            return false;
        if (!int.TryParse(raw[(colon + 1)..], out var port) || port <= 0 || port > 65_535)
            return false;
        endpoint = new System.Net.IPEndPoint(ip, port);
        return true;
    }

    private sealed class JoinResponseDto
    {
        /// <summary>
        /// A missing demuxId reads as 0.
        /// </summary>
        [JsonPropertyName("demuxId")] public uint DemuxId { get; set; }
        [JsonPropertyName("iceUfrag")] public string? IceUfrag { get; set; }
        [JsonPropertyName("icePwd")] public string? IcePwd { get; set; }
        [JsonPropertyName("dhePublicKey")] public string? DhePublicKey { get; set; }
        [JsonPropertyName("udpAddresses")] public List<JsonElement>? UdpAddresses { get; set; }
        [JsonPropertyName("conferenceId")] public string? ConferenceId { get; set; }
        [JsonPropertyName("clientStatus")] public string? ClientStatus { get; set; }
    }

    /// <summary>Body of the call-link <em>create</em> PUT (RingRTC <c>create_call_link</c>).</summary>
    private sealed class CallLinkCreateDto
    {
        [JsonPropertyName("adminPasskey")] public string AdminPasskey { get; set; } = "";
        [JsonPropertyName("restrictions")] public string Restrictions { get; set; } = "";
        [JsonPropertyName("zkparams")] public string Zkparams { get; set; } = "";
    }

    /// <summary>Build the JSON body for the call-link <em>create</em> PUT (RingRTC <c>create_call_link</c>).</summary>
    public static string BuildCreateRequestJson(ReadOnlySpan<byte> adminPasskey, ReadOnlySpan<byte> zkparams)
    {
        // Create always asks for admin approval. Only the update body can set "none".
        var body = new CallLinkCreateDto
        {
            AdminPasskey = Convert.ToBase64String(adminPasskey.ToArray()),
            Restrictions = "adminApproval",
            Zkparams = Convert.ToBase64String(zkparams.ToArray())
        };
        return JsonSerializer.Serialize(body);
    }

    /// <summary>Response body of a call-link metadata GET (RingRTC <c>CallLinkResponse</c>).</summary>
    private sealed class CallLinkDto
    {
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("restrictions")] public string? Restrictions { get; set; }
        [JsonPropertyName("revoked")] public bool Revoked { get; set; }
        /// <summary>
        /// Unsigned, so a negative value in the JSON fails deserialization and the whole response
        /// parses as null.
        /// </summary>
        [JsonPropertyName("expiration")] public ulong Expiration { get; set; }
    }

    /// <summary>Body of the <c>GET /v2/conference/participants</c> response.</summary>
    private sealed class PeekDto
    {
        [JsonPropertyName("conferenceId")] public string? ConferenceId { get; set; }
        [JsonPropertyName("participants")] public List<PeekDeviceDto>? Participants { get; set; }
        [JsonPropertyName("pendingClients")] public List<PeekDeviceDto>? PendingClients { get; set; }
    }

    private sealed class PeekDeviceDto
    {
        [JsonPropertyName("opaqueUserId")] public string? OpaqueUserId { get; set; }
        /// <summary>
        /// A missing demuxId reads as 0, and such entries are dropped from the peek rows.
        /// </summary>
        [JsonPropertyName("demuxId")] public uint DemuxId { get; set; }
    }

    /// <summary>Body of the call-link <em>update</em> PUT (RingRTC <c>update_name</c>).</summary>
    private sealed class CallLinkUpdateDto
    {
        [JsonPropertyName("adminPasskey")] public string AdminPasskey { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("restrictions")] public string Restrictions { get; set; } = "";
    }

    /// <summary>Body of the call-link <em>delete</em> DELETE (RingRTC <c>delete_call_link</c>).</summary>
    private sealed class CallLinkDeleteDto
    {
        [JsonPropertyName("adminPasskey")] public string AdminPasskey { get; set; } = "";
    }
}
