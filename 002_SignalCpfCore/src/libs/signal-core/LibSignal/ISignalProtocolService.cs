/*
 * Declares one-to-one protocol operations: registration ids, device key generation, session setup
 * from a prekey bundle, encryption with or without a sender certificate, and decryption selected
 * by an int envelope type.
 */
using SignalCpf.Storage;

namespace SignalCpf.LibSignal;

public interface ISignalProtocolService
{
    bool UsesNativeFfi { get; }

    int GenerateRegistrationId();

    Task<GeneratedDeviceKeys> GenerateDeviceKeysAsync(
        AccountCredentials credentials,
        bool enablePq,
        CancellationToken ct = default);

    /// <summary>
    /// In the Signal protocol a session is built from a prekey bundle, so this runs before the
    /// first EncryptAsync to a device that has no session yet.
    /// </summary>
    Task ProcessPreKeyBundleAsync(
        string recipientServiceId,
        int deviceId,
        RemotePreKeyBundle bundle,
        CancellationToken ct = default);

    Task<EncryptedPayload> EncryptAsync(
        string recipientServiceId,
        int deviceId,
        byte[] plaintext,
        CancellationToken ct = default);

    Task<EncryptedPayload> EncryptAsync(
        string recipientServiceId,
        int deviceId,
        byte[] plaintext,
        byte[] senderCertificate,
        CancellationToken ct = default);

    Task<DecryptResult> DecryptAsync(
        string senderServiceId,
        int senderDeviceId,
        int envelopeType,
        byte[] ciphertext,
        CancellationToken ct = default);
}
