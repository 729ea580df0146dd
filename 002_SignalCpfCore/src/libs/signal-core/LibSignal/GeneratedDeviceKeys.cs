using SignalCpf.Net.Http;

namespace SignalCpf.LibSignal;

/// <summary>新设备的密钥：身份公钥、注册号与要上传的预密钥（私钥部分已存进凭据与存储）。</summary>
public sealed record GeneratedDeviceKeys(
    byte[] IdentityKey,
    int RegistrationId,
    SignedPreKeyEntity SignedPreKey,
    KyberPreKeyEntity? PqLastResortPreKey,
    List<PreKeyEntity> PreKeys);
