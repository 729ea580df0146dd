namespace SignalCpf.LibSignal;

/// <summary>解密结果：明文与真正的发送者（密封发送者时由证书给出）。</summary>
public sealed record DecryptResult(byte[] Plaintext, string? SenderServiceId, int SenderDeviceId);
