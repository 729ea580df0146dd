/*
 * Runs one group-call session against an SFU over a single ICE/UDP path protected by SRTP,
 * carrying Opus audio, H264 camera or screen video, DeviceToSfu control messages, and
 * DeviceToDevice messages that members encrypt for each other and the SFU forwards. JoinAsync
 * registers through a caller-supplied callback, derives SRTP keys from an ephemeral Curve25519
 * exchange and starts ICE. OnIceConnected, or ObservePeek once admission is granted, calls
 * StartMedia, which opens capture devices and starts the resend loops for raised hand, video
 * request and heartbeat. OnMedia decrypts every incoming packet and routes it by payload type and
 * ssrc. All mutable state is guarded by _gate, while sends and event callbacks run outside the
 * lock.
 */
namespace SignalCpf.Core.Util;

using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Google.Protobuf;
using Ringrtc.GroupCall;
using SignalCpf.Core.Models;
using SignalCpf.LibSignal.Native;
using SignalCpf.Protocol.Crypto;

/// <summary>
/// 群通话媒体：经 UDP+ICE+SRTP 连接 SFU，收发 Opus 音频、H264 视频，
/// 以及 DeviceToSfu 控制消息和成员间加密的 DeviceToDevice 消息。
/// </summary>
internal sealed partial class RingRtcGroupCall : IDisposable
{
    /// <summary>
    /// Guards every mutable field below; methods copy what they need under it and then send packets
    /// or raise events after releasing it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Demux ids the SFU last reported in CurrentDevices as having video; once _sawForwardingVideo
    /// is set, OnMedia drops video from any sender not in this set.
    /// </summary>
    private readonly HashSet<uint> _forwardingVideo = new();
    /// <summary>
    /// Other members' demux ids from the latest peek, never zero or the local id; SendVideoRequest
    /// builds one entry per id here.
    /// </summary>
    private readonly HashSet<uint> _remoteDemux = new();
    /// <summary>
    /// _marker flags only the first audio packet. _videoMarker is set whenever a video source
    /// starts or sharing toggles, is passed to the encoder with the next frame, and is cleared by
    /// SendH264.
    /// </summary>
    private bool _marker = true, _videoMarker = true;
    // 加入时视频默认关闭
    private bool _cameraMuted = true;
    /// <summary>
    /// Frame counter for encrypted DeviceToDevice messages; each message takes the next value, and
    /// EnsureSendSecret resets it whenever a new secret is generated.
    /// </summary>
    private uint _sendFrame = RingRtcFrameCrypto.FirstFrameCounter;
    /// <summary>
    /// Per sending demux id, the ratchet index and secret used to decrypt that member's
    /// DeviceToDevice messages; HandleDeviceToDevice moves an entry forward after a successful
    /// catch-up.
    /// </summary>
    private readonly Dictionary<uint, RecvSecret> _recvSecrets = new();
    private byte[]? _sendSecret;
    private byte _sendRatchet;
    private byte[]? _groupId;
    private readonly HashSet<uint> _leavingDemux = new();
    /// <summary>
    /// Fixed Opus packet sent in place of encoded audio while muted, when encoding throws, or when
    /// the encoder returns nothing.
    /// </summary>
    private static readonly byte[] OpusDtx20Ms = [0xf8, 0xff, 0xfe];
    /// <summary>
    /// OverlayVideoHeight is the height requested for the one featured remote member;
    /// NormalMaxReceiveKbps caps every video request.
    /// </summary>
    private const uint OverlayVideoHeight = 240, NormalMaxReceiveKbps = 20000;

    private readonly record struct RecvSecret(byte Ratchet, byte[] Secret);
    /// <summary>
    /// Each kind maps to one GenericAdminAction field of DeviceToSfu in SendAdminAction, with Block
    /// as the fallback arm.
    /// </summary>
    private enum AdminKind { Approve, Deny, Remove, Block }
    private RingRtcIceAgent? _ice;
    private RingRtcSrtpContext? _sendSrtp, _recvSrtp;
    private RingRtcOpusCodec? _opus;
    private RingRtcAudioIo? _audio;
    private RingRtcH264Codec? _h264;
    private RingRtcH264Assembler? _h264Assembler;
    private RingRtcVideoIo? _videoIo;
    private RingRtcScreenIo? _screenIo;
    /// <summary>
    /// _mediaCts stops the silence loop and all three resend loops; _connectTimeout stops the
    /// 45-second connect timer.
    /// </summary>
    private CancellationTokenSource? _mediaCts, _connectTimeout;
    /// <summary>
    /// Assigned by the SFU in JoinAsync; zero means not joined. Audio is sent with this value as
    /// ssrc and video with this value plus 2.
    /// </summary>
    private uint _demuxId;
    /// <summary>
    /// Each outgoing stream keeps its own sequence and timestamp counters, seeded with random
    /// values in JoinAsync.
    /// </summary>
    private ushort _seq, _videoSeq, _dataSeq, _throughSeq;
    private uint _timestamp, _videoTimestamp, _dataTimestamp, _throughTs;
    /// <summary>
    /// The last accepted active-speaker report and its RTP timestamp, used to ignore stale reports
    /// and to choose which member gets full video height.
    /// </summary>
    private uint _speakerRtpTs, _speakerDemux;
    private bool _hasSpeakerRtpTs;
    /// <summary>
    /// Each pump flag makes sure its loop is started at most once for the lifetime of the object.
    /// </summary>
    private bool _sawForwardingVideo, _videoRequestPumpStarted, _heartbeatPumpStarted;
    private bool _muted, _sendVideo, _sharing, _raise, _raiseOutstanding, _raisePumpStarted;
    private bool _mediaStarted, _connected, _waitingForApproval, _sawPendingPeek, _sawActivePeek;
    private bool _disposed;
    private uint _raiseSeq;
    private int _lastLocalPreviewMs, _lastRemotePreviewMs;

    public event Action? Connected, WaitingForApproval;
    public event Action<string>? Failed;
    public event Action<bool, byte[]>? VideoPreview;
    public event Action<int, bool>? RaisedHandsChanged;
    public event Action<uint>? SpeakerChanged;
    public event Action<IReadOnlyList<uint>>? ForwardingVideoChanged;
    public event Action<GroupCallPeekInfo>? PeekUpdated;
    /// <summary>需要经 HTTP 重新 peek 时触发。</summary>
    public event Action? NeedHttpPeek;
    public event Action<uint>? RemoteMuted;
    /// <summary>
    /// 收到成员心跳：demux、音频静音、视频静音、屏幕共享。
    /// </summary>
    public event Action<uint, bool, bool, bool>? HeartbeatReceived;
    /// <summary>对端广播离开时触发。</summary>
    public event Action<uint>? LeavingReceived;
    /// <summary>收到成员表情时触发（本端发出的也会触发）。</summary>
    public event Action<uint, string>? ReactionReceived;
    /// <summary>本地 demux id。</summary>
    public uint LocalDemuxId { get { lock (_gate) return _demuxId; } }
    /// <summary>本端发送密钥的当前棘轮。</summary>
    public byte SendRatchet { get { lock (_gate) return _sendRatchet; } }
    /// <summary>懒生成本端发给其它设备的加密密钥。</summary>
    public byte[] EnsureSendSecret()
    {
        // The lock is also taken while SendEncryptedDeviceToDevice already holds _gate; this works
        // because C# Monitor locks are re-entrant.
        lock (_gate)
        {
            // A secret is generated only when none exists or its length is wrong. After that,
            // every call returns the same array, so a secret handed out to other members keeps
            // matching the one used to encrypt later messages.
            if (_sendSecret is not { Length: RingRtcFrameCrypto.SecretLength })
            {
                _sendSecret = RandomNumberGenerator.GetBytes(RingRtcFrameCrypto.SecretLength);
                _sendRatchet = 0;
                _sendFrame = RingRtcFrameCrypto.FirstFrameCounter;  // 新密钥 → 重置 frameCounter
            }
            return _sendSecret;
        }
    }
    /// <summary>绑定群 id，加密的设备间消息会携带它。</summary>
    public void BindGroupId(byte[]? groupId)
    {
        // Keeps a copy so later changes to the caller's array have no effect; an empty or null id
        // clears the binding.
        lock (_gate) _groupId = groupId is { Length: > 0 } ? groupId.ToArray() : null;
    }
    /// <summary>登记远端成员给本端加密的密钥（群环收到一枚密钥副本后调用）。</summary>
    public void AddReceiveSecret(uint demuxId, byte ratchet, ReadOnlySpan<byte> secret)
    {
        // A zero id or a secret of the wrong length is ignored. Registering again for the same
        // demux replaces both the secret and the ratchet, so catch-up restarts from the given
        // ratchet.
        if (demuxId == 0 || secret.Length != RingRtcFrameCrypto.SecretLength)
            return;
        lock (_gate)
            _recvSecrets[demuxId] = new RecvSecret(ratchet, secret.ToArray());
    }
    /// <summary>请求目标设备静音（DeviceToDevice remoteMuteRequest），不发给自己。</summary>
    public void SendRemoteMute(uint targetDemuxId)
    {
        if (targetDemuxId == 0)
            return;
        // Nothing is sent before a demux id is assigned, after disposal, or when the target is
        // this device.
        lock (_gate)
            if (_disposed || targetDemuxId == _demuxId || _demuxId == 0)
                return;
        SendEncryptedDeviceToDevice(new DeviceToDevice
        {
            RemoteMuteRequest = new RemoteMuteRequest { TargetDemuxId = targetDemuxId },
        });
    }
    /// <summary>
    /// Sends an encrypted reaction and then echoes it locally through ReactionReceived, using the
    /// value taken from the built message; a null from TryReaction means the value is dropped.
    /// </summary>
    public void SendReaction(string value)
    {
        var message = GroupCallOpaqueWire.TryReaction(value);
        if (message == null) return;
        uint self;
        lock (_gate)
        {
            if (_disposed || !_mediaStarted || _demuxId == 0) return;
            self = _demuxId;
        }
        SendEncryptedDeviceToDevice(message);
        ReactionReceived?.Invoke(self, message.Reaction.Value);
    }
    /// <summary>
    /// Stores the flag and, once media is running, sends a heartbeat right away so others see the
    /// change without waiting for the next one-second tick.
    /// </summary>
    public void SetMuted(bool muted) { bool hb; lock (_gate) { _muted = muted; hb = _mediaStarted && !_disposed; } if (hb) SendHeartbeat(); }
    public void SetCameraMuted(bool muted)
    {
        bool start;
        // Unmuting also sets _sendVideo, so a later StartMedia opens the camera. Muting does not
        // close the camera: frames keep arriving and OnVideoCaptured replaces them with black. The
        // camera opens here only while media runs, nothing is being shared, and no camera is open
        // yet.
        lock (_gate) { _cameraMuted = muted; if (!muted) _sendVideo = true; start = _mediaStarted && !muted && !_sharing && _videoIo is null; }
        if (start) StartCamera();
        bool hb; lock (_gate) hb = _mediaStarted && !_disposed;
        if (hb) SendHeartbeat();
    }
    public void SetScreenSharing(bool sharing)
    {
        bool startScreen, startCamera;
        RingRtcScreenIo? old;
        lock (_gate)
        {
            // Repeating the current state does nothing, so the marker reset and the heartbeat
            // happen only on a real change.
            if (_sharing == sharing) return;
            _sharing = sharing;
            _videoMarker = true;
            if (sharing)
            {
                old = null;
                _sendVideo = true;
                startScreen = _mediaStarted;
                startCamera = false;
            }
            else
            {
                // The screen source is detached under the lock and disposed outside it, so its
                // capture callback never runs while _gate is held.
                old = _screenIo;
                _screenIo = null;
                startScreen = false;
                // When sharing stops, the camera is reopened only if it is unmuted and not already
                // open; otherwise no video is sent.
                startCamera = _mediaStarted && !_cameraMuted && _videoIo is null;
            }
        }
        old?.Dispose();
        if (startScreen) StartScreen(); else if (startCamera) StartCamera();
        bool hb; lock (_gate) hb = _mediaStarted && !_disposed;
        if (hb) SendHeartbeat();
    }
    /// <summary>
    /// Every call increments _raiseSeq and marks the state outstanding. The raise pump keeps
    /// resending until a RaisedHands report arrives whose TargetSeqnum is at least _raiseSeq.
    /// </summary>
    public void SetRaisedHand(bool raise)
    {
        bool sendNow;
        lock (_gate) { _raise = raise; _raiseSeq++; _raiseOutstanding = true; sendNow = _mediaStarted && !_disposed; }
        if (sendNow) SendRaiseHand();
        // Before media starts, this returns without starting a loop; StartMedia later sends the
        // outstanding state and starts the pump itself.
        EnsureRaisePump();
    }

    /// <summary>
    /// Returns null after raising Failed and disposing on any join, key or ICE setup failure;
    /// cancellation of the join callback disposes without Failed and rethrows.
    /// </summary>
    public async Task<GroupCallJoinInfo?> JoinAsync(IReadOnlyList<CallingIceServer> iceServers, Func<string, string, byte[], CancellationToken, Task<GroupCallJoinInfo?>> join, CancellationToken cancellationToken, bool sendVideo = false, bool waitForApproval = false)
    {
        ThrowIfDisposed();
        // With sendVideo the camera counts as wanted and unmuted, so StartMedia opens it once
        // connected.
        lock (_gate) if (sendVideo) { _sendVideo = true; _cameraMuted = false; }
        // Fresh key pair for each join; its raw public key travels through the join callback, and
        // its private key later derives the SRTP keys.
        var dhe = Curve25519.GenerateKeyPair();
        var ice = new RingRtcIceAgent(true);
        ice.Connected += OnIceConnected; ice.MediaReceived += OnMedia;
        // The agent is kept only if Dispose has not already run; otherwise it is released and the
        // join throws.
        lock (_gate) { if (_disposed) { ice.Dispose(); throw new ObjectDisposedException(nameof(RingRtcGroupCall)); } _ice = ice; }
        ice.Start(iceServers ?? Array.Empty<CallingIceServer>());
        GroupCallJoinInfo info;
        try
        {
            // The callback gets the local ICE ufrag, password and public key. A null result is
            // treated as a failure through the throw and is caught as a join failure.
            info = await join(ice.Ufrag, ice.Pwd, dhe.PublicKeyRaw, cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException("群通话加入失败");
        }
        catch (OperationCanceledException) { Dispose(); throw; }
        catch { FailAndDispose("群通话加入失败"); return null; }
        // The status comparison ignores case, so "pending" and "PENDING" both count.
        var pending = string.Equals(info.ClientStatus, "PENDING", StringComparison.OrdinalIgnoreCase);
        // An inactive join continues only when waitForApproval is set and the status is pending.
        // Otherwise the message is chosen in order: blocked first, then pending, then the generic
        // not-connected text.
        if (!info.IsActive && !(waitForApproval && pending)) { FailAndDispose(info.IsBlocked ? "已被管理员移出" : pending ? "等待管理员同意加入" : "群通话尚未接上"); return null; }
        // Marks the session as waiting, so OnIceConnected holds media back until ObservePeek finds
        // the local id among the active members.
        if (pending) lock (_gate) _waitingForApproval = true;
        if (info.UdpAddresses.Count == 0) { FailAndDispose("群通话加入失败"); return null; }
        RingRtcGroupSrtpMaterial srtp;
        // The key context is the client public key followed by the server public key; any failure
        // in the derivation ends the join.
        try { srtp = RingRtcSrtpKeys.NegotiateGroup(dhe.PrivateKey, info.ServerDhePublicKey, [.. dhe.PublicKeyRaw, .. info.ServerDhePublicKey]); }
        catch { FailAndDispose("群通话加入失败"); return null; }
        lock (_gate)
        {
            if (_disposed) return null;
            _demuxId = info.DemuxId;
            _sendSrtp = new RingRtcSrtpContext(srtp.ClientKey, srtp.ClientSalt);
            _recvSrtp = new RingRtcSrtpContext(srtp.ServerKey, srtp.ServerSalt);
            // Sequence numbers start in 1..32766 and timestamps in 1..int.MaxValue-1, drawn
            // separately for each of the four streams.
            _seq = (ushort)RandomNumberGenerator.GetInt32(1, 32767); _timestamp = (uint)RandomNumberGenerator.GetInt32(1, int.MaxValue);
            _videoSeq = (ushort)RandomNumberGenerator.GetInt32(1, 32767); _videoTimestamp = (uint)RandomNumberGenerator.GetInt32(1, int.MaxValue);
            _dataSeq = (ushort)RandomNumberGenerator.GetInt32(1, 32767); _dataTimestamp = (uint)RandomNumberGenerator.GetInt32(1, int.MaxValue);
            _throughSeq = (ushort)RandomNumberGenerator.GetInt32(1, 32767); _throughTs = (uint)RandomNumberGenerator.GetInt32(1, int.MaxValue);
        }
        // Adds every SFU UDP address as a remote candidate after setting the server's ICE
        // credentials.
        try { ice.SetRemoteCredentials(info.IceUfrag, info.IcePwd); foreach (var endpoint in info.UdpAddresses) ice.AddRemoteHost(endpoint); }
        catch { FailAndDispose("群通话加入失败"); return null; }
        var timeout = new CancellationTokenSource();
        lock (_gate) { if (_disposed) { timeout.Dispose(); return null; } _connectTimeout = timeout; }
        // If ICE has not connected after 45 seconds, the call fails; OnIceConnected and Dispose
        // cancel this timer, and the cancellation is swallowed.
        _ = Task.Run(async () => { try { await Task.Delay(TimeSpan.FromSeconds(45), timeout.Token).ConfigureAwait(false); FailAndDispose("群通话连接超时"); } catch (OperationCanceledException) { } });
        return info;
    }

    public void Dispose()
    {
        // The leave messages go out before _disposed is set, because SendDataToSfu and
        // SendEncryptedDeviceToDevice return without sending once the object is disposed.
        lock (_gate) { if (_disposed) return; }
        // 挂断时向其它成员广播 Leaving，让它们及时移除本端。
        SendLeavingThroughSfu();
        // Leave 发两次，降低 UDP 丢包导致 SFU 迟迟不移除本端的概率。
        SendLeaveToSfu();
        SendLeaveToSfu();
        CancellationTokenSource? media, timer; RingRtcIceAgent? ice; RingRtcOpusCodec? opus; RingRtcAudioIo? audio; RingRtcH264Codec? h264; RingRtcVideoIo? video; RingRtcScreenIo? screen;
        lock (_gate)
        {
            // Checked again because another Dispose may have finished while the leave messages
            // were being sent.
            if (_disposed) return; _disposed = true;
            media = _mediaCts; timer = _connectTimeout; ice = _ice; opus = _opus; audio = _audio; h264 = _h264; video = _videoIo; screen = _screenIo;
            // Every reference is cleared under the lock; the resources are released afterwards
            // outside it, so capture or network callbacks cannot block on _gate during disposal.
            _mediaCts = null; _connectTimeout = null; _ice = null; _opus = null; _audio = null; _h264 = null; _h264Assembler = null; _videoIo = null; _screenIo = null; _sendSrtp = null; _recvSrtp = null; _sendSecret = null; _recvSecrets.Clear(); _leavingDemux.Clear(); _groupId = null;
        }
        // Tokens are cancelled before disposal so the timer and the loops exit through their
        // OperationCanceledException handlers.
        try { timer?.Cancel(); } catch { }
        try { media?.Cancel(); } catch { }
        timer?.Dispose(); media?.Dispose(); ice?.Dispose(); opus?.Dispose(); audio?.Dispose(); h264?.Dispose(); video?.Dispose(); screen?.Dispose();
    }

    private void OnIceConnected()
    {
        // Only the first connection counts, so repeated ICE connected events do not start media
        // twice.
        lock (_gate) { if (_disposed || _connected) return; _connected = true; }
        try { _connectTimeout?.Cancel(); } catch { }
        bool waiting; lock (_gate) waiting = _waitingForApproval;
        // While approval is pending, media is held back; ObservePeek starts it once admission
        // shows up in a peek.
        if (waiting) WaitingForApproval?.Invoke(); else { StartMedia(); Connected?.Invoke(); }
    }

    /// <summary>用 peek 同步 SFU 成员名单：名单变化时重发视频请求，并处理等待室放行、拒绝与被移出。</summary>
    public void ObservePeek(GroupCallPeekInfo peek)
    {
        // The flags are set under the lock and acted on after it, because failing, sending and
        // raising events all leave the lock first.
        var becameConnected = false;
        var gateClosed = false;
        var removed = false;
        var needVideoRequest = false;
        lock (_gate)
        {
            if (_disposed) return;
            var ids = peek.ActiveDemuxIds;
            var newIds = new HashSet<uint>();
            // Zero and the local id are filtered out, so _remoteDemux only ever holds other
            // members.
            foreach (var id in ids)
                if (id != 0 && id != _demuxId)
                    newIds.Add(id);
            // A new video request is sent only when the set of members has actually changed.
            if (!_remoteDemux.SetEquals(newIds))
            {
                _remoteDemux.Clear();
                foreach (var id in newIds) _remoteDemux.Add(id);
                needVideoRequest = true;
            }
            if (_waitingForApproval)
            {
                // Admission is detected when the local id appears among the active ids. Media
                // starts here only if ICE is already up; if not, OnIceConnected starts it because
                // waiting is now false.
                if (ids.Contains(_demuxId)) { _waitingForApproval = false; becameConnected = _connected; }
                else if (_sawPendingPeek && peek.Joiners.All(joiner => joiner.DemuxId != _demuxId)) gateClosed = true;
                // Denial is inferred only after the local id has once appeared among the joiners.
                // For example: seen pending in one peek, then absent from both joiners and active
                // ids in the next peek, means the gate closed.
                if (peek.Joiners.Any(joiner => joiner.DemuxId == _demuxId)) _sawPendingPeek = true;
            }
            else if (_sawActivePeek && !ids.Contains(_demuxId)) removed = true;
            // Removal is inferred only after the local id has once been active, so a peek that
            // arrives before the SFU lists the device does not end the call.
            if (ids.Contains(_demuxId)) _sawActivePeek = true;
        }
        if (gateClosed) { FailAndDispose("管理员已拒绝加入"); return; }
        if (removed) { FailAndDispose("管理员已移出"); return; }
        if (needVideoRequest) SendVideoRequest();
        if (!becameConnected) return;
        StartMedia();
        Connected?.Invoke();
    }

    /// <summary>管理员放行/拒绝/移除/封禁客户端（DeviceToSfu.GenericAdminAction）。</summary>
    public void ApprovePending(uint demuxId) => SendAdminAction(AdminKind.Approve, demuxId);
    /// <summary>
    /// Each admin call is dropped for id zero, for the local id, before media starts, or after
    /// disposal.
    /// </summary>
    public void DenyPending(uint demuxId) => SendAdminAction(AdminKind.Deny, demuxId);
    public void RemoveClient(uint demuxId) => SendAdminAction(AdminKind.Remove, demuxId);
    public void BlockClient(uint demuxId) => SendAdminAction(AdminKind.Block, demuxId);

    private void SendAdminAction(AdminKind kind, uint demuxId)
    {
        if (demuxId == 0)
            return;
        DeviceToSfu message;
        lock (_gate)
        {
            if (_disposed || !_mediaStarted || demuxId == _demuxId)
                return;
            var action = new DeviceToSfu.Types.GenericAdminAction { TargetDemuxId = demuxId };
            // Builds the DeviceToSfu message under the lock and sends it after release, as the
            // other senders do.
            message = kind switch
            {
                AdminKind.Approve => new DeviceToSfu { Approve = action },
                AdminKind.Deny => new DeviceToSfu { Deny = action },
                AdminKind.Remove => new DeviceToSfu { Remove = action },
                _ => new DeviceToSfu { Block = action },
            };
        }
        SendDataToSfu(message.ToByteArray());
    }

    /// <summary>
    /// Runs once; later calls and calls after disposal return at once.
    /// </summary>
    private void StartMedia()
    {
        bool camera, screen;
        lock (_gate)
        {
            if (_disposed || _mediaStarted) return;
            _mediaStarted = true; _mediaCts = new CancellationTokenSource();
            // The Opus codec is reused if it already exists. The H264 codec may come back null, in
            // which case video encode and decode are skipped.
            _opus ??= new RingRtcOpusCodec(); _h264 = RingRtcH264Codec.TryCreate(); _h264Assembler = new RingRtcH264Assembler();
            // A null audio device means no capture; the loop at the end then supplies silence
            // instead.
            _audio = RingRtcAudioIo.TryStart(); if (_audio != null) _audio.Captured += OnCaptured;
            camera = _sendVideo && !_cameraMuted; screen = _sharing;
        }
        // Camera and screen start outside the lock because opening devices and subscribing to
        // capture must not run under _gate.
        if (camera) StartCamera(); if (screen) StartScreen();
        bool sendRaise;
        lock (_gate) sendRaise = _raiseOutstanding;
        if (sendRaise) SendRaiseHand();
        EnsureRaisePump();
        SendVideoRequest();
        EnsureVideoRequestPump();
        SendHeartbeat();
        EnsureHeartbeatPump();
        // Returns here when a capture device exists; its Captured callback then drives audio
        // sending.
        if (_audio != null) return;
        var ct = _mediaCts.Token;
        // Without a microphone, a loop encodes a zero-filled frame every 20 ms so the audio stream
        // keeps flowing; errors other than cancellation are ignored and the loop goes on.
        _ = Task.Run(async () => { while (!ct.IsCancellationRequested) { try { SendPcm(new short[RingRtcOpusCodec.FrameSamples]); await Task.Delay(20, ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; } catch { } } }, ct);
    }

    private void StartCamera()
    {
        // Returns if a camera is already open. The codec and assembler are created on demand,
        // because the camera can start before StartMedia has made them.
        lock (_gate) { if (_disposed || _videoIo != null) return; _h264 ??= RingRtcH264Codec.TryCreate(); _h264Assembler ??= new RingRtcH264Assembler(); _videoMarker = true; }
        var io = RingRtcVideoIo.Start();
        // Opening the camera happens outside the lock; if another thread stored a camera first or
        // Dispose ran in the meantime, the new one is released.
        lock (_gate) { if (_disposed || _videoIo != null) { io.Dispose(); return; } _videoIo = io; }
        // Camera frames are ignored while sharing, so only screen frames reach the encoder then.
        io.Captured += frame => { bool sharing; lock (_gate) sharing = _sharing; if (!sharing) OnVideoCaptured(frame); };
    }

    private void StartScreen()
    {
        lock (_gate) { if (_disposed || _screenIo != null || !_sharing) return; _h264 ??= RingRtcH264Codec.TryCreate(); _h264Assembler ??= new RingRtcH264Assembler(); _videoMarker = true; }
        // A screen source that fails to start leaves _sharing true with no video source open.
        var screen = RingRtcScreenIo.TryStart(); if (screen == null) return;
        screen.Captured += OnVideoCaptured;
        // The handler is attached before storing; if sharing stopped, a source already exists, or
        // disposal happened in the meantime, the new source is released.
        lock (_gate) { if (_disposed || !_sharing || _screenIo != null) { screen.Dispose(); return; } _screenIo = screen; }
    }

    /// <summary>
    /// Captured audio is replaced by silence while muted; SendPcm then sends the fixed DTX packet
    /// instead of encoding it.
    /// </summary>
    private void OnCaptured(short[] pcm) { bool muted; lock (_gate) muted = _muted; SendPcm(muted ? new short[RingRtcOpusCodec.FrameSamples] : pcm); }
    private void SendPcm(short[] pcm)
    {
        RingRtcOpusCodec? opus; bool muted;
        lock (_gate) { opus = _opus; muted = _muted; }
        if (opus is null) return;
        // 静音时发送 Opus DTX 帧，保持 RTP 时间戳连续。
        byte[] packet;
        // Encoder exceptions and empty output both fall back to the DTX packet, so every 20 ms
        // tick still sends one packet.
        try { packet = muted ? OpusDtx20Ms : opus.Encode(pcm); } catch { packet = OpusDtx20Ms; }
        if (packet.Length == 0)
            packet = OpusDtx20Ms;
        SendOpus(packet);
    }

    private void SendOpus(ReadOnlySpan<byte> opus)
    {
        RingRtcSrtpContext? srtp; RingRtcIceAgent? ice; ushort seq; uint ts, demux; bool marker;
        lock (_gate)
        {
            // Nothing is sent before SRTP keys and ICE exist or after disposal.
            srtp = _sendSrtp; ice = _ice; if (srtp == null || ice == null || _disposed) return;
            // The timestamp moves forward by FrameSamples per packet and the ushort sequence wraps
            // naturally; only the first packet gets the marker.
            seq = _seq++; ts = _timestamp; _timestamp += RingRtcOpusCodec.FrameSamples; demux = _demuxId; marker = _marker; _marker = false;
        }
        // Audio goes out with payload type 102 and the demux id as ssrc; send failures are
        // swallowed.
        try
        { var rtp = RingRtcRtp.Build(seq, ts, demux, 102, opus, marker); ice.SendMedia(srtp.ProtectRtp(rtp)); }
        catch { }
    }

    private void OnVideoCaptured(RingRtcVideoFrame frame)
    {
        RingRtcH264Codec? codec; bool black;
        // Black frames are used only when the camera is muted and nothing is being shared.
        lock (_gate) { codec = _h264; black = _cameraMuted && !_sharing; }
        // 摄像头关闭时预览显示 640×480 黑帧。
        var preview = black ? new RingRtcVideoFrame(new byte[RingRtcVideoIo.Width * RingRtcVideoIo.Height * 4], RingRtcVideoIo.Width, RingRtcVideoIo.Height, RingRtcVideoIo.Width * 4) : frame;
        // Both the local preview and the remote preview are made as JPEG with 320 as the size
        // argument, and ShouldEmitPreview decides whether each one is raised.
        var jpeg = RingRtcVideoIo.ToJpeg(preview.Bgra, preview.Width, preview.Height, preview.Stride, 320);
        if (jpeg is { Length: > 0 } && ShouldEmitPreview(true)) VideoPreview?.Invoke(true, jpeg);
        if (codec is not { CanEncode: true }) return;
        try
        {
            // The encoder gets either a black NV12 frame or the captured frame converted from
            // BGRA; it never gets the black preview buffer.
            var nv12 = black ? RingRtcH264Codec.BlackNv12() : RingRtcH264Codec.BgraToNv12(frame.Bgra, frame.Width, frame.Height, frame.Stride);
            // A black frame, or a pending marker after a source change, is passed to the encoder
            // as true.
            var annexB = codec.EncodeNv12(nv12, black || _videoMarker);
            if (annexB.Length == 0) return;
            SendH264(annexB);
        }
        catch { }
    }

    private void SendH264(ReadOnlySpan<byte> annexB)
    {
        RingRtcSrtpContext? srtp; RingRtcIceAgent? ice; uint timestamp, demux;
        lock (_gate)
        {
            srtp = _sendSrtp; ice = _ice; if (srtp == null || ice == null || _disposed) return;
            // Video is sent with ssrc demux plus 2. All packets of one frame share a timestamp,
            // which then moves forward by 6000.
            timestamp = _videoTimestamp; demux = _demuxId + 2; _videoTimestamp += 6000; _videoMarker = false;
        }
        // The access unit is split into packets of at most 1200 bytes. Each packet takes its own
        // sequence number, and a failed send skips only that packet.
        foreach (var (packet, marker) in RingRtcH264Assembler.Packetize(annexB, 1200))
        {
            try
            {
                ushort seq; lock (_gate) seq = _videoSeq++;
                var rtp = RingRtcRtp.Build(seq, timestamp, demux, RingRtcOpaque.H264PayloadType, packet, marker);
                ice.SendMedia(srtp.ProtectRtp(rtp));
            }
            catch { }
        }
    }

    private void OnMedia(byte[] payload)
    {
        RingRtcSrtpContext? srtp; RingRtcOpusCodec? opus; RingRtcAudioIo? audio; RingRtcH264Codec? h264; RingRtcH264Assembler? assembler; uint selfMedia, selfThrough;
        // Snapshots the receive context and codecs under the lock, so decryption and decoding run
        // without holding it.
        lock (_gate) { srtp = _recvSrtp; opus = _opus; audio = _audio; h264 = _h264; assembler = _h264Assembler; selfMedia = _demuxId; selfThrough = _demuxId + 2; }
        // Packets that fail to decrypt or parse as RTP are dropped without notice.
        if (srtp == null || !srtp.TryUnprotectRtp(payload, out var unprotected) || unprotected == null || !RingRtcRtp.TryGetPayload(unprotected, out var payloadType, out var ssrc, out var marker, out var body)) return;
        // Payload type 101 with ssrc 1 is a control message from the SFU; other type 101 ssrcs may
        // be forwarded member messages.
        if (payloadType == 101 && ssrc == 1)
        {
            // SFU → 设备的数据消息（ssrc=1），RTP 时间戳用于给发言人更新排序。
            var ts = BinaryPrimitives.ReadUInt32BigEndian(unprotected.AsSpan(4, 4));
            // The timestamp is bytes 4..7 of the RTP header, read big-endian.
            HandleSfuToDevice(body, ts);
            return;
        }
        // 经 SFU 转发的成员间消息
        if (payloadType == 101
            && RingRtcOpaque.TryThroughSfuDemux(ssrc, out var fromDemux)
            && fromDemux != selfMedia)
        {
            // The sender's demux is recovered from the forwarding ssrc; this device's own
            // forwarded messages are skipped.
            HandleDeviceToDevice(fromDemux, body);
            return;
        }
        if (payloadType == 102)
        {
            // Audio whose ssrc is the local demux id is treated as this device's own and never
            // played.
            if (opus == null || ssrc == selfMedia) return;
            try { var pcm = opus.Decode(body, false); audio?.Play(pcm); } catch { }
        }
        else if (RingRtcOpaque.IsH264PayloadType(payloadType) && assembler != null && ssrc != selfThrough)
        {
            // 已收到转发名单后，只接受名单内成员的视频（视频 ssrc = demux + 2）。
            lock (_gate)
                if (_sawForwardingVideo && !_forwardingVideo.Contains(ssrc - 2))
                    return;
            // Packets are collected by RTP timestamp until the marker completes a frame; the
            // decoded picture then becomes a remote JPEG preview. Decoder errors drop the frame.
            try { if (assembler.Add(body, BinaryPrimitives.ReadUInt32BigEndian(unprotected.AsSpan(4, 4)), marker, out var access) && access != null && h264 is { CanDecode: true } && h264.TryDecode(access, out var pixels, out var width, out var height, out var stride) && pixels != null) { var jpeg = RingRtcVideoIo.ToJpeg(pixels, width, height, stride, 320); if (jpeg is { Length: > 0 } && ShouldEmitPreview(false)) VideoPreview?.Invoke(false, jpeg); } } catch { }
        }
    }

    private void SendRaiseHand()
    {
        DeviceToSfu message;
        lock (_gate)
        {
            if (_disposed || !_mediaStarted) return;
            // Every send carries the current raise state together with the latest sequence number,
            // so resends are idempotent.
            message = new DeviceToSfu { RaiseHand = new DeviceToSfu.Types.RaiseHand { Raise = _raise, Seqnum = _raiseSeq } };
        }
        SendDataToSfu(message.ToByteArray());
    }

    private void SendVideoRequest()
    {
        DeviceToSfu message;
        lock (_gate)
        {
            if (_disposed || !_mediaStarted) return;
            // 当前发言人（不在名单内则取名单第一个）按 OverlayVideoHeight 请求，其余成员高度为 0。
            uint speaker = 0;
            // The reported speaker is used only if it is a remote member in the current list.
            // Otherwise the first id from the set is used; HashSet order is not defined.
            if (_speakerDemux != 0 && _speakerDemux != _demuxId && _remoteDemux.Contains(_speakerDemux))
                speaker = _speakerDemux;
            else
                foreach (var id in _remoteDemux) { speaker = id; break; }
            // Example: members {5, 9} with speaker 9 give 9 OverlayVideoHeight and 5 height 0.
            // With no members, the speaker height is also 0.
            var request = new DeviceToSfu.Types.VideoRequestMessage { MaxKbps = NormalMaxReceiveKbps, ActiveSpeakerHeight = speaker == 0 ? (uint)0 : OverlayVideoHeight };
            foreach (var demux in _remoteDemux)
                request.Requests.Add(new DeviceToSfu.Types.VideoRequestMessage.Types.VideoRequest { DemuxId = demux, Height = demux == speaker ? OverlayVideoHeight : (uint)0 });
            message = new DeviceToSfu { VideoRequest = request };
        }
        SendDataToSfu(message.ToByteArray());
    }

    /// <summary>
    /// Called twice from Dispose; each call uses the next data sequence number.
    /// </summary>
    private void SendLeaveToSfu()
        => SendDataToSfu(new DeviceToSfu { Leave = new DeviceToSfu.Types.LeaveMessage() }.ToByteArray());

    /// <summary>发给 SFU 的 DeviceToSfu 数据包：ssrc=1，PT=101。</summary>
    private void SendDataToSfu(ReadOnlySpan<byte> payload)
    {
        // SFU control stream: ssrc 1, payload type 101, no marker; both the timestamp and the
        // sequence number rise by one per message.
        RingRtcSrtpContext? srtp; RingRtcIceAgent? ice; ushort seq; uint ts;
        lock (_gate)
        {
            srtp = _sendSrtp; ice = _ice; if (srtp == null || ice == null || _disposed) return;
            seq = _dataSeq++; ts = _dataTimestamp++;
        }
        try { var datagram = RingRtcRtp.Build(seq, ts, 1, 101, payload, false); ice.SendMedia(srtp.ProtectRtp(datagram)); } catch { }
    }

    /// <summary>经 SFU 转发给其它成员的数据包（PT=101）；载荷已由调用者加密。</summary>
    private void SendDataThroughSfu(uint demuxId, ReadOnlySpan<byte> payload)
    {
        // Forwarded messages use their own counters and an ssrc derived from the sender's demux
        // id; a zero demux id sends nothing.
        RingRtcSrtpContext? srtp; RingRtcIceAgent? ice; ushort seq; uint ts;
        lock (_gate)
        {
            srtp = _sendSrtp; ice = _ice; if (srtp == null || ice == null || _disposed || demuxId == 0) return;
            seq = _throughSeq++; ts = _throughTs++;
        }
        try { var datagram = RingRtcRtp.Build(seq, ts, RingRtcOpaque.ThroughSfuSsrc(demuxId), 101, payload, false); ice.SendMedia(srtp.ProtectRtp(datagram)); } catch { }
    }

    /// <summary>
    /// Decrypts a forwarded message with the sender's registered secret, ratcheting forward if
    /// needed, and then handles each field that is present.
    /// </summary>
    private void HandleDeviceToDevice(uint fromDemux, ReadOnlySpan<byte> body)
    {
        RecvSecret recv;
        uint selfDemux;
        byte sealedRatchet;
        lock (_gate)
        {
            selfDemux = _demuxId;
            // Messages from senders with no registered secret are dropped.
            if (!_recvSecrets.TryGetValue(fromDemux, out recv)) return;
        }
        // A body shorter than the footer cannot hold the ratchet byte and is dropped.
        if (body.Length < RingRtcFrameCrypto.FooterLength) return;
        // 倒数第 21 字节是发送方的棘轮序号；本端最多向前推进 8 步追上。
        sealedRatchet = body[body.Length - RingRtcFrameCrypto.FooterLength];
        var secret = recv.Secret;
        var ratchet = recv.Ratchet;
        var advanced = 0;
        // Example: stored ratchet 3 and message ratchet 5 take two Ratchet steps. Message ratchet
        // 12 stops at 11 after eight steps and is dropped. A message ratchet below the stored one
        // never matches and is dropped.
        while (ratchet < sealedRatchet && advanced < 8)
        {
            secret = RingRtcFrameCrypto.Ratchet(secret);
            ratchet++;
            advanced++;
        }
        if (ratchet != sealedRatchet) return;
        if (!RingRtcFrameCrypto.TryDecrypt(secret, body, out var plaintext, out _, out _)) return;
        // The advanced secret is stored only after decryption succeeds, so an undecryptable
        // message leaves the stored state unchanged.
        if (advanced > 0) lock (_gate) _recvSecrets[fromDemux] = new RecvSecret(ratchet, secret);
        DeviceToDevice message;
        try { message = DeviceToDevice.Parser.ParseFrom(plaintext); }
        catch (InvalidProtocolBufferException) { return; }
        // A single message can carry several fields; heartbeat, leaving, reaction and mute request
        // are each handled on their own.
        if (message.Heartbeat is { } heartbeat) HeartbeatReceived?.Invoke(fromDemux, heartbeat.AudioMuted, heartbeat.VideoMuted, heartbeat.SharingScreen);
        if (message.Leaving is not null) ApplyLeaving(fromDemux);
        if (message.Reaction is { } reaction && GroupCallOpaqueWire.TryReaction(reaction.Value) is { } parsed)
            ReactionReceived?.Invoke(fromDemux, parsed.Reaction.Value);
        // Only a mute request aimed at this device applies; SetMuted also sends a heartbeat that
        // shows the new state.
        if (message.RemoteMuteRequest is not { } request || request.TargetDemuxId != selfDemux) return;
        SetMuted(true);
        RemoteMuted?.Invoke(fromDemux);
    }

    /// <summary>外部观察到成员离开；群 id 不匹配时忽略，不处理本端。</summary>
    public void ObserveLeaving(uint demuxId, ReadOnlySpan<byte> groupId)
    {
        // Rejected for zero, for the local id, or after disposal; a group id mismatch drops the
        // event only when both ids are non-empty.
        lock (_gate)
        {
            if (_disposed || demuxId == 0 || demuxId == _demuxId) return;
            var current = _groupId;
            if (current is { Length: > 0 } && !groupId.IsEmpty && !groupId.SequenceEqual(current)) return;
        }
        ApplyLeaving(demuxId);
    }

    /// <summary>
    /// Handles a member's departure once, from either a forwarded message or an outside report,
    /// then triggers a peek now and another two seconds later.
    /// </summary>
    private void ApplyLeaving(uint demuxId)
    {
        CancellationToken ct;
        bool first;
        lock (_gate)
        {
            if (_disposed || demuxId == 0 || demuxId == _demuxId) return;
            // Add returns false for an id already seen, so repeated reports trigger nothing; the
            // set is cleared only by Dispose.
            first = _leavingDemux.Add(demuxId); ct = _mediaCts?.Token ?? CancellationToken.None;
        }
        if (!first) return;
        // 对端主动离开：立即对账一次成员名单。
        NeedHttpPeek?.Invoke();
        LeavingReceived?.Invoke(demuxId);
        // Before media starts there is no token, so only the immediate peek request is made.
        if (ct == CancellationToken.None) return;
        // 2 秒后再对账一次，等待 SFU 更新名单。
        _ = Task.Run(async () => { try { await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false); } catch (OperationCanceledException) { return; } NeedHttpPeek?.Invoke(); }, ct);
    }

    /// <summary>挂断时向其它成员广播 Leaving。</summary>
    private void SendLeavingThroughSfu()
    {
        // No Leaving is broadcast before a demux id exists.
        lock (_gate) if (_disposed || _demuxId == 0) return;
        SendEncryptedDeviceToDevice(GroupCallOpaqueWire.LeavingRtp());
    }

    private void EnsureRaisePump()
    {
        CancellationToken ct;
        lock (_gate)
        {
            // Tied to the media token, so Dispose stops the loop by cancelling _mediaCts.
            if (_raisePumpStarted || _disposed || !_mediaStarted || _mediaCts == null) return;
            _raisePumpStarted = true; ct = _mediaCts.Token;
        }
        // 每 500ms 重发举手状态，直到 SFU 回报的 seqnum 追上本端。
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try { await Task.Delay(500, ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
                bool outstanding;
                lock (_gate) outstanding = _raiseOutstanding && !_disposed;
                // Resends stop once a RaisedHands report clears _raiseOutstanding in
                // HandleSfuToDevice.
                if (outstanding) SendRaiseHand();
            }
        }, ct);
    }

    /// <summary>
    /// Resends the video request every second for as long as media runs, so a lost request is
    /// repaired on the next tick.
    /// </summary>
    private void EnsureVideoRequestPump()
    {
        CancellationToken ct;
        lock (_gate)
        {
            if (_videoRequestPumpStarted || _disposed || !_mediaStarted || _mediaCts == null) return;
            _videoRequestPumpStarted = true; ct = _mediaCts.Token;
        }
        // 每秒重发一次视频请求。
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
                bool active;
                lock (_gate) active = !_disposed && _mediaStarted;
                if (active) SendVideoRequest();
            }
        }, ct);
    }

    /// <summary>
    /// Sends the local audio, video and sharing state; the values are read together under one lock
    /// so the three flags match.
    /// </summary>
    private void SendHeartbeat()
    {
        bool audioMuted, videoMuted, sharing;
        lock (_gate)
        {
            if (_disposed || !_mediaStarted || _demuxId == 0) return;
            audioMuted = _muted; videoMuted = _cameraMuted; sharing = _sharing;
        }
        SendEncryptedDeviceToDevice(GroupCallOpaqueWire.Heartbeat(audioMuted, videoMuted, sharing, null));
    }

    /// <summary>
    /// Starts the one-second heartbeat loop at most once, tied to the media token.
    /// </summary>
    private void EnsureHeartbeatPump()
    {
        CancellationToken ct;
        lock (_gate)
        {
            if (_heartbeatPumpStarted || _disposed || !_mediaStarted || _mediaCts == null) return;
            _heartbeatPumpStarted = true; ct = _mediaCts.Token;
        }
        // 每秒向其它成员发送一次心跳。
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
                bool active;
                lock (_gate) active = !_disposed && _mediaStarted;
                if (active) SendHeartbeat();
            }
        }, ct);
    }

    /// <summary>用本端发送密钥加密 DeviceToDevice 消息，经 SFU 转发给其它成员。</summary>
    private void SendEncryptedDeviceToDevice(DeviceToDevice inner)
    {
        // Secret, ratchet, counter, demux and group id are all taken under one lock, so each
        // message has a unique counter for the secret it is encrypted with.
        byte[] secret;
        byte ratchet;
        uint frameCounter, demux;
        byte[]? groupId;
        lock (_gate)
        {
            if (_disposed || _demuxId == 0) return;
            // Re-enters _gate through EnsureSendSecret, which may create the secret and reset the
            // counter before one is taken.
            secret = EnsureSendSecret();
            ratchet = _sendRatchet;
            frameCounter = _sendFrame++;
            demux = _demuxId;
            groupId = _groupId;
        }
        // 未带群 id 的消息补上已绑定的群 id。
        if (groupId is { Length: > 0 } && inner.GroupId.Length == 0)
            inner.GroupId = ByteString.CopyFrom(groupId);
        // The caller's message object is changed in place when the group id is filled in.
        var plaintext = inner.ToByteArray();
        var body = RingRtcFrameCrypto.Encrypt(secret, ratchet, frameCounter, plaintext);
        SendDataThroughSfu(demux, body);
    }

    /// <summary>
    /// Fields are handled in this order: speaker, link revoked or expired, peek, current devices,
    /// removal, raised hands; a failure step ends processing.
    /// </summary>
    private void HandleSfuToDevice(ReadOnlySpan<byte> body, uint rtpTimestamp)
    {
        SfuToDevice message;
        try { message = SfuToDevice.Parser.ParseFrom(body); } catch (InvalidProtocolBufferException) { return; }
        // Only a non-zero speaker id is applied, using the RTP timestamp of the carrying packet
        // for ordering.
        if (message.Speaker is { DemuxId: not 0 } speaker) HandleSpeaker(rtpTimestamp, speaker.DemuxId);
        if (message.DeviceJoinedOrLeft is { PeekInfo: { } peek })
        {
            var info = ToPeekInfo(peek);
            if (info.CallLinkRevoked == true) { FailAndDispose("通话链接已撤销"); return; }
            // A revoked link fails first; otherwise the link's expiry is checked.
            if (CallLinkExpire.IsExpired(info.CallLinkExpirationUnixSeconds, null)) { FailAndDispose("通话链接已过期"); return; }
        }
        // A join or leave event with peek data is applied directly; one without peek data asks for
        // an HTTP peek instead.
        if (message.DeviceJoinedOrLeft is { PeekInfo: { } } joined) { var info = ToPeekInfo(joined.PeekInfo); ObservePeek(info); PeekUpdated?.Invoke(info); }
        else if (message.DeviceJoinedOrLeft is not null) NeedHttpPeek?.Invoke();
        if (message.CurrentDevices is { } currentDevices) HandleCurrentDevices(currentDevices);
        // Removal while waiting is reported as a denial, otherwise as a removal; this ends the
        // call.
        if (message.Removed is not null) { bool pending; lock (_gate) pending = _waitingForApproval; FailAndDispose(pending ? "管理员已拒绝加入" : "管理员已移出"); return; }
        if (message.RaisedHands is not { } raised) return;
        int count; bool local;
        lock (_gate)
        {
            // Example: local seq 4 with TargetSeqnum 3 keeps resending, while TargetSeqnum 4 or 5
            // stops it.
            if (raised.TargetSeqnum >= _raiseSeq) _raiseOutstanding = false;
            count = raised.DemuxIds.Count; local = raised.DemuxIds.Contains(_demuxId);
        }
        RaisedHandsChanged?.Invoke(count, local);
    }

    private void HandleSpeaker(uint rtpTimestamp, uint demuxId)
    {
        lock (_gate)
        {
            // Reports not newer than the last accepted timestamp are ignored. A newer report for
            // the same speaker still updates the timestamp but raises no event.
            if (_hasSpeakerRtpTs && rtpTimestamp <= _speakerRtpTs) return;
            _hasSpeakerRtpTs = true; _speakerRtpTs = rtpTimestamp; if (_speakerDemux == demuxId) return; _speakerDemux = demuxId;
        }
        SpeakerChanged?.Invoke(demuxId);
        SendVideoRequest();
    }

    /// <summary>
    /// Updates the set of members whose video the SFU forwards, and notifies only when it changes.
    /// </summary>
    private void HandleCurrentDevices(SfuToDevice.Types.CurrentDevices devices)
    {
        var next = new HashSet<uint>();
        foreach (var demux in devices.DemuxIdsWithVideo)
            if (demux != 0)
                next.Add(demux);
        lock (_gate)
        {
            // The first report is always applied, even if empty, because it turns on the
            // forwarding filter in OnMedia.
            if (_sawForwardingVideo && _forwardingVideo.SetEquals(next)) return;
            _sawForwardingVideo = true; _forwardingVideo.Clear();
            foreach (var demux in next) _forwardingVideo.Add(demux);
            // A copy is taken under the lock so the event gets a snapshot that later reports
            // cannot change.
            next = new HashSet<uint>(_forwardingVideo);
        }
        ForwardingVideoChanged?.Invoke(next.ToArray());
    }

    /// <summary>
    /// Converts SFU peek data into GroupCallPeekInfo, including admin state, device counts, joiners
    /// and call-link details.
    /// </summary>
    internal static GroupCallPeekInfo ToPeekInfo(SfuToDevice.Types.PeekInfo peek)
    {
        var devices = peek.Devices; var pending = peek.PendingDevices;
        var realDistinct = devices.Select(p => p.OpaqueUserId).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).Count();
        // 有非空用户 id 时按去重用户数计数，否则按设备数。
        var deviceCount = realDistinct > 0 ? realDistinct : devices.Count;
        var callLinkRevoked = default(bool?); string? callLinkName = null, restrictions = null; long expiration = 0;
        if (peek.CallLinkState is { } state)
        {
            callLinkRevoked = state.Revoked; callLinkName = state.EncryptedName;
            restrictions = RestrictionsWire(state);
            // A non-positive expiration stays 0.
            if (state.ExpirationUnixTimestamp > 0) expiration = (long)state.ExpirationUnixTimestamp;
        }
        // The pending count includes entries with demux 0, but both joiner lists leave them out.
        return new(string.IsNullOrWhiteSpace(peek.EraId) ? null : peek.EraId, deviceCount, pending.Count, pending.Where(p => p.DemuxId != 0).Select(p => new CallLinkPendingJoiner(p.DemuxId, CallingSfu.PendingLabel(p.DemuxId, p.OpaqueUserId))).ToArray(), devices.Where(p => p.DemuxId != 0).Select(p => new CallLinkPendingJoiner(p.DemuxId, CallingSfu.PendingLabel(p.DemuxId, p.OpaqueUserId))).ToArray(), CallLinkRevoked: callLinkRevoked, CallLinkEncryptedName: callLinkName, CallLinkRestrictions: restrictions, CallLinkExpirationUnixSeconds: expiration);
    }

    /// <summary>
    /// Restriction values other than the two known ones map to null.
    /// </summary>
    internal static string? RestrictionsWire(SfuToDevice.Types.PeekInfo.Types.CallLinkState state)
        => state.Restrictions == SfuToDevice.Types.PeekInfo.Types.CallLinkRestrictions.AdminApproval ? "adminApproval" : state.Restrictions == SfuToDevice.Types.PeekInfo.Types.CallLinkRestrictions.None ? "none" : null;

    /// <summary>
    /// Raises Failed before disposing; an object that is already disposed reports nothing.
    /// </summary>
    private void FailAndDispose(string error)
    {
        lock (_gate) if (_disposed) return;
        Failed?.Invoke(error); Dispose();
    }

    private void ThrowIfDisposed() { lock (_gate) { if (_disposed) throw new ObjectDisposedException(nameof(RingRtcGroupCall)); } }
}
