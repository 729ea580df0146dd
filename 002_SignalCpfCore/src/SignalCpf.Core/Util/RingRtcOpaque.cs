/*
 * Builds and parses the protobuf opaque payloads of one-to-one call signaling, and holds RTP
 * payload-type and SFU ssrc helpers. Offers and answers share one ConnectionParametersV4 builder,
 * and decoding reads either of them through the Offer parser. Decoders return false rather than
 * throwing on empty or malformed bytes.
 */
using Google.Protobuf;
using Ringrtc.Signaling;

namespace SignalCpf.Core.Util;

/// <summary>
/// 1:1 通话信令的 opaque 线格式（Offer/Answer 带 <see cref="ConnectionParametersV4"/>，ICE 更新带一行候选 SDP），
/// 以及媒体 RTP 的载荷类型与群通话 SFU 转发数据的 ssrc 约定。
/// </summary>
public static class RingRtcOpaque
{
    /// <summary>视频 RTP 的载荷类型（H264）。</summary>
    public const byte H264PayloadType = 103;
    /// <summary>群通话里经 SFU 转发的成员间数据：ssrc = demux id + 0xD（demux id 是 16 的倍数）。</summary>
    private const uint ThroughSfuOffset = 0xD;

    public static byte[] EncodeOfferAnswer(byte[] publicKey, string iceUfrag, string icePwd, bool video)
        => new Offer { V4 = Parameters(publicKey, iceUfrag, icePwd, video) }.ToByteArray();

    public static byte[] EncodeAnswer(byte[] publicKey, string iceUfrag, string icePwd, bool video)
        => new Answer { V4 = Parameters(publicKey, iceUfrag, icePwd, video) }.ToByteArray();

    /// <summary>Offer 与 Answer 的 v4 同号，一个解析器读两者；缺公钥或 ICE 凭据返回 false。</summary>
    public static bool TryDecodeV4(byte[]? opaque, out ConnectionParametersV4? parameters)
    {
        parameters = null;
        if (opaque is not { Length: > 0 }) return false;
        // Only InvalidProtocolBufferException is caught here; other exceptions propagate.
        try { parameters = Offer.Parser.ParseFrom(opaque).V4; }
        catch (InvalidProtocolBufferException) { return false; }
        // A missing V4 or any empty credential is rejected, and the out value is reset to null so
        // a false result never carries partial parameters.
        if (parameters == null || parameters.PublicKey.Length == 0 || parameters.IceUfrag.Length == 0 || parameters.IcePwd.Length == 0)
        {
            parameters = null;
            return false;
        }
        return true;
    }

    public static byte[] EncodeIceCandidate(string sdp) => new IceCandidate { Sdp = sdp }.ToByteArray();

    public static bool TryDecodeIceSdp(byte[]? opaque, out string? sdp)
    {
        sdp = null;
        if (opaque is not { Length: > 0 }) return false;
        try { sdp = IceCandidate.Parser.ParseFrom(opaque).Sdp; }
        catch (InvalidProtocolBufferException) { return false; }
        // A candidate with an empty SDP counts as failure, although sdp is then the empty string
        // rather than null.
        return sdp.Length > 0;
    }

    public static bool IsH264PayloadType(byte payloadType) => payloadType == H264PayloadType;

    public static uint ThroughSfuSsrc(uint demuxId) => demuxId + ThroughSfuOffset;

    public static bool TryThroughSfuDemux(uint ssrc, out uint demuxId)
    {
        // Only an ssrc whose low four bits are 0xD decodes. For example, 0x1D gives demux id 0x10,
        // while 0x1E gives 0 and false. Because 0 means failure, ssrc 0xD itself is rejected.
        demuxId = (ssrc & 0xF) == ThroughSfuOffset ? ssrc - ThroughSfuOffset : 0;
        return demuxId != 0;
    }

    private static ConnectionParametersV4 Parameters(byte[] publicKey, string iceUfrag, string icePwd, bool video)
    {
        // ByteString.CopyFrom copies the key, so later changes to publicKey do not reach the
        // message.
        var v4 = new ConnectionParametersV4 { PublicKey = ByteString.CopyFrom(publicKey), IceUfrag = iceUfrag, IcePwd = icePwd };
        // Only video calls advertise a receive codec; audio-only parameters list none.
        if (video) v4.ReceiveVideoCodecs.Add(new VideoCodec { Type = VideoCodecType.H264ConstrainedBaseline });
        return v4;
    }
}
