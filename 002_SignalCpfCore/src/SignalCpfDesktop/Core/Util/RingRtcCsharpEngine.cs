/*
 * Runs one-to-one voice and video calls over a custom ICE, SRTP and RTP stack, driven by signaling
 * messages from the host. CreateOutgoingCall or ReceivedOffer registers a Call and raises
 * NeedsProceed on the thread pool. The host answers with Proceed, which makes a Curve25519 key
 * pair and an ICE agent and then sends the offer, or sends the answer once Accept has also been
 * called. Remote keys from the offer or answer, plus both identity keys, produce the send and
 * receive SRTP contexts. When ICE connects, Opus audio and H.264 video go out as protected RTP,
 * and incoming packets are played or turned into JPEG previews. Each Call's fields are guarded by
 * its own Gate lock, and End removes the call and disposes its resources.
 */
using System.Security.Cryptography;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using Ringrtc.Signaling;
using SignalCpf.LibSignal.Native;
using SignalCpf.Protocol.Crypto;

namespace SignalCpf.Core.Util;

public sealed partial class RingRtcCsharpEngine : IRingRtcEngine, IDisposable
{
    /// <summary>
    /// Fallback audio payload, used when muted, when encoding throws or when the encoder returns
    /// nothing; callers copy it with a spread so the shared array is never passed on.
    /// </summary>
    private static readonly byte[] OpusDtx20Ms = [0xF8, 0xFF, 0xFE];
    /// <summary>
    /// Live calls keyed by call id. End removes the entry, so any later signal for that id finds
    /// nothing and returns.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, Call> _calls = new();
    /// <summary>
    /// 0 while usable and 1 after Dispose; Interlocked.Exchange makes the teardown run once.
    /// </summary>
    private int _disposed;

    public bool IsReady => _disposed == 0;
    public event Action<RingRtcSignal>? OutgoingSignal;
    public event Action<ulong>? NeedsProceed;
    public event Action<ulong, string>? CallStateChanged;
    public event Action<ulong, string>? CallEnded;
    public event Action<ulong, bool, byte[]>? VideoPreview;

    public void SetSelfUuid(byte[] uuid) { }
    /// <summary>
    /// LocalDeviceId is clamped to at least 1 (0 becomes 1). NeedsProceed is raised on the thread
    /// pool, so the caller gets the id back first; the host must then call Proceed.
    /// </summary>
    public ulong CreateOutgoingCall(string remoteUserId, bool video, int localDeviceId)
    {
        ThrowIfDisposed();
        var id = DirectCallCoordinator.NewCallId();
        var c = new Call { CallId = id, RemoteUserId = remoteUserId, LocalDeviceId = Math.Max(1, localDeviceId), Outgoing = true, Video = video };
        _calls[id] = c;
        ThreadPool.QueueUserWorkItem(_ => NeedsProceed?.Invoke(id));
        return id;
    }

    /// <summary>
    /// Runs once per call because of the Proceeded flag. Handlers are attached and buffered remote
    /// data is applied before Start, so early candidates are kept. Offer and answer are sent
    /// outside the lock because those methods take Gate again and raise events.
    /// </summary>
    public void Proceed(ulong callId, IReadOnlyList<CallingIceServer> iceServers)
    {
        if (!_calls.TryGetValue(callId, out var c)) return;
        lock (c.Gate)
        {
            if (c.Proceeded) return;
            c.Proceeded = true;
            EnsureKeys(c);
            c.Ice = new RingRtcIceAgent(c.Outgoing);
            c.Ice.LocalCandidate += cand => EmitIce(c, cand);
            c.Ice.Connected += () => OnIceConnected(c);
            c.Ice.MediaReceived += payload => OnMedia(c, payload);
            // Credentials are present here when ReceivedOffer stored them, or when an answer
            // arrived before any ICE agent existed.
            if (!string.IsNullOrEmpty(c.RemoteUfrag) && !string.IsNullOrEmpty(c.RemotePwd)) c.Ice.SetRemoteCredentials(c.RemoteUfrag!, c.RemotePwd!);
            foreach (var sdp in c.PendingRemoteIce) c.Ice.AddRemoteSdp(sdp);
            c.PendingRemoteIce.Clear();
            c.Ice.Start(iceServers ?? []);
        }
        if (c.Outgoing) EmitOffer(c);
        else if (c.Accepted) EmitAnswer(c);
    }

    /// <summary>
    /// Accept and Proceed may come in either order; whichever runs second sends the answer, and the
    /// AnswerSent guard in EmitAnswer stops a duplicate.
    /// </summary>
    public void Accept(ulong callId)
    {
        if (!_calls.TryGetValue(callId, out var c)) return;
        lock (c.Gate) c.Accepted = true;
        if (c.Proceeded) EmitAnswer(c);
    }
    public void Hangup(ulong callId) => End(callId, "LocalHangup");
    /// <summary>
    /// Mute state is applied to every live call, not to one call.
    /// </summary>
    public void SetMuted(bool muted)
    {
        foreach (var c in _calls.Values) { lock (c.Gate) c.Muted = muted; }
    }
    public void SetCameraMuted(bool muted)
    {
        foreach (var c in _calls.Values) { lock (c.Gate) c.CameraMuted = muted; }
    }
    public void SetScreenSharing(bool sharing)
    {
        foreach (var c in _calls.Values) ApplyScreenSharing(c, sharing);
    }
    public void SignalingSent(ulong callId, bool ok) { }

    /// <summary>
    /// Offers older than StaleOfferSeconds, or with an opaque that doesn't decode, are dropped
    /// without creating a call. offerType 1 marks video, and the sender's identity key is kept as
    /// the caller's. An existing entry with the same id is replaced.
    /// </summary>
    public void ReceivedOffer(string remoteUserId, int remoteDeviceId, int localDeviceId, uint ageSec, ulong callId, int offerType, byte[] opaque, byte[] senderIdentityKey, byte[] receiverIdentityKey)
    {
        ThrowIfDisposed();
        if (ageSec > DirectCallCoordinator.StaleOfferSeconds) return;
        if (!RingRtcOpaque.TryDecodeV4(opaque, out var p) || p == null) return;
        var c = new Call
        {
            CallId = callId,
            RemoteUserId = remoteUserId,
            RemoteDeviceId = remoteDeviceId,
            LocalDeviceId = Math.Max(1, localDeviceId),
            Outgoing = false,
            Video = offerType == 1,
            RemotePublic = p.PublicKey.ToByteArray(),
            RemoteUfrag = p.IceUfrag,
            RemotePwd = p.IcePwd,
            CallerIdentity = (byte[])senderIdentityKey.Clone(),
            CalleeIdentity = (byte[])receiverIdentityKey.Clone()
        };
        _calls[callId] = c;
        ThreadPool.QueueUserWorkItem(_ => NeedsProceed?.Invoke(callId));
    }

    /// <summary>
    /// Roles are the reverse of ReceivedOffer: the answer comes from the callee, so CallerIdentity
    /// takes receiverIdentityKey. Without an ICE agent the credentials are only stored for Proceed,
    /// and SRTP is tried now that the remote public key is known.
    /// </summary>
    public void ReceivedAnswer(string remoteUserId, int remoteDeviceId, ulong callId, byte[] opaque, byte[] senderIdentityKey, byte[] receiverIdentityKey)
    {
        if (!_calls.TryGetValue(callId, out var c)) return;
        if (!RingRtcOpaque.TryDecodeV4(opaque, out var p) || p == null) return;
        lock (c.Gate)
        {
            c.RemoteDeviceId = remoteDeviceId;
            c.RemotePublic = p.PublicKey.ToByteArray();
            c.RemoteUfrag = p.IceUfrag;
            c.RemotePwd = p.IcePwd;
            c.CallerIdentity = (byte[])receiverIdentityKey.Clone();
            c.CalleeIdentity = (byte[])senderIdentityKey.Clone();
            c.Ice?.SetRemoteCredentials(p.IceUfrag, p.IcePwd);
            TryDeriveSrtp(c);
        }
    }

    /// <summary>
    /// Candidates that arrive before Proceed go into PendingRemoteIce and are replayed there. A
    /// null list counts as empty, and entries that don't decode or are blank are skipped.
    /// </summary>
    public void ReceivedIce(string remoteUserId, int remoteDeviceId, ulong callId, IReadOnlyList<byte[]> opaques)
    {
        if (!_calls.TryGetValue(callId, out var c)) return;
        lock (c.Gate)
        {
            foreach (var o in opaques ?? [])
                if (RingRtcOpaque.TryDecodeIceSdp(o, out var sdp) && !string.IsNullOrWhiteSpace(sdp))
                {
                    if (c.Ice == null) c.PendingRemoteIce.Add(sdp); else c.Ice.AddRemoteSdp(sdp);
                }
        }
    }
    /// <summary>
    /// A hangupType equal to HangupBusy is reported as "Busy"; every other type is reported as
    /// "RemoteHangup".
    /// </summary>
    public void ReceivedHangup(string remoteUserId, int remoteDeviceId, ulong callId, int hangupType, int hangupDeviceId) => End(callId, hangupType == DirectCallCoordinator.HangupBusy ? "Busy" : "RemoteHangup");
    public void ReceivedBusy(string remoteUserId, int remoteDeviceId, ulong callId) => End(callId, "Busy");

    /// <summary>
    /// The flag is set before the calls are ended, so ThrowIfDisposed in CreateOutgoingCall and
    /// ReceivedOffer already throws during teardown.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        foreach (var id in _calls.Keys) End(id, "Disposed");
    }

    /// <summary>
    /// OfferSent is set under the lock before encoding, so concurrent callers send at most one
    /// offer. The method returns early while the ICE agent or local key is missing. Queued local
    /// candidates are flushed only after the offer is raised.
    /// </summary>
    private void EmitOffer(Call c)
    {
        lock (c.Gate) { if (c.OfferSent || c.Ice == null || c.LocalPublic == null) return; c.OfferSent = true; }
        var offer = RingRtcOpaque.EncodeOfferAnswer(c.LocalPublic, c.Ice.Ufrag, c.Ice.Pwd, c.Video);
        OutgoingSignal?.Invoke(new RingRtcSignal(RingRtcSignalKind.Offer, c.RemoteUserId, c.RemoteDeviceId, c.CallId, true, offer, null, c.Video ? 1 : 0, 0));
        FlushLocalIce(c);
    }
    /// <summary>
    /// For the callee this is where SRTP is first derived, since the remote key came with the
    /// offer.
    /// </summary>
    private void EmitAnswer(Call c)
    {
        lock (c.Gate) { if (c.AnswerSent || c.Ice == null || c.LocalPublic == null) return; c.AnswerSent = true; TryDeriveSrtp(c); }
        var answer = RingRtcOpaque.EncodeAnswer(c.LocalPublic, c.Ice.Ufrag, c.Ice.Pwd, c.Video);
        OutgoingSignal?.Invoke(new RingRtcSignal(RingRtcSignalKind.Answer, c.RemoteUserId, c.RemoteDeviceId, c.CallId, false, answer, null, 0, 0));
        FlushLocalIce(c);
    }
    /// <summary>
    /// Candidates gathered before the offer or answer goes out are queued, so the peer never gets
    /// ICE ahead of the session it belongs to. After that, each candidate is sent in its own
    /// signal.
    /// </summary>
    private void EmitIce(Call c, RingRtcIceCandidate candidate)
    {
        if (!c.OfferSent && !c.AnswerSent)
        {
            lock (c.Gate) c.PendingLocalIce.Add(candidate);
            return;
        }
        OutgoingSignal?.Invoke(new RingRtcSignal(RingRtcSignalKind.Ice, c.RemoteUserId, c.RemoteDeviceId, c.CallId, !c.Outgoing, null, [RingRtcOpaque.EncodeIceCandidate(candidate.Sdp)], 0, 0));
    }

    /// <summary>
    /// Takes a snapshot under the lock and sends outside it. It also adds candidates the agent
    /// already holds whose Sdp string isn't in the queue. EmitIce now sees the sent flag, so every
    /// entry goes straight out.
    /// </summary>
    private void FlushLocalIce(Call c)
    {
        List<RingRtcIceCandidate> pending;
        lock (c.Gate)
        {
            pending = c.PendingLocalIce.ToList();
            c.PendingLocalIce.Clear();
            if (c.Ice != null) pending.AddRange(c.Ice.LocalCandidates.Where(cand => pending.All(p => p.Sdp != cand.Sdp)));
        }
        foreach (var candidate in pending)
            EmitIce(c, candidate);
    }

    /// <summary>
    /// SRTP derivation is retried here because answer data and ICE connection can finish in either
    /// order; "connected" is raised before media starts.
    /// </summary>
    private void OnIceConnected(Call c)
    {
        lock (c.Gate) TryDeriveSrtp(c);
        CallStateChanged?.Invoke(c.CallId, "connected");
        StartMedia(c);
    }
    /// <summary>
    /// MediaStarted makes this run once. Sequence numbers start at a random value in [1, 32767) and
    /// timestamps in [1, int.MaxValue). SSRCs are fixed by role, so caller and callee never share
    /// one, and both marker flags are set for the first packets.
    /// </summary>
    private void StartMedia(Call c)
    {
        lock (c.Gate)
        {
            if (c.MediaStarted) return;
            c.MediaStarted = true;
            c.MediaCts = new CancellationTokenSource();
            c.Opus ??= new RingRtcOpusCodec();
            c.Seq = (ushort)RandomNumberGenerator.GetInt32(1, 32767);
            c.Timestamp = (uint)RandomNumberGenerator.GetInt32(1, int.MaxValue);
            c.Ssrc = c.Outgoing ? 1002u : 2002u;
            c.VideoSeq = (ushort)RandomNumberGenerator.GetInt32(1, 32767);
            c.VideoTimestamp = (uint)RandomNumberGenerator.GetInt32(1, int.MaxValue);
            c.VideoSsrc = c.Outgoing ? 1003u : 2003u;
            c.Marker = true; c.VideoMarker = true;
            // With an audio device, captured frames drive sending; without one, the silent loop
            // below does.
            c.Audio = RingRtcAudioIo.TryStart();
            if (c.Audio != null) c.Audio.Captured += pcm => OnCaptured(c, pcm);
            c.H264 = RingRtcH264Codec.TryCreate(); c.H264Assembler = new RingRtcH264Assembler();
            if (c.Video)
            {
                c.VideoIo = RingRtcVideoIo.Start();
                c.VideoIo.Captured += frame =>
                {
                    // Camera frames are skipped while sharing, so only screen frames get encoded.
                    if (c.Sharing) return;
                    OnVideoCaptured(c, frame);
                };
            }
        }
        // This covers sharing that was turned on before media started; ApplyScreenSharing doesn't
        // start capture in that case.
        if (c.Sharing) StartScreen(c);

        if (c.Audio != null) return;
        // End cancels this token, which makes Task.Delay throw OperationCanceledException and
        // stops the loop. Other exceptions are swallowed so one failed send doesn't stop the
        // stream.
        var ct = c.MediaCts.Token;
        _ = Task.Run(async () =>
        {
            // Without an audio device, keep a steady 20 ms Opus RTP stream.
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    SendPcm(c, new short[RingRtcOpusCodec.FrameSamples]);
                    await Task.Delay(20, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { break; }
                catch { }
            }
        }, ct);
    }
    /// <summary>
    /// When muted, a zero-filled frame replaces the captured audio, and SendPcm then sends the
    /// fallback payload instead of encoding.
    /// </summary>
    private void OnCaptured(Call c, short[] pcm)
    {
        if (c.Muted)
        {
            SendPcm(c, new short[RingRtcOpusCodec.FrameSamples]);
            return;
        }
        SendPcm(c, pcm);
    }
    private void SendPcm(Call c, short[] pcm)
    {
        // Nothing is sent until StartMedia has created the codec.
        RingRtcOpusCodec? opus; lock (c.Gate) opus = c.Opus; if (opus == null) return;
        byte[] encoded;
        try { encoded = c.Muted ? [.. OpusDtx20Ms] : opus.Encode(pcm); } catch { encoded = [.. OpusDtx20Ms]; }
        // Fallback still emits a valid 20 ms Opus-DTX frame rather than an empty RTP payload.
        if (encoded.Length == 0) encoded = [.. OpusDtx20Ms];
        SendOpus(c, encoded);
    }
    private void SendOpus(Call c, ReadOnlySpan<byte> opus)
    {
        RingRtcSrtpContext? srtp; ushort seq; uint ts, ssrc; bool marker;
        // Sequence number, timestamp and marker are read and advanced in one locked step, so each
        // packet gets its own sequence number. The ushort sequence wraps from 65535 to 0, and only
        // the first packet carries the marker. Packets are dropped until SendSrtp exists.
        lock (c.Gate) { srtp = c.SendSrtp; if (srtp == null) return; seq = c.Seq++; ts = c.Timestamp; c.Timestamp += RingRtcOpusCodec.FrameSamples; ssrc = c.Ssrc; marker = c.Marker; c.Marker = false; }
        try { var pkt = RingRtcRtp.Build(seq, ts, ssrc, 102, opus, marker); c.Ice?.SendMedia(srtp.ProtectRtp(pkt)); } catch { }
    }
    private void OnVideoCaptured(Call c, RingRtcVideoFrame frame)
    {
        RingRtcH264Codec? h264; bool cameraMuted, sharing;
        // Camera mute is ignored while sharing, so screen frames still go out.
        lock (c.Gate) { h264 = c.H264; sharing = c.Sharing; cameraMuted = c.CameraMuted && !sharing; }
        // A muted camera is replaced by a zero-filled BGRA frame at RingRtcVideoIo size for the
        // preview and by BlackNv12 for encoding.
        var sendFrame = cameraMuted ? new RingRtcVideoFrame(new byte[RingRtcVideoIo.Width * RingRtcVideoIo.Height * 4], RingRtcVideoIo.Width, RingRtcVideoIo.Height, RingRtcVideoIo.Width * 4) : frame;
        var localPreview = RingRtcVideoIo.ToJpeg(sendFrame.Bgra, sendFrame.Width, sendFrame.Height, sendFrame.Stride, 320);
        if (localPreview is { Length: > 0 } && ShouldEmitPreview(c, local: true)) VideoPreview?.Invoke(c.CallId, true, localPreview);
        if (h264 == null || !h264.CanEncode) return;
        try
        {
            var nv12 = cameraMuted ? RingRtcH264Codec.BlackNv12() : RingRtcH264Codec.BgraToNv12(frame.Bgra, frame.Width, frame.Height, frame.Stride);
            // The second argument is true when the camera is muted or VideoMarker is set, which
            // happens at stream start or after a sharing toggle.
            var annexB = h264.EncodeNv12(nv12, cameraMuted || c.VideoMarker);
            if (annexB.Length == 0) return;
            SendH264(c, annexB);
        } catch { }
    }
    private void SendH264(Call c, ReadOnlySpan<byte> annexB)
    {
        // All fragments of a frame share one timestamp, which then moves up by 6000. VideoMarker
        // is cleared here, so only the first frame after it was set is encoded with that flag.
        RingRtcSrtpContext? srtp; uint ts, ssrc; lock (c.Gate) { srtp = c.SendSrtp; if (srtp == null) return; ts = c.VideoTimestamp; ssrc = c.VideoSsrc; c.VideoTimestamp += 6000; c.VideoMarker = false; }
        // Each fragment gets its own sequence number under the lock, and its marker comes from
        // Packetize with a size argument of 1200. A failed fragment is skipped without stopping
        // the rest.
        foreach (var (pkt, marker) in RingRtcH264Assembler.Packetize(annexB, 1200))
        {
            try
            {
                ushort seq; lock (c.Gate) seq = c.VideoSeq++;
                var rtp = RingRtcRtp.Build(seq, ts, ssrc, RingRtcOpaque.H264PayloadType, pkt, marker);
                c.Ice?.SendMedia(srtp.ProtectRtp(rtp));
            }
            catch { }
        }
    }
    private void OnMedia(Call c, byte[] payload)
    {
        RingRtcSrtpContext? srtp; RingRtcOpusCodec? opus; RingRtcAudioIo? audio; RingRtcH264Codec? h264; RingRtcH264Assembler? asm;
        // References are copied under the lock and used outside it, so decoding never holds Gate.
        lock (c.Gate) { srtp = c.RecvSrtp; opus = c.Opus; audio = c.Audio; h264 = c.H264; asm = c.H264Assembler; }
        if (srtp == null) return;
        if (!srtp.TryUnprotectRtp(payload, out var raw) || raw == null) return;
        if (!RingRtcRtp.TryGetPayload(raw, out var pt, out _, out var marker, out var body)) return;
        // Payload type 102 is the audio type that SendOpus uses; it is decoded and played only
        // when an audio device exists.
        if (pt == 102)
        {
            if (opus == null) return;
            try { audio?.Play(opus.Decode(body, false)); } catch { }
            return;
        }
        if (!RingRtcOpaque.IsH264PayloadType(pt)) return;
        if (asm == null) return;
        try
        {
            // The RTP timestamp in bytes 4 to 7 of the unprotected header tells the assembler
            // which frame a fragment belongs to. A decoded frame becomes a remote JPEG preview,
            // and packets of any other type are ignored.
            var ts = BinaryPrimitives.ReadUInt32BigEndian(raw.AsSpan(4, 4));
            if (!asm.Add(body, ts, marker, out var annexB) || annexB == null || h264 == null || !h264.CanDecode) return;
            if (!h264.TryDecode(annexB, out var bgra, out var w, out var h, out var stride) || bgra == null) return;
            var jpg = RingRtcVideoIo.ToJpeg(bgra, w, h, stride, 320);
            if (jpg is { Length: > 0 } && ShouldEmitPreview(c, local: false)) VideoPreview?.Invoke(c.CallId, false, jpg);
        } catch { }
    }
    private static void EnsureKeys(Call c)
    {
        // An existing 32-byte private key is kept, so the key pair already sent in an offer or
        // answer doesn't change.
        if (c.LocalPrivate is { Length: 32 }) return;
        var kp = Curve25519.GenerateKeyPair();
        c.LocalPrivate = kp.PrivateKey;
        c.LocalPublic = kp.PublicKeyRaw;
    }
    /// <summary>
    /// Every caller holds Gate. It runs once, since it returns when SendSrtp is already set. It
    /// waits until the local private key, remote public key and both identity keys are all present.
    /// </summary>
    private static void TryDeriveSrtp(Call c)
    {
        if (c.SendSrtp != null) return;
        if (c.LocalPrivate == null || c.RemotePublic == null || c.RemotePublic.Length == 0 || c.CallerIdentity == null || c.CalleeIdentity == null || c.CallerIdentity.Length == 0 || c.CalleeIdentity.Length == 0) return;
        var key = RingRtcSrtpKeys.Negotiate(c.LocalPrivate, c.RemotePublic, c.CallerIdentity, c.CalleeIdentity);
        // The caller sends with the offer key and receives with the answer key; the callee does
        // the reverse, so each side's send context matches the other's receive context.
        if (c.Outgoing)
        {
            c.SendSrtp = new RingRtcSrtpContext(key.OfferKey, key.OfferSalt);
            c.RecvSrtp = new RingRtcSrtpContext(key.AnswerKey, key.AnswerSalt);
        }
        else
        {
            c.SendSrtp = new RingRtcSrtpContext(key.AnswerKey, key.AnswerSalt);
            c.RecvSrtp = new RingRtcSrtpContext(key.OfferKey, key.OfferSalt);
        }
    }
    private void End(ulong callId, string reason)
    {
        // TryRemove lets only one of several racing End calls clean up. Cancelling first stops the
        // silent audio loop before the codecs are disposed, and CallEnded is raised after cleanup.
        if (!_calls.TryRemove(callId, out var c)) return;
        try { c.MediaCts?.Cancel(); } catch (ObjectDisposedException) { }
        c.Audio?.Dispose(); c.Opus?.Dispose(); c.VideoIo?.Dispose(); c.ScreenIo?.Dispose(); c.H264?.Dispose(); c.Ice?.Dispose(); c.MediaCts?.Dispose();
        CallEnded?.Invoke(callId, reason);
    }
    private void ApplyScreenSharing(Call c, bool sharing)
    {
        var shouldStart = false;
        lock (c.Gate)
        {
            // Nothing happens when the state is unchanged. VideoMarker is set so the first frame
            // encoded after a switch gets the flag. Turning sharing off disposes screen capture
            // under the lock.
            if (c.Sharing == sharing) return;
            c.Sharing = sharing;
            c.VideoMarker = true;
            if (!sharing)
            {
                c.ScreenIo?.Dispose();
                c.ScreenIo = null;
                return;
            }
            // Capture starts here only if media has started; otherwise StartMedia starts it.
            shouldStart = c.MediaStarted;
        }
        if (shouldStart) StartScreen(c);
    }
    private void StartScreen(Call c)
    {
        lock (c.Gate)
        {
            if (c.ScreenIo != null || !c.Sharing) return;
            c.H264 ??= RingRtcH264Codec.TryCreate();
            c.H264Assembler ??= new RingRtcH264Assembler();
        }
        // Capture is started outside the lock. Sharing may be turned off, or another StartScreen
        // may install a capture, in the meantime, so the state is checked again and a losing
        // instance is disposed.
        var io = RingRtcScreenIo.TryStart();
        if (io == null) return;
        io.Captured += frame => OnVideoCaptured(c, frame);
        lock (c.Gate)
        {
            if (!c.Sharing || c.ScreenIo != null)
            {
                io.Dispose();
                return;
            }
            c.ScreenIo = io;
        }
    }
    private void ThrowIfDisposed() { if (_disposed != 0) throw new ObjectDisposedException(nameof(RingRtcCsharpEngine)); }

    /// <summary>
    /// Holds one call's state. Gate guards the fields that signaling, ICE callbacks and capture
    /// threads all touch.
    /// </summary>
    private sealed class Call
    {
        public ulong CallId;
        public string RemoteUserId = "";
        public int RemoteDeviceId;
        public int LocalDeviceId = 1;
        public bool Outgoing, Video, Proceeded, Accepted, OfferSent, AnswerSent, MediaStarted, Muted, CameraMuted, Sharing;
        public readonly object Gate = new();
        public List<string> PendingRemoteIce { get; } = [];
        public List<RingRtcIceCandidate> PendingLocalIce { get; } = [];
        public byte[]? LocalPrivate, LocalPublic, RemotePublic, CallerIdentity, CalleeIdentity;
        public string? RemoteUfrag, RemotePwd;
        public RingRtcIceAgent? Ice; public RingRtcSrtpContext? SendSrtp, RecvSrtp;
        public RingRtcOpusCodec? Opus; public RingRtcAudioIo? Audio; public RingRtcH264Codec? H264; public RingRtcH264Assembler? H264Assembler; public RingRtcVideoIo? VideoIo; public RingRtcScreenIo? ScreenIo; public CancellationTokenSource? MediaCts;
        public bool Marker = true, VideoMarker = true; public ushort Seq; public uint Timestamp, Ssrc; public ushort VideoSeq; public uint VideoTimestamp, VideoSsrc; public long LastLocalPreviewMs, LastRemotePreviewMs;
    }
}
