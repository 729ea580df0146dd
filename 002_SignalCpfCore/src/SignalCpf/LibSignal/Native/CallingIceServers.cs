/*
 * Turns relay JSON into a flat list of ICE server records. Empty, malformed or relay-less input
 * yields an empty list instead of an exception. Each relay can add up to two entries: one for its
 * plain URLs with no hostname, and one for its IP-based URLs that carries the relay's hostname.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SignalCpf.LibSignal.Native;

/// <summary>One ICE server for libringrtc (desktop <c>RingRtcIceServer.urls_with_ips</c> / mobile callingServer).</summary>
public sealed record CallingIceServer(
    string? Username,
    string? Password,
    string? Hostname,
    IReadOnlyList<string> Urls);

/// <summary>
/// Parses TURN/STUN JSON from Signal's <c>calling/relays</c> REST endpoint into native ICE servers.
/// </summary>
public static class CallingIceServers
{
    /// <summary>
    /// Camel-case naming plus case-insensitive matching binds keys such as "username" or "Username"
    /// to the DTO properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public static IReadOnlyList<CallingIceServer> Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return Array.Empty<CallingIceServer>();

        CallingRelaysDto? dto;
        try
        {
            dto = JsonSerializer.Deserialize<CallingRelaysDto>(json, JsonOpts);
        }
        catch (JsonException)
        {
            return Array.Empty<CallingIceServer>();
        }

        var servers = new List<CallingIceServer>();
        // A JSON literal null deserializes to a null dto, and a missing "relays" key leaves Relays
        // null; both fall back to an empty loop.
        foreach (var relay in dto?.Relays ?? new List<CallingRelayDto>())
        {
            // A relay with neither list adds nothing, and the same credentials are copied into
            // both entries.
            if (relay.Urls is { Count: > 0 })
                servers.Add(new CallingIceServer(relay.Username, relay.Password, null, relay.Urls));
            if (relay.UrlsWithIps is { Count: > 0 })
            {
                servers.Add(new CallingIceServer(
                    relay.Username,
                    relay.Password,
                    relay.Hostname,
                    relay.UrlsWithIps));
            }
        }

        return servers;
    }

    private sealed class CallingRelaysDto
    {
        public List<CallingRelayDto>? Relays { get; set; }
    }

    private sealed class CallingRelayDto
    {
        public string? Username { get; set; }
        public string? Password { get; set; }
        public string? Hostname { get; set; }
        public List<string>? Urls { get; set; }

        /// <summary>
        /// Pins the key to "urlsWithIps" regardless of the naming policy.
        /// </summary>
        [JsonPropertyName("urlsWithIps")]
        public List<string>? UrlsWithIps { get; set; }
    }
}
