namespace SignalCpf.Core.Util;

/// <summary>1:1 通话协商出的 SRTP 主密钥与主盐：主叫（offer）一侧发送用前一对，被叫（answer）一侧发送用后一对。</summary>
public sealed record RingRtcSrtpMaterial(byte[] OfferKey, byte[] OfferSalt, byte[] AnswerKey, byte[] AnswerSalt);
