/*
 * Wraps one Concentus Opus encoder and one decoder for 48 kHz mono voice, 960 samples per frame.
 * Encode and Decode return freshly trimmed arrays and take the same lock, so both can be called
 * from different threads.
 */
using Concentus;
using Concentus.Enums;

namespace SignalCpf.Core.Util;

/// <summary>通话的 Opus 编解码（Concentus）：48 kHz 单声道，每帧 20 ms（960 个采样）。</summary>
public sealed class RingRtcOpusCodec : IDisposable
{
    public const int SampleRate = 48000;
    public const int FrameSamples = 960;
    private const int MaxPacket = 1275;

    private readonly object _gate = new();
    private readonly IOpusEncoder _encoder;
    private readonly IOpusDecoder _decoder;

    public RingRtcOpusCodec()
    {
        _encoder = OpusCodecFactory.CreateEncoder(SampleRate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        _decoder = OpusCodecFactory.CreateDecoder(SampleRate, 1);
    }

    /// <summary>一帧 PCM（不足 960 个采样补零，多出的略去）编成一个 Opus 包。</summary>
    public byte[] Encode(short[] pcm)
    {
        // A short input is copied and then zero-padded by Array.Resize, so 500 samples become 960
        // with 460 trailing zeros.
        var frame = pcm.Length == FrameSamples ? pcm : pcm.AsSpan(0, Math.Min(pcm.Length, FrameSamples)).ToArray();
        if (frame.Length < FrameSamples) Array.Resize(ref frame, FrameSamples);
        var packet = new byte[MaxPacket];
        int length;
        lock (_gate) length = _encoder.Encode(frame, FrameSamples, packet, packet.Length);
        return packet.AsSpan(0, length).ToArray();
    }

    /// <summary>一个 Opus 包解成 PCM；<paramref name="fec"/> 为 true 时用包里的前向纠错恢复上一帧。</summary>
    public short[] Decode(byte[] packet, bool fec)
    {
        // This holds 5760 samples, which is six frames. With fec set, the decoder is asked for
        // exactly one 960-sample frame.
        var pcm = new short[FrameSamples * 6];
        int samples;
        lock (_gate) samples = _decoder.Decode(packet, pcm, fec ? FrameSamples : pcm.Length, fec);
        return pcm.AsSpan(0, samples).ToArray();
    }

    public void Dispose()
    {
        (_encoder as IDisposable)?.Dispose();
        (_decoder as IDisposable)?.Dispose();
    }
}
