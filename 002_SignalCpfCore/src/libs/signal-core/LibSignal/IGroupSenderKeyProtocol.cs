/*
 * Declares sender-key group encryption: creating a distribution message for a distributionId,
 * processing one received from another device, encrypting group plaintext, and sealing the result
 * with a sender certificate for one device or for many.
 */
using System.Security.Cryptography;

namespace SignalCpf.LibSignal;

public interface IGroupSenderKeyProtocol
{
    Task<byte[]> CreateDistributionMessageAsync(byte[] distributionId, CancellationToken ct = default);

    Task ProcessDistributionMessageAsync(
        string senderServiceId,
        int senderDeviceId,
        byte[] serializedSkdm,
        CancellationToken ct = default);

    Task<byte[]> EncryptGroupMessageAsync(byte[] distributionId, byte[] plaintext, CancellationToken ct = default);

    Task<EncryptedPayload> SealSenderKeyAsync(
        string recipientServiceId,
        int deviceId,
        byte[] senderKeyMessage,
        byte[] senderCertificate,
        byte[]? groupId = null,
        CancellationToken ct = default);

    /// <summary>
    /// All recipients share one call and one returned byte array; groupId is optional in both
    /// sealing methods.
    /// </summary>
    Task<byte[]> EncryptMultiRecipientSenderKeyAsync(
        IReadOnlyList<(string ServiceId, int DeviceId)> recipients,
        byte[] senderKeyMessage,
        byte[] senderCertificate,
        byte[]? groupId = null,
        CancellationToken ct = default);
}
