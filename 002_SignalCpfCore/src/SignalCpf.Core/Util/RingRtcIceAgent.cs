/*
 * Runs a host-only ICE agent over one UDP socket on an ephemeral port: Start gathers local IPv4
 * candidates and starts a receive loop and a check loop that share state under one lock. CheckLoop
 * sends signed STUN Binding requests once remote credentials are set. ReceiveLoop routes STUN to
 * OnStun and RTP-range packets from validated addresses to MediaReceived. OnStun answers valid
 * requests and, for the controlling side, turns the first verified response into a nomination; the
 * selected address then carries SendMedia. Dispose cancels both loops and closes the socket.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using SignalCpf.LibSignal.Native;

namespace SignalCpf.Core.Util;

/// <summary>
/// 通话的 ICE（RFC 8445 的一个子集）：一个 UDP 套接字，本机各 IPv4 地址（含回环）作 host 候选；
/// 知道对端凭据后每 50 ms 向对端各候选发 STUN Binding 连通性检查（USERNAME、PRIORITY、ICE-CONTROLLING/CONTROLLED，
/// MESSAGE-INTEGRITY 用 HMAC-SHA1）。控制方拿到第一个通过校验的应答后，只在这一对上发带 USE-CANDIDATE 的检查（提名），
/// 其应答到了即选定；受控方收到带 USE-CANDIDATE 的有效请求即选定其来源（先选定再应答）。选定后每秒一次保活检查。
/// 同一套接字上首字节 128–191 的包是 (S)RTP，来自通过检查的地址时交给 <see cref="MediaReceived"/>。
/// 中继（TURN）不用：只走本机候选。
/// </summary>
public sealed class RingRtcIceAgent : IDisposable
{
    /// <summary>
    /// This STUN magic cookie also serves as the XOR key for the mapped address in responses.
    /// </summary>
    private const uint MagicCookie = 0x2112A442;
    private const ushort BindingRequest = 0x0001, BindingSuccess = 0x0101;
    private const ushort AttrUsername = 0x0006, AttrIntegrity = 0x0008, AttrXorMapped = 0x0020, AttrPriority = 0x0024,
        AttrUseCandidate = 0x0025, AttrControlled = 0x8029, AttrControlling = 0x802A;
    /// <summary>
    /// There are 64 symbols, so each character carries 6 bits: a 16-character ufrag has 96 random
    /// bits and a 24-character pwd has 144.
    /// </summary>
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

    private readonly bool _controlling;
    /// <summary>
    /// Random per-agent value sent in every check's ICE-CONTROLLING or ICE-CONTROLLED attribute.
    /// </summary>
    private readonly ulong _tieBreaker = BinaryPrimitives.ReadUInt64BigEndian(RandomNumberGenerator.GetBytes(8));
    private readonly object _gate = new();
    private readonly List<RingRtcIceCandidate> _local = [];
    private readonly List<IPEndPoint> _remote = [];
    /// <summary>
    /// Addresses that completed an integrity-checked exchange in either direction; RTP-range
    /// packets from any other source are dropped.
    /// </summary>
    private readonly HashSet<IPEndPoint> _validated = [];
    /// <summary>
    /// Outstanding requests keyed by the hex transaction id, recording the target and whether the
    /// check nominated; a response has to match both.
    /// </summary>
    private readonly Dictionary<string, (IPEndPoint Target, bool Nominating)> _pending = new();
    private readonly CancellationTokenSource _cts = new();
    private Socket? _socket;
    private string? _remoteUfrag, _remotePwd;
    /// <summary>
    /// _nominating is the pair the controlling side nominates on, and _selected is the final
    /// address used by SendMedia.
    /// </summary>
    private IPEndPoint? _selected, _nominating;
    private bool _disposed;

    public RingRtcIceAgent(bool controlling)
    {
        _controlling = controlling;
        Ufrag = RandomString(16);
        Pwd = RandomString(24);
    }

    public string Ufrag { get; }
    public string Pwd { get; }
    public bool IsConnected { get { lock (_gate) return _selected != null; } }
    /// <summary>
    /// Returns a copy, so callers can enumerate it while the agent keeps changing its list.
    /// </summary>
    public IReadOnlyList<RingRtcIceCandidate> LocalCandidates { get { lock (_gate) return _local.ToArray(); } }

    public event Action<RingRtcIceCandidate>? LocalCandidate;
    public event Action? Connected;
    public event Action<byte[]>? MediaReceived;

    /// <summary>绑定套接字、收集 host 候选（逐个触发 <see cref="LocalCandidate"/>）并开始收包与检查。中继服务器不用。</summary>
    public void Start(IReadOnlyList<CallingIceServer> iceServers)
    {
        // Bound to the any-address with an ephemeral port; every host candidate advertises this
        // one port.
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Any, 0));
        var port = ((IPEndPoint)socket.LocalEndPoint!).Port;
        List<RingRtcIceCandidate> gathered = [];
        lock (_gate)
        {
            // Start after Dispose closes the new socket and throws, so no loops run on a disposed
            // agent.
            if (_disposed) { socket.Dispose(); throw new ObjectDisposedException(nameof(RingRtcIceAgent)); }
            _socket = socket;
            var index = 0;
            foreach (var address in LocalAddresses())
            {
                // host 类型偏好 126，本地偏好按顺序递减，组件 1
                var priority = (126u << 24) | ((uint)(65535 - index) << 8) | 255u;
                var foundation = (index + 1).ToString(CultureInfo.InvariantCulture);
                var sdp = $"candidate:{foundation} 1 udp {priority} {address} {port} typ host generation 0";
                var candidate = new RingRtcIceCandidate(RingRtcIceCandidateKind.Host, new IPEndPoint(address, port), null, priority, foundation, sdp);
                _local.Add(candidate);
                gathered.Add(candidate);
                index++;
            }
        }
        // The loops start after _socket is published, and both read it under the lock.
        _ = Task.Run(ReceiveLoop);
        _ = Task.Run(CheckLoop);
        // Candidates are announced after the lock is released, from the list collected under it.
        foreach (var candidate in gathered) LocalCandidate?.Invoke(candidate);
    }

    public void SetRemoteCredentials(string ufrag, string pwd)
    {
        // CheckLoop sends nothing until both values are set, and it picks them up on its next 50
        // ms tick.
        lock (_gate) { _remoteUfrag = ufrag; _remotePwd = pwd; }
    }

    /// <summary>加入对端的一行候选（<c>candidate:F 1 udp P IP PORT typ T ...</c>，可带 <c>a=</c>）；非 UDP、非组件 1、非 IPv4 的略过。</summary>
    public void AddRemoteSdp(string sdp)
    {
        // Expected tokens are foundation, component, transport, priority, address, port, then
        // "typ" and a type; foundation, priority and type are not used.
        var parts = sdp.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 8 || !parts[0].Replace("a=", "", StringComparison.Ordinal).StartsWith("candidate:", StringComparison.Ordinal)) return;
        if (parts[1] != "1" || !parts[2].Equals("udp", StringComparison.OrdinalIgnoreCase)) return;
        if (!IPAddress.TryParse(parts[4], out var address) || address.AddressFamily != AddressFamily.InterNetwork) return;
        // NumberStyles.None rejects signs and whitespace, and port 0 is refused.
        if (!int.TryParse(parts[5], NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is <= 0 or > 65535) return;
        AddRemoteHost(new IPEndPoint(address, port));
    }

    public void AddRemoteHost(IPEndPoint endpoint)
    {
        // Duplicates are ignored, so the same endpoint from signalling and from an incoming check
        // is probed once.
        lock (_gate) if (!_remote.Contains(endpoint)) _remote.Add(endpoint);
    }

    /// <summary>发到选定的地址；未连通时丢弃。</summary>
    public void SendMedia(byte[] packet)
    {
        Socket? socket; IPEndPoint? target;
        // Socket and target are read under the lock and the send happens outside it; a socket
        // closed meanwhile throws, and that exception is swallowed.
        lock (_gate) { socket = _socket; target = _selected; }
        if (socket == null || target == null) return;
        try { socket.SendTo(packet, target); } catch (SocketException) { } catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        Socket? socket;
        // The flag makes Dispose idempotent and makes Start throw later; clearing _socket stops
        // ReceiveLoop's next pass and turns Send into a no-op.
        lock (_gate) { if (_disposed) return; _disposed = true; socket = _socket; _socket = null; }
        // Cancellation comes first, so a loop blocked in ReceiveFromAsync or Task.Delay exits
        // through its cancellation path.
        _cts.Cancel();
        socket?.Dispose();
        _cts.Dispose();
    }

    private async Task CheckLoop()
    {
        var token = _cts.Token;
        while (!token.IsCancellationRequested)
        {
            IPEndPoint[] targets; string? ufrag, pwd; bool connected, nominating;
            lock (_gate)
            {
                connected = _selected != null;
                nominating = _controlling && (connected || _nominating != null);
                // Once a pair is selected, only that address gets a keepalive; while the
                // controlling side nominates, only the nominated pair is checked; otherwise every
                // remote candidate is probed.
                targets = connected ? [_selected!] : nominating ? [_nominating!] : _remote.ToArray();
                ufrag = _remoteUfrag; pwd = _remotePwd;
            }
            if (ufrag != null && pwd != null)
                foreach (var target in targets) SendCheck(target, ufrag, pwd, nominating);
            // The loop ticks every 50 ms while searching and every second once connected.
            try { await Task.Delay(connected ? 1000 : 50, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void SendCheck(IPEndPoint target, string remoteUfrag, string remotePwd, bool nominating)
    {
        // Each check gets a fresh 96-bit transaction id, and its response is matched by that id.
        var transaction = RandomNumberGenerator.GetBytes(12);
        // USERNAME is remote:local, so the peer finds its own ufrag first; PRIORITY uses type
        // preference 110, giving (110<<24)|(65535<<8)|255 = 1,862,270,975.
        var body = new List<byte[]>
        {
            Attribute(AttrUsername, Encoding.UTF8.GetBytes($"{remoteUfrag}:{Ufrag}")),
            Attribute(AttrPriority, BigEndian((110u << 24) | (65535u << 8) | 255u)),
            Attribute(_controlling ? AttrControlling : AttrControlled, BigEndian(_tieBreaker)),
        };
        // USE-CANDIDATE has an empty value, so it is just its 4-byte header.
        if (nominating) body.Add(Attribute(AttrUseCandidate, []));
        lock (_gate)
        {
            // Unanswered entries are not removed one by one; clearing past 256 bounds the table,
            // and responses still in flight are then ignored.
            if (_pending.Count > 256) _pending.Clear();
            _pending[Convert.ToHexString(transaction)] = (target, nominating);
        }
        // Requests are signed with the peer's pwd, which is the key the peer verifies with.
        Send(Message(BindingRequest, transaction, body, remotePwd), target);
    }

    private async Task ReceiveLoop()
    {
        var buffer = new byte[2048];
        var token = _cts.Token;
        while (!token.IsCancellationRequested)
        {
            Socket? socket;
            lock (_gate) socket = _socket;
            // A null socket means Dispose ran, so the loop ends.
            if (socket == null) break;
            SocketReceiveFromResult result;
            try { result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }
            var from = (IPEndPoint)result.RemoteEndPoint;
            // The packet is copied out because the buffer is reused by the next receive while
            // handlers may keep the array.
            var packet = buffer.AsSpan(0, result.ReceivedBytes).ToArray();
            try
            {
                // Demultiplexing is by first byte: STUN starts with 0 or 1, and RTP/SRTP version 2
                // starts with 128–191.
                if (packet.Length >= 20 && packet[0] < 2) OnStun(packet, from);
                else if (packet.Length >= RingRtcRtp.HeaderSize && packet[0] is >= 128 and < 192)
                {
                    bool known; lock (_gate) known = _validated.Contains(from);
                    if (known) MediaReceived?.Invoke(packet);
                }
            }
            catch { }
        }
    }

    private void OnStun(byte[] packet, IPEndPoint from)
    {
        // Anything without the cookie at bytes 4–7 is ignored.
        if (BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(4)) != MagicCookie) return;
        var type = BinaryPrimitives.ReadUInt16BigEndian(packet);
        var transaction = packet.AsSpan(8, 12).ToArray();
        // Null means an attribute length overran the message, and the packet is dropped.
        var attributes = Parse(packet, out var integrityOffset);
        if (attributes == null) return;
        if (type == BindingRequest)
        {
            // 请求用本端的 pwd 签名，USERNAME 以本端 ufrag 开头
            if (!attributes.TryGetValue(AttrUsername, out var user) || !Encoding.UTF8.GetString(user).StartsWith(Ufrag + ":", StringComparison.Ordinal)) return;
            // Requests have to be signed with this agent's own pwd.
            if (!VerifyIntegrity(packet, integrityOffset, Pwd)) return;
            var mapped = new byte[8];
            // XOR-MAPPED-ADDRESS value: a reserved byte, family 0x01 for IPv4, the port XORed with
            // the cookie's top 16 bits (50000 ^ 0x2112 = 57922), then the address XORed byte by
            // byte with the cookie.
            mapped[1] = 0x01;
            BinaryPrimitives.WriteUInt16BigEndian(mapped.AsSpan(2), (ushort)(from.Port ^ (MagicCookie >> 16)));
            var address = from.Address.MapToIPv4().GetAddressBytes();
            for (var i = 0; i < 4; i++) address[i] ^= (byte)(MagicCookie >> (24 - 8 * i));
            address.CopyTo(mapped, 4);
            var response = Message(BindingSuccess, transaction, [Attribute(AttrXorMapped, mapped)], Pwd);
            // Only the controlled side acts on USE-CANDIDATE.
            var nominated = !_controlling && attributes.ContainsKey(AttrUseCandidate);
            lock (_gate)
            {
                // A verified request marks its source as validated and adds it as a check target,
                // even if signalling never listed it.
                _validated.Add(from);
                if (!_remote.Contains(from)) _remote.Add(from);
                // 控制方改提名另一对时跟着换
                if (nominated && _selected != null) { _selected = from; nominated = false; }
                else if (nominated) _selected = from;
            }
            // 受控方先选定（Connected 的处理者先备好收媒体），再应答：控制方收到应答才选定并开始发
            if (nominated) Connected?.Invoke();
            // The response reuses the request's transaction id so that the peer can match it to
            // its pending check.
            Send(response, from);
        }
        else if (type == BindingSuccess)
        {
            string? pwd; bool nominating;
            lock (_gate)
            {
                // The entry is consumed here, so a duplicate or misrouted response is ignored.
                if (!_pending.Remove(Convert.ToHexString(transaction), out var check) || !check.Target.Equals(from)) return;
                pwd = _remotePwd; nominating = check.Nominating;
            }
            // Responses are signed by the peer with its own pwd, the same key this agent's
            // requests used.
            if (pwd == null || !VerifyIntegrity(packet, integrityOffset, pwd)) return;
            string? ufrag;
            lock (_gate)
            {
                // The address is validated before the role test, so both sides accept media from
                // it.
                _validated.Add(from);
                // The controlled side, or a controlling side that already selected, has nothing
                // more to do.
                if (!_controlling || _selected != null) return;
                if (!nominating)
                {
                    // 第一对通了：只在这一对上提名
                    if (_nominating != null) return;
                    // Only the first verified pair becomes the nomination target; later responses
                    // leave it alone.
                    _nominating = from; ufrag = _remoteUfrag;
                }
                else { _selected = from; ufrag = null; }
            }
            // The nominating check goes out at once instead of waiting for the next tick, and
            // CheckLoop repeats it until its response selects the pair.
            if (ufrag != null) { SendCheck(from, ufrag, pwd, true); return; }
            // Raised once for the controlling side, because any later response returns early at
            // the _selected test.
            Connected?.Invoke();
        }
    }

    private void Send(byte[] datagram, IPEndPoint target)
    {
        Socket? socket;
        lock (_gate) socket = _socket;
        try { socket?.SendTo(datagram, target); } catch (SocketException) { } catch (ObjectDisposedException) { }
    }

    /// <summary>头 + 属性 + MESSAGE-INTEGRITY（HMAC-SHA1，密钥为 pwd，长度字段已算上它）。</summary>
    private static byte[] Message(ushort type, byte[] transaction, List<byte[]> attributes, string pwd)
    {
        // The length field already counts the 24-byte MESSAGE-INTEGRITY attribute (4-byte header
        // and 20-byte HMAC), because the HMAC covers the header; attributes totalling 60 bytes
        // give length 84 and a 104-byte message.
        var length = attributes.Sum(a => a.Length);
        var message = new byte[20 + length + 24];
        BinaryPrimitives.WriteUInt16BigEndian(message, type);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(2), (ushort)(length + 24));
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(4), MagicCookie);
        transaction.CopyTo(message, 8);
        var offset = 20;
        foreach (var attribute in attributes) { attribute.CopyTo(message, offset); offset += attribute.Length; }
        // The HMAC covers everything before the integrity attribute and is keyed by the raw UTF-8
        // bytes of pwd.
        var mac = HMACSHA1.HashData(Encoding.UTF8.GetBytes(pwd), message.AsSpan(0, offset));
        Attribute(AttrIntegrity, mac).CopyTo(message, offset);
        return message;
    }

    private static bool VerifyIntegrity(byte[] packet, int integrityOffset, string pwd)
    {
        // A message without MESSAGE-INTEGRITY is rejected.
        if (integrityOffset < 0) return false;
        var signed = packet.AsSpan(0, integrityOffset).ToArray();
        // The length is rewritten as if the message ended right after MESSAGE-INTEGRITY, matching
        // how Message computed it, so attributes that follow do not affect the check.
        BinaryPrimitives.WriteUInt16BigEndian(signed.AsSpan(2), (ushort)(integrityOffset - 20 + 24));
        var mac = HMACSHA1.HashData(Encoding.UTF8.GetBytes(pwd), signed);
        // Constant-time comparison with the 20 HMAC bytes that follow the attribute header.
        return CryptographicOperations.FixedTimeEquals(mac, packet.AsSpan(integrityOffset + 4, 20));
    }

    private static Dictionary<ushort, byte[]>? Parse(byte[] packet, out int integrityOffset)
    {
        integrityOffset = -1;
        // The end comes from the header's length field; bytes past it are ignored.
        var end = 20 + BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(2));
        if (end > packet.Length) return null;
        var attributes = new Dictionary<ushort, byte[]>();
        var offset = 20;
        while (offset + 4 <= end)
        {
            var type = BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(offset));
            var length = BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(offset + 2));
            if (offset + 4 + length > end) return null;
            // Parsing stops at MESSAGE-INTEGRITY, so attributes after it are not collected.
            if (type == AttrIntegrity) { if (length != 20) return null; integrityOffset = offset; break; }
            // When an attribute type repeats, the first occurrence wins.
            attributes.TryAdd(type, packet.AsSpan(offset + 4, length).ToArray());
            // Values are padded to 4 bytes, so a 5-byte value advances the offset by 4+8 = 12.
            offset += 4 + (length + 3) / 4 * 4;
        }
        return attributes;
    }

    private static byte[] Attribute(ushort type, byte[] value)
    {
        // Zero padding up to a multiple of 4, while the length field keeps the unpadded size; a
        // 33-byte username becomes a 40-byte attribute.
        var attribute = new byte[4 + (value.Length + 3) / 4 * 4];
        BinaryPrimitives.WriteUInt16BigEndian(attribute, type);
        BinaryPrimitives.WriteUInt16BigEndian(attribute.AsSpan(2), (ushort)value.Length);
        value.CopyTo(attribute, 4);
        return attribute;
    }

    private static byte[] BigEndian(uint value) { var b = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, value); return b; }
    private static byte[] BigEndian(ulong value) { var b = new byte[8]; BinaryPrimitives.WriteUInt64BigEndian(b, value); return b; }

    /// <summary>本机启用的网卡上的 IPv4 单播地址，回环排在最后。</summary>
    private static IEnumerable<IPAddress> LocalAddresses()
    {
        var addresses = new List<IPAddress>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Loopback interfaces are kept even when they are not reported as up.
                if (nic.OperationalStatus != OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback) continue;
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                    if (unicast.Address.AddressFamily == AddressFamily.InterNetwork && !addresses.Contains(unicast.Address))
                        addresses.Add(unicast.Address);
            }
        }
        catch (NetworkInformationException) { }
        // Loopback is added even when enumeration failed, so at least one candidate exists.
        if (!addresses.Contains(IPAddress.Loopback)) addresses.Add(IPAddress.Loopback);
        // OrderBy is stable, so non-loopback addresses keep their discovery order ahead of
        // loopback and get higher local preference in Start.
        return addresses.OrderBy(IPAddress.IsLoopback);
    }

    /// <summary>
    /// Every character is drawn from the cryptographic generator with uniform choice over the 64
    /// symbols.
    /// </summary>
    private static string RandomString(int length)
        => string.Create(length, 0, (span, _) => { for (var i = 0; i < span.Length; i++) span[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]; });
}
