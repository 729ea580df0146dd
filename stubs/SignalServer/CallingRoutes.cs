// 替身（stand-in）：Signal 的通话服务器（SFU，sfu.voip.signal.org）与聊天服务器的通话路由，照 002 的 CallingSfu、
// RingRtcGroupCall 的调用写成；只在本机，房间与成员只在内存里，通话链接存成 <store>/call-links/<room id hex>.json。
//   GET  /v2/calling/relays（账号认证）：TURN 列表，这里没有中继，空表（ICE 只走本机地址）。
//   POST /v1/call-link/create-auth（账号认证）：建链请求 0|roomId32 → 凭证 0|roomId|aci17|当天8|HMAC(K_srv,"CreateCallLinkCredential"|…)。
//   房间：群通话用成员 token（GET /v1/groups/token 发的 不透明成员号:群号:到期:HMAC）作 Basic 认证，群号即房间；
//     通话链接用 "Bearer auth."+presentation（或建链时 "Bearer create."+presentation）与 X-Room-Id 头，
//     presentation 按 signal_ffi 替身的格式核对（stubs/libsignal/signal_ffi.c 顶部；K_srv 取自 generic server public params），
//     链接的公开参数是建链时给的 zkparams。
//   GET/PUT/DELETE /v1/call-link：读、建（create 凭证）或改名与限制（adminPasskey 相符）、撤销（adminPasskey）。
//   GET /v2/conference/participants：房间里的设备；没有人时 404。
//   POST /v1/conference/join：每个加入的设备一个受控方 ICE 代理（本机 UDP 端口），DHE 与客户端同样推出 SRTP 密钥
//     （RingRtcSrtpKeys.NegotiateGroup，extra info = 客户端公钥|服务器公钥）；设备发来的 SRTP 解开后重新加密转给房间里
//     其它已放行的设备；ssrc=1、PT=101 的 DeviceToSfu 处理离开与管理员放行；成员变化时（设备的 ICE 接通、第一个包到达、离开、放行）
//     以 SfuToDevice.DeviceJoinedOrLeft 告知各设备。
//     要管理员审批的通话链接：不带对的 adminPasskey 的设备先是 PENDING。
using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Google.Protobuf;
using Ringrtc.GroupCall;
using SignalCpf.Core.Util;
using SignalCpf.Protocol.Crypto;

namespace SignalServer;

public static class CallingRoutes
{
    private sealed class Device
    {
        public uint DemuxId;
        public string OpaqueUserId = "";
        public bool Pending, Admin, Heard;
        public RingRtcIceAgent Ice = null!;
        public RingRtcSrtpContext Recv = null!, Send = null!;
        public ushort Seq;
        public uint Timestamp;
    }

    private sealed class Room
    {
        public string EraId = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        public readonly List<Device> Devices = new();
        public uint NextDemux = 16;
    }

    public sealed class CallLink
    {
        public string AdminPasskey { get; set; } = "";
        public string PublicParams { get; set; } = "";
        public string Name { get; set; } = "";
        public string Restrictions { get; set; } = "";
        public bool Revoked { get; set; }
        public ulong Expiration { get; set; }
    }

    private static readonly object Gate = new();
    private static readonly Dictionary<string, Room> Rooms = new();

    public static void Map(WebApplication app, SignalStore store)
    {
        var links = Path.Combine(store.Dir, "call-links");
        Directory.CreateDirectory(links);

        app.MapGet("/v2/calling/relays", (HttpRequest http) =>
        {
            lock (store.Gate)
                return Auth.Device(store, http) is null ? Results.Unauthorized() : Results.Json(new { relays = Array.Empty<object>() });
        });

        app.MapPost("/v1/call-link/create-auth", async (HttpRequest http) =>
        {
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(http.Body);
            lock (store.Gate)
            {
                if (Auth.Device(store, http) is not (var account, _)) return Results.Unauthorized();
                byte[] request;
                try { request = Convert.FromBase64String(body.GetProperty("createCallLinkCredentialRequest").GetString() ?? ""); }
                catch (Exception e) when (e is FormatException or KeyNotFoundException or InvalidOperationException) { return Results.BadRequest(); }
                if (request.Length != 33 || request[0] != 0) return Results.BadRequest();
                var roomId = request[1..];
                var aci = StandInCrypto.ServiceIdBytes(account.Aci, false);
                var time = new byte[8];
                BinaryPrimitives.WriteUInt64BigEndian(time, (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 86400 * 86400);
                // The credential is a plain HMAC over the room id, ACI and day, and the server
                // sees the room id in clear. In libsignal's zkgroup, the room id in a
                // create-call-link credential request is blinded and the server issues a
                // zero-knowledge credential without learning it.
                var mac = StandInCrypto.Mac(ServerKey(), "CreateCallLinkCredential", roomId, aci, time);
                return Results.Json(new { credential = Convert.ToBase64String([0, .. roomId, .. aci, .. time, .. mac]) });
            }
        });

        app.MapGet("/v1/call-link", (HttpRequest http) =>
        {
            if (LinkCaller(http, links, out var room) is not { } link) return Results.StatusCode(room is null ? 401 : 404);
            return Results.Json(Public(link));
        });

        app.MapPut("/v1/call-link", async (HttpRequest http) =>
        {
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(http.Body);
            var header = http.Headers.Authorization.ToString();
            var room = http.Headers["X-Room-Id"].ToString().ToLowerInvariant();
            var file = Path.Combine(links, room + ".json");
            lock (Gate)
            {
                if (header.StartsWith("Bearer create.", StringComparison.Ordinal))
                {
                    var pub = Base64(body, "zkparams");
                    if (pub is not { Length: 33 } || !CreatePresentationOk(header["Bearer create.".Length..], room, pub)) return Results.Unauthorized();
                    if (File.Exists(file)) return Results.StatusCode(409);
                    var created = new CallLink
                    {
                        AdminPasskey = body.GetProperty("adminPasskey").GetString() ?? "",
                        PublicParams = Convert.ToBase64String(pub),
                        Restrictions = body.GetProperty("restrictions").GetString() ?? "adminApproval",
                        Expiration = (ulong)DateTimeOffset.UtcNow.AddDays(90).ToUnixTimeSeconds(),
                    };
                    File.WriteAllText(file, JsonSerializer.Serialize(created));
                    return Results.Json(Public(created));
                }
                if (LinkCaller(http, links, out _) is not { } link) return Results.Unauthorized();
                if (link.Revoked || body.GetProperty("adminPasskey").GetString() != link.AdminPasskey) return Results.StatusCode(403);
                if (body.TryGetProperty("name", out var name)) link.Name = name.GetString() ?? "";
                if (body.TryGetProperty("restrictions", out var restrictions) && restrictions.GetString() is { Length: > 0 } r) link.Restrictions = r;
                File.WriteAllText(file, JsonSerializer.Serialize(link));
                return Results.Json(Public(link));
            }
        });

        app.MapDelete("/v1/call-link", async (HttpRequest http) =>
        {
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(http.Body);
            lock (Gate)
            {
                if (LinkCaller(http, links, out var room) is not { } link) return Results.StatusCode(room is null ? 401 : 404);
                if (body.GetProperty("adminPasskey").GetString() != link.AdminPasskey) return Results.StatusCode(403);
                File.Delete(Path.Combine(links, room + ".json"));
                return Results.Ok();
            }
        });

        app.MapGet("/v2/conference/participants", (HttpRequest http) =>
        {
            if (RoomOf(http, store, links, out _, out var link) is not { } roomId) return Results.Unauthorized();
            lock (Gate)
            {
                if (!Rooms.TryGetValue(roomId, out var room) || room.Devices.Count == 0) return Results.NotFound();
                return Results.Json(new
                {
                    conferenceId = room.EraId,
                    participants = room.Devices.Where(d => !d.Pending).Select(d => new { opaqueUserId = d.OpaqueUserId, demuxId = d.DemuxId }),
                    pendingClients = room.Devices.Where(d => d.Pending).Select(d => new { opaqueUserId = d.OpaqueUserId, demuxId = d.DemuxId }),
                });
            }
        });

        app.MapPost("/v1/conference/join", async (HttpRequest http) =>
        {
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(http.Body);
            if (RoomOf(http, store, links, out var opaque, out var link) is not { } roomId) return Results.Unauthorized();
            if (link is { Revoked: true }) return Results.StatusCode(403);
            var clientPub = Convert.FromHexString(body.GetProperty("dhePublicKey").GetString() ?? "");
            var admin = link is not null && body.TryGetProperty("adminPasskey", out var passkey) && passkey.GetString() == link.AdminPasskey;
            var dhe = Curve25519.GenerateKeyPair();
            var keys = RingRtcSrtpKeys.NegotiateGroup(dhe.PrivateKey, clientPub, [.. clientPub, .. dhe.PublicKeyRaw]);
            var device = new Device
            {
                OpaqueUserId = opaque,
                Admin = admin,
                Pending = link is not null && !admin && link.Restrictions == "adminApproval",
                Ice = new RingRtcIceAgent(false),
                Recv = new RingRtcSrtpContext(keys.ClientKey, keys.ClientSalt),
                Send = new RingRtcSrtpContext(keys.ServerKey, keys.ServerSalt),
                Seq = (ushort)RandomNumberGenerator.GetInt32(1, 32767),
            };
            Room room;
            lock (Gate)
            {
                if (!Rooms.TryGetValue(roomId, out room!)) Rooms[roomId] = room = new Room();
                device.DemuxId = room.NextDemux;
                room.NextDemux += 16;
                room.Devices.Add(device);
            }
            device.Ice.Connected += () => Announce(roomId, link);
            device.Ice.MediaReceived += packet => Relay(roomId, device, link, packet);
            device.Ice.Start(Array.Empty<SignalCpf.LibSignal.Native.CallingIceServer>());
            device.Ice.SetRemoteCredentials(body.GetProperty("iceUfrag").GetString() ?? "", body.GetProperty("icePwd").GetString() ?? "");
            var port = device.Ice.LocalCandidates[0].Address!.Port;
            return Results.Json(new
            {
                demuxId = device.DemuxId,
                iceUfrag = device.Ice.Ufrag,
                icePwd = device.Ice.Pwd,
                dhePublicKey = Convert.ToHexString(dhe.PublicKeyRaw).ToLowerInvariant(),
                udpAddresses = new[] { new { ip = "127.0.0.1", port } },
                conferenceId = room.EraId,
                clientStatus = device.Pending ? "PENDING" : "ACTIVE",
            });
        });
    }

    /// <summary>设备发来的包：DeviceToSfu 自己处理，媒体与设备间消息转给房间里其它已放行的设备。</summary>
    private static void Relay(string roomId, Device from, CallLink? link, byte[] packet)
    {
        byte[]? rtp;
        lock (from) if (!from.Recv.TryUnprotectRtp(packet, out rtp) || rtp is null) return;
        if (!RingRtcRtp.TryGetPayload(rtp, out var payloadType, out var ssrc, out _, out var body)) return;
        // 本端 ICE 选定时发的现状可能早于设备那头选定而被丢掉：设备的第一个包到了再告诉大家一次
        bool first;
        lock (from) { first = !from.Heard; from.Heard = true; }
        if (first) Announce(roomId, link);
        if (payloadType == 101 && ssrc == 1)
        {
            DeviceToSfu message;
            try { message = DeviceToSfu.Parser.ParseFrom(body); } catch (InvalidProtocolBufferException) { return; }
            if (message.Leave is not null) Leave(roomId, from, link);
            else if (message.Approve is { } approve && from.Admin)
            {
                lock (Gate)
                    if (Rooms.TryGetValue(roomId, out var room) && room.Devices.FirstOrDefault(d => d.DemuxId == approve.TargetDemuxId) is { } target)
                        target.Pending = false;
                Announce(roomId, link);
            }
            return;
        }
        Device[] others;
        lock (Gate)
        {
            if (from.Pending || !Rooms.TryGetValue(roomId, out var room)) return;
            others = room.Devices.Where(d => d != from && !d.Pending).ToArray();
        }
        foreach (var to in others)
        {
            try { byte[] p; lock (to) p = to.Send.ProtectRtp(rtp); to.Ice.SendMedia(p); } catch { }
        }
    }

    private static void Leave(string roomId, Device device, CallLink? link)
    {
        lock (Gate)
        {
            if (!Rooms.TryGetValue(roomId, out var room) || !room.Devices.Remove(device)) return;
            if (room.Devices.Count == 0) Rooms.Remove(roomId);
        }
        Announce(roomId, link);
        device.Ice.Dispose();
    }

    /// <summary>把房间现状（SfuToDevice.DeviceJoinedOrLeft）发给房间里每台设备（ssrc=1，PT=101）。</summary>
    private static void Announce(string roomId, CallLink? link)
    {
        Device[] devices;
        var peek = new SfuToDevice.Types.PeekInfo();
        lock (Gate)
        {
            if (!Rooms.TryGetValue(roomId, out var room)) return;
            devices = room.Devices.ToArray();
            peek.EraId = room.EraId;
            foreach (var d in devices)
                (d.Pending ? peek.PendingDevices : peek.Devices).Add(new SfuToDevice.Types.PeekDeviceInfo { DemuxId = d.DemuxId, OpaqueUserId = d.OpaqueUserId });
        }
        if (link is not null)
            peek.CallLinkState = new SfuToDevice.Types.PeekInfo.Types.CallLinkState
            {
                EncryptedName = link.Name,
                Restrictions = link.Restrictions == "adminApproval" ? SfuToDevice.Types.PeekInfo.Types.CallLinkRestrictions.AdminApproval : SfuToDevice.Types.PeekInfo.Types.CallLinkRestrictions.None,
                Revoked = link.Revoked,
                ExpirationUnixTimestamp = link.Expiration,
            };
        var payload = new SfuToDevice { DeviceJoinedOrLeft = new SfuToDevice.Types.DeviceJoinedOrLeft { PeekInfo = peek } }.ToByteArray();
        foreach (var d in devices)
        {
            if (!d.Heard && !d.Ice.IsConnected) continue;
            try { byte[] p; lock (d) p = d.Send.ProtectRtp(RingRtcRtp.Build(d.Seq++, d.Timestamp++, 1, 101, payload, false)); d.Ice.SendMedia(p); } catch { }
        }
    }

    /// <summary>调用者的房间：群成员 token（Basic）或通话链接的 presentation（Bearer auth.）。</summary>
    private static string? RoomOf(HttpRequest http, SignalStore store, string links, out string opaque, out CallLink? link)
    {
        opaque = "";
        link = null;
        var header = http.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer ", StringComparison.Ordinal))
        {
            string? room;
            lock (Gate) link = LinkCaller(http, links, out room);
            if (link is null) return null;
            // 不透明成员号：presentation 里的 uid 对这个房间的 HMAC
            var uid = Convert.FromBase64String(header["Bearer auth.".Length..])[1..18];
            opaque = Convert.ToHexString(StandInCrypto.Mac(ServerKey(), "CallLinkMember", Encoding.ASCII.GetBytes(room!), uid)[..16]).ToLowerInvariant();
            return "link:" + room;
        }
        if (Auth.Basic(header) is not (var user, var token)) return null;
        var parts = token.Split(':');
        if (parts.Length != 4 || parts[0] != user || !ulong.TryParse(parts[2], out var exp) || exp < (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
        var mac = Convert.ToHexString(StandInCrypto.Mac(StandInCrypto.ServerKey(), "GroupExternalCredential", Encoding.ASCII.GetBytes(string.Join(':', parts[..3])))).ToLowerInvariant();
        if (mac != parts[3]) return null;
        opaque = parts[0];
        return "group:" + parts[1];
    }

    /// <summary>"Bearer auth."+presentation 与 X-Room-Id 对得上一个存着的通话链接时返回它；room 为 null 表示认证本身不对。</summary>
    private static CallLink? LinkCaller(HttpRequest http, string links, out string? room)
    {
        room = null;
        var header = http.Headers.Authorization.ToString();
        var roomId = http.Headers["X-Room-Id"].ToString().ToLowerInvariant();
        if (!header.StartsWith("Bearer auth.", StringComparison.Ordinal) || roomId.Length != 64) return null;
        byte[] p;
        try { p = Convert.FromBase64String(header["Bearer auth.".Length..]); } catch (FormatException) { return null; }
        if (p.Length != 90 || p[0] != 0) return null;
        var key = ServerKey();
        var day = BinaryPrimitives.ReadUInt64BigEndian(p.AsSpan(18, 8));
        var today = (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 86400 * 86400;
        if (day + 86400 < today || day > today + 8 * 86400) return null;
        // This checks a presentation by recomputing HMACs, and it reads the ACI bytes straight
        // from the presentation. In zkgroup, a call-link auth presentation carries the user id
        // only encrypted and is verified as a zero-knowledge proof.
        if (!StandInCrypto.Mac(key, "CallLinkAuthCredential", p[1..18], p[18..26]).AsSpan().SequenceEqual(p.AsSpan(26, 32))) return null;
        room = roomId;
        var file = Path.Combine(links, roomId + ".json");
        if (!File.Exists(file)) return null;
        var link = JsonSerializer.Deserialize<CallLink>(File.ReadAllText(file))!;
        var pub = Convert.FromBase64String(link.PublicParams);
        return StandInCrypto.Mac(key, "CallLinkAuthPresentation", p[26..58], pub).AsSpan().SequenceEqual(p.AsSpan(58, 32)) ? link : null;
    }

    private static bool CreatePresentationOk(string base64, string roomHex, byte[] pub)
    {
        byte[] p;
        try { p = Convert.FromBase64String(base64); } catch (FormatException) { return false; }
        if (p.Length != 122 || p[0] != 0 || Convert.ToHexString(p, 1, 32).ToLowerInvariant() != roomHex) return false;
        var key = ServerKey();
        return StandInCrypto.Mac(key, "CreateCallLinkCredential", p[1..33], p[33..50], p[50..58]).AsSpan().SequenceEqual(p.AsSpan(58, 32))
            && StandInCrypto.Mac(key, "CreateCallLinkPresentation", p[58..90], pub).AsSpan().SequenceEqual(p.AsSpan(90, 32));
    }

    /// <summary>通话链接与备份认证凭证的 K_srv：signal_ffi 替身对它们用的是 generic server public params（CallLinkAuthNative 的）。</summary>
    public static byte[] ServerKey()
    {
        var staging = (Environment.GetEnvironmentVariable("SIGNAL_SERVER_PROFILE") ?? "").Trim().Equals("staging", StringComparison.OrdinalIgnoreCase);
        return HMACSHA256.HashData("signal_ffi stand-in server"u8.ToArray(), SignalCpf.LibSignal.Native.CallLinkAuthNative.OfficialGenericServerPublicParams(staging));
    }

    private static byte[]? Base64(JsonElement body, string name)
    {
        try { return Convert.FromBase64String(body.GetProperty(name).GetString() ?? ""); }
        catch (Exception e) when (e is FormatException or KeyNotFoundException) { return null; }
    }

    private static object Public(CallLink link) => new { name = link.Name, restrictions = link.Restrictions, revoked = link.Revoked, expiration = link.Expiration };
}
