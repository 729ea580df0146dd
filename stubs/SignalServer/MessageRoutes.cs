// 替身（stand-in）：Signal 服务器的发送路由 PUT /v1/messages/{serviceId}。
//   发送方：账号认证，或 Unidentified-Access-Key（密封发送，信封里没有发送方）。
//   目标设备要与账号的设备一一对上（发给自己时不含发送的那台）：缺的或多的 → 409 {missingDevices, extraDevices}；
//   注册号不对 → 410 {staleDevices}。通过后每台设备一个 Envelope 进它的队列，由已认证的 socket 推送，确认后删除。
//   online = true 的消息只给此刻连着的设备，不排队。
//   ?story=true：动态与动态的已看回执，信封标上 story。
using Google.Protobuf;
using SignalCpf.Net.Http;
using Envelope = Belvevio.Envelope;

namespace SignalServer;

public static class MessageRoutes
{
    public static void Map(WebApplication app, SignalStore store, ChatSockets sockets)
    {
        app.MapPut("/v1/messages/{serviceId}", (HttpRequest http, string serviceId, OutgoingMessageRequest req, bool? story) =>
        {
            var deliveries = new List<(string Aci, int Device, QueuedMessage Message)>();
            object reply;
            lock (store.Gate)
            {
                var (target, pni) = store.ByServiceId(serviceId);
                var accessKey = Auth.AccessKeyHeader(http);
                var sender = accessKey is null ? Auth.Device(store, http) : null;
                if (accessKey is null ? sender is null : target is not null && !Auth.AccessKeyMatches(target, accessKey))
                    return Results.Unauthorized();
                if (target is null) return Results.NotFound();

                var toSelf = sender is (var from, _) && from.Aci == target.Aci;
                var expected = target.Devices.Where(d => !(toSelf && d.Id == sender!.Value.Device.Id)).Select(d => d.Id).ToHashSet();
                var given = req.Messages.Select(m => m.DestinationDeviceId).ToHashSet();
                var missing = expected.Except(given).Order().ToList();
                var extra = given.Except(expected).Order().ToList();
                if (missing.Count > 0 || extra.Count > 0)
                    return Results.Json(new { missingDevices = missing, extraDevices = extra }, statusCode: 409);
                var stale = req.Messages
                    .Where(m => target.Device(m.DestinationDeviceId) is { } d && (pni ? d.PniRegistrationId : d.RegistrationId) != m.DestinationRegistrationId)
                    .Select(m => m.DestinationDeviceId).Order().ToList();
                if (stale.Count > 0)
                    return Results.Json(new { staleDevices = stale }, statusCode: 410);

                var now = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                foreach (var m in req.Messages)
                {
                    if (req.Online && !sockets.IsConnected(target.Aci, m.DestinationDeviceId)) continue;
                    var guid = Guid.NewGuid().ToString();
                    var envelope = new Envelope
                    {
                        Type = (Envelope.Types.Type)m.Type,
                        DestinationServiceId = pni ? "PNI:" + target.Pni : target.Aci,
                        ClientTimestamp = (ulong)req.Timestamp,
                        Content = ByteString.CopyFrom(Convert.FromBase64String(m.Content)),
                        ServerGuid = guid,
                        ServerTimestamp = now,
                        Urgent = req.Urgent,
                        Ephemeral = req.Online,
                        Story = story == true,
                    };
                    if (sender is (var src, var srcDevice))
                    {
                        envelope.SourceServiceId = src.Aci;
                        envelope.SourceDeviceId = (uint)srcDevice.Id;
                    }
                    deliveries.Add((target.Aci, m.DestinationDeviceId,
                        new QueuedMessage { Guid = guid, Envelope = Convert.ToBase64String(envelope.ToByteArray()) }));
                }
                reply = new { needsSync = sender is (var s, _) && !toSelf && s.Devices.Count > 1 };
            }
            foreach (var (aci, device, message) in deliveries)
                store.Enqueue(aci, device, message);
            return Results.Json(reply);
        });
    }
}
