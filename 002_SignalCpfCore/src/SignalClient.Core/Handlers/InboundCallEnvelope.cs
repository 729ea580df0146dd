/*
 * Holds a received call message with its sender's service id, device id and age in seconds.
 */
using SignalCpf.Core.Models;
using SignalCpf.Net.Http;
using SignalCpf.Net.WebSocket;
using SignalCpf.Storage;

namespace SignalCpf.Client.Handlers;

internal readonly record struct InboundCallEnvelope(
    string SenderServiceId,
    int SenderDeviceId,
    uint AgeSec,
    Belvevio.CallMessage Message);
