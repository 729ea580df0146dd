/*
 * Tests the call media path and its parts. Two ICE agents connect over loopback. Each side sends
 * 25 Opus frames of a sine tone as SRTP-protected RTP, and a Receiver decrypts the packets, orders
 * them by sequence number and decodes them. Both ends derive keys with RingRtcSrtpKeys.Negotiate.
 * The sender protects with the offer or answer key for its direction, and the peer's Receiver
 * unprotects with that same key. Other tests check that SRTP refuses tampered packets and wrong
 * keys, and that the opaque offer, answer and ICE encodings round-trip.
 */
using System.Security.Cryptography;
using SignalCpf.Core.Util;
using SignalCpf.LibSignal.Native;
using SignalCpf.Protocol.Crypto;
using Xunit;

namespace TransApp.Tests.Signal;

public class CallMediaTests
{
    [Fact]
    public async Task IceAgents_OnLoopback_CarrySrtpOpusBothWays()
    {
        // 两端各自的 X25519 密钥与身份公钥，按引擎的方式协商 SRTP 主密钥
        var a = Curve25519.GenerateKeyPair();
        var b = Curve25519.GenerateKeyPair();
        var callerIdentity = RandomNumberGenerator.GetBytes(33);
        var calleeIdentity = RandomNumberGenerator.GetBytes(33);
        // Each side uses its own private key, the peer's public key and the identities in the same
        // caller-then-callee order, so both derivations must agree.
        var keysA = RingRtcSrtpKeys.Negotiate(a.PrivateKey, b.PublicKeyRaw, callerIdentity, calleeIdentity);
        var keysB = RingRtcSrtpKeys.Negotiate(b.PrivateKey, a.PublicKeyRaw, callerIdentity, calleeIdentity);
        Assert.Equal(keysA.OfferKey, keysB.OfferKey);
        Assert.Equal(keysA.AnswerSalt, keysB.AnswerSalt);

        using var iceA = new RingRtcIceAgent(true);
        using var iceB = new RingRtcIceAgent(false);
        var sideA = new Receiver(new RingRtcSrtpContext(keysA.AnswerKey, keysA.AnswerSalt));
        var sideB = new Receiver(new RingRtcSrtpContext(keysB.OfferKey, keysB.OfferSalt));
        iceA.MediaReceived += sideA.OnMedia;
        iceB.MediaReceived += sideB.OnMedia;
        // RunContinuationsAsynchronously keeps the awaiting test from resuming on the agent's
        // event thread inside TrySetResult.
        var connectedA = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var connectedB = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        iceA.Connected += () => connectedA.TrySetResult();
        iceB.Connected += () => connectedB.TrySetResult();
        // 候选经 ICE 更新的 opaque 传给对端
        iceA.LocalCandidate += c => { Assert.True(RingRtcOpaque.TryDecodeIceSdp(RingRtcOpaque.EncodeIceCandidate(c.Sdp), out var sdp)); iceB.AddRemoteSdp(sdp); };
        iceB.LocalCandidate += c => { Assert.True(RingRtcOpaque.TryDecodeIceSdp(RingRtcOpaque.EncodeIceCandidate(c.Sdp), out var sdp)); iceA.AddRemoteSdp(sdp); };
        // Remote credentials and all handlers are in place before Start, so candidates and events
        // raised right after Start are not missed.
        iceA.SetRemoteCredentials(iceB.Ufrag, iceB.Pwd);
        iceB.SetRemoteCredentials(iceA.Ufrag, iceA.Pwd);
        // No ICE servers are given, so the agents must pair over loopback alone.
        iceA.Start(Array.Empty<CallingIceServer>());
        iceB.Start(Array.Empty<CallingIceServer>());
        await Task.WhenAll(connectedA.Task, connectedB.Task).WaitAsync(TimeSpan.FromSeconds(10));

        // Different SSRCs and tones (440 Hz from A, 660 Hz from B) let each receiver's output be
        // matched to the right sender.
        var sentByA = Send(iceA, new RingRtcSrtpContext(keysA.OfferKey, keysA.OfferSalt), 1002, 440);
        var sentByB = Send(iceB, new RingRtcSrtpContext(keysB.AnswerKey, keysB.AnswerSalt), 2002, 660);

        foreach (var (receiver, sent, hz) in new[] { (sideB, sentByA, 440), (sideA, sentByB, 660) })
        {
            // AllArrived is called after sending. Receiver.Check also counts packets that arrived
            // earlier.
            await receiver.AllArrived(sent.Count).WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(sent, receiver.Payloads.ToList(), new BytesComparer());
            // The decoded PCM must correlate above 0.8 with the original tone at some lag within
            // one frame.
            Assert.True(Correlation(Sine(hz, 25 * RingRtcOpusCodec.FrameSamples), receiver.Pcm.ToArray()) > 0.8);
        }
    }

    [Fact]
    public void Srtp_RefusesTamperedPacketsAndOtherKeys()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var salt = RandomNumberGenerator.GetBytes(12);
        // Arguments are in the same order as in Send: sequence, timestamp, SSRC, payload type 102,
        // payload, and a flag that Send sets only on the first packet.
        var rtp = RingRtcRtp.Build(7, 960, 1002, 102, RandomNumberGenerator.GetBytes(60), true);
        var packet = new RingRtcSrtpContext(key, salt).ProtectRtp(rtp);
        // Only the 60 payload bytes after the 12-byte RTP header are compared. They must differ
        // once protected.
        Assert.NotEqual(rtp.AsSpan(12, 60).ToArray(), packet.AsSpan(12, 60).ToArray());

        // Flipping one bit must make unprotect fail. The flip is tried in the header (offset 3),
        // in the body (offset 20) and at the last byte.
        foreach (var at in new[] { 3, 20, packet.Length - 1 })
        {
            var tampered = (byte[])packet.Clone();
            tampered[at] ^= 0x01;
            // Each attempt uses a fresh context, so a refusal cannot come from state left by an
            // earlier call. The final successful unprotect also runs on a context that has not
            // seen the packet.
            Assert.False(new RingRtcSrtpContext(key, salt).TryUnprotectRtp(tampered, out _));
        }
        // Same salt with a random key must also be refused.
        Assert.False(new RingRtcSrtpContext(RandomNumberGenerator.GetBytes(32), salt).TryUnprotectRtp(packet, out _));
        Assert.True(new RingRtcSrtpContext(key, salt).TryUnprotectRtp(packet, out var plain));
        Assert.Equal(rtp, plain);
    }

    [Fact]
    public void Opaque_OfferAnswerAndIce_RoundTrip_AndGarbageIsRefused()
    {
        var publicKey = RandomNumberGenerator.GetBytes(32);
        // Both encoders must decode through TryDecodeV4 back to the same public key and ICE
        // credentials.
        foreach (var opaque in new[] { RingRtcOpaque.EncodeOfferAnswer(publicKey, "ufrag1", "pwd-of-offer", true), RingRtcOpaque.EncodeAnswer(publicKey, "ufrag2", "pwd-of-answer", false) })
        {
            Assert.True(RingRtcOpaque.TryDecodeV4(opaque, out var p));
            Assert.Equal(publicKey, p.PublicKey.ToByteArray());
            Assert.StartsWith("ufrag", p.IceUfrag);
            Assert.StartsWith("pwd-of-", p.IcePwd);
        }
        Assert.True(RingRtcOpaque.TryDecodeIceSdp(RingRtcOpaque.EncodeIceCandidate("candidate:1 1 udp 2130706431 127.0.0.1 5000 typ host"), out var sdp));
        Assert.EndsWith("typ host", sdp);

        // Garbage bytes, an offer with an empty ufrag, and an empty ICE buffer must each return
        // false rather than throw.
        Assert.False(RingRtcOpaque.TryDecodeV4([0xFF, 0xFF, 0xFF], out _));
        Assert.False(RingRtcOpaque.TryDecodeV4(RingRtcOpaque.EncodeOfferAnswer(publicKey, "", "pwd", false), out _));
        Assert.False(RingRtcOpaque.TryDecodeIceSdp([], out _));
    }

    /// <summary>按引擎的方式发 25 帧正弦波：Opus 编码、RTP（PT 102）、SRTP 保护，经 ICE 发出；返回发出的 Opus 包。</summary>
    private static List<byte[]> Send(RingRtcIceAgent ice, RingRtcSrtpContext srtp, uint ssrc, int hz)
    {
        // One encoder per call. Frame i covers samples from i × FrameSamples, with sequence 100 +
        // i and timestamp i × FrameSamples. For example, with 960-sample frames, frame 3 has
        // sequence 103 and timestamp 2880.
        using var opus = new RingRtcOpusCodec();
        var pcm = Sine(hz, 25 * RingRtcOpusCodec.FrameSamples);
        var sent = new List<byte[]>();
        for (var i = 0; i < 25; i++)
        {
            var packet = opus.Encode(pcm.AsSpan(i * RingRtcOpusCodec.FrameSamples, RingRtcOpusCodec.FrameSamples).ToArray());
            sent.Add(packet);
            ice.SendMedia(srtp.ProtectRtp(RingRtcRtp.Build((ushort)(100 + i), (uint)(i * RingRtcOpusCodec.FrameSamples), ssrc, 102, packet, i == 0)));
            Thread.Sleep(2);
        }
        return sent;
    }

    private static short[] Sine(int hz, int samples)
        => Enumerable.Range(0, samples).Select(i => (short)(8000 * Math.Sin(2 * Math.PI * hz * i / (double)RingRtcOpusCodec.SampleRate))).ToArray();

    /// <summary>解码结果与原波形在 0–960 个采样的延迟内的最大归一化相关（Opus 有编码延迟），略去头 5 帧。</summary>
    private static double Correlation(short[] sent, short[] decoded)
    {
        // For each lag from 0 to FrameSamples − 1, this computes xy / sqrt(xx·yy) over the samples
        // from frame 5 on, bounded by both arrays, and keeps the maximum. Windows with zero energy
        // are skipped, so silence yields 0 rather than NaN. Identical signals give 1.0 at lag 0.
        var best = 0.0;
        for (var lag = 0; lag < RingRtcOpusCodec.FrameSamples; lag++)
        {
            double xy = 0, xx = 0, yy = 0;
            for (var i = 5 * RingRtcOpusCodec.FrameSamples; i + lag < decoded.Length && i < sent.Length; i++)
            {
                xy += sent[i] * (double)decoded[i + lag]; xx += sent[i] * (double)sent[i]; yy += decoded[i + lag] * (double)decoded[i + lag];
            }
            if (xx > 0 && yy > 0) best = Math.Max(best, xy / Math.Sqrt(xx * yy));
        }
        return best;
    }

    /// <summary>收端：SRTP 解保护、取 RTP 载荷、Opus 解码，按序号排好。</summary>
    private sealed class Receiver(RingRtcSrtpContext srtp)
    {
        private readonly RingRtcOpusCodec _opus = new();
        /// <summary>
        /// Keyed by RTP sequence number, so arrival order does not matter and a duplicate replaces
        /// the earlier copy. This dictionary also serves as the lock for _pcm, _done and _expected.
        /// </summary>
        private readonly SortedDictionary<ushort, byte[]> _bySeq = new();
        private readonly List<short> _pcm = new();
        private TaskCompletionSource _done;
        /// <summary>
        /// _expected starts at int.MaxValue, so Check does nothing until AllArrived sets the real
        /// count.
        /// </summary>
        private int _expected = int.MaxValue;

        /// <summary>
        /// Both properties return copies taken under the lock, so callers can enumerate them while
        /// OnMedia keeps running.
        /// </summary>
        public IEnumerable<byte[]> Payloads { get { lock (_bySeq) return _bySeq.Values.ToList(); } }
        public IEnumerable<short> Pcm { get { lock (_bySeq) return _pcm.ToList(); } }

        public Task AllArrived(int count)
        {
            // Setting the count and calling Check under the lock covers packets that arrived
            // before this call.
            lock (_bySeq) { _expected = count; _done = new(TaskCreationOptions.RunContinuationsAsynchronously); Check(); return _done.Task; }
        }

        public void OnMedia(byte[] datagram)
        {
            // Packets that fail SRTP, fail RTP parsing or carry a payload type other than 102 are
            // dropped silently.
            if (!srtp.TryUnprotectRtp(datagram, out var rtp) || !RingRtcRtp.TryGetPayload(rtp, out var pt, out _, out _, out var body) || pt != 102) return;
            lock (_bySeq)
            {
                // The sequence number is read big-endian from header bytes 2–3.
                _bySeq[(ushort)((rtp[2] << 8) | rtp[3])] = body;
                Check();
            }
        }

        private void Check()
        {
            // Decoding waits until the expected count is reached. It then clears the PCM and
            // decodes every stored packet in sequence order.
            if (_bySeq.Count < _expected || _done == null) return;
            _pcm.Clear();
            foreach (var packet in _bySeq.Values) _pcm.AddRange(_opus.Decode(packet, false));
            _done.TrySetResult();
        }
    }

    private sealed class BytesComparer : IEqualityComparer<byte[]>
    {
        public bool Equals(byte[] x, byte[] y) => x.AsSpan().SequenceEqual(y);
        /// <summary>
        /// Hashing by length alone stays consistent with Equals, because equal arrays always have
        /// equal lengths.
        /// </summary>
        public int GetHashCode(byte[] obj) => obj.Length;
    }
}
