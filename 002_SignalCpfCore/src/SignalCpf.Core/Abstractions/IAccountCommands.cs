/*
 * Account-level operations: connecting and reconnecting, health and status checks, linking via a
 * provisioning QR code, phone registration, and unlinking this device. The registration methods
 * are separate calls that each return a RegistrationSessionStatus, except the final ones, which
 * return AccountStatus.
 */
using SignalCpf.Core.Models;
namespace SignalCpf.Core.Abstractions;

public interface IAccountCommands
{
    Task ConnectAsync(CancellationToken cancellationToken = default);

    Task ReconnectMessagingAsync(CancellationToken cancellationToken = default);

    Task<bool> HealthAsync(CancellationToken cancellationToken = default);

    Task<AccountStatus> GetAccountStatusAsync(CancellationToken cancellationToken = default);

    Task<ProvisioningQr> StartProvisioningAsync(string deviceName, CancellationToken cancellationToken = default);

    Task CancelProvisioningAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// captchaToken is optional and transport defaults to "sms". Both captchaToken and transport
    /// are plain strings, so any unrecognised value is passed straight through.
    /// </summary>
    Task<RegistrationSessionStatus> StartPhoneRegistrationAsync(
        string e164Number,
        string? captchaToken = null,
        string transport = "sms",
        CancellationToken cancellationToken = default);

    Task<RegistrationSessionStatus> SubmitRegistrationCaptchaAsync(
        string captchaToken,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// transport defaults to "sms" here too, matching StartPhoneRegistrationAsync.
    /// </summary>
    Task<RegistrationSessionStatus> RequestRegistrationCodeAsync(
        string transport = "sms",
        CancellationToken cancellationToken = default);

    Task<AccountStatus> CompletePhoneRegistrationAsync(
        string verificationCode,
        string deviceName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the PIN and the device name together, and returns AccountStatus like the normal
    /// completion path.
    /// </summary>
    Task<AccountStatus> UnlockRegistrationLockAsync(
        string pin,
        string deviceName,
        CancellationToken cancellationToken = default);

    Task CancelRegistrationAsync(CancellationToken cancellationToken = default);

    /// <summary>解绑本机设备。</summary>
    Task UnlinkLocalDeviceAsync(CancellationToken cancellationToken = default);
}
