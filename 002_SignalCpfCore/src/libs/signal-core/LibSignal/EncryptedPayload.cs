namespace SignalCpf.LibSignal;

/// <summary>发往一台设备的密文：Type 是信封类型（1 Whisper、3 PreKey、6 密封发送者），RegistrationId 是对方的注册号。</summary>
public sealed record EncryptedPayload(int Type, byte[] Ciphertext, int RegistrationId);
