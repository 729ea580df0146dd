namespace SignalCpf.LibSignal;

/// <summary>服务器给出的对方设备预密钥包（公钥均为 33 字节，0x05 前缀）。</summary>
public sealed record RemotePreKeyBundle(
    int RegistrationId,
    byte[] IdentityKey,
    uint SignedPreKeyId,
    byte[] SignedPreKeyPublic,
    byte[] SignedPreKeySignature,
    uint? PreKeyId = null,
    byte[]? PreKeyPublic = null,
    uint? KyberPreKeyId = null,
    byte[]? KyberPreKeyPublic = null,
    byte[]? KyberPreKeySignature = null);
