/*
 * Holds mutable account state for the signed-in device: identity, keys, profile, username link and
 * story settings. All members are plain settable properties with no logic.
 */
namespace SignalCpf.Storage;

/// <summary>
/// 已登录账号的凭据与账号级状态（由凭据存储持久化）。
/// 同步消息、存储服务会就地更新其中的密钥与开关。
/// </summary>
public sealed class AccountCredentials
{
    /// <summary>
    /// Aci and Password default to empty strings rather than null until they are set.
    /// </summary>
    public string Aci { get; set; } = "";
    public string? Pni { get; set; }
    public string? Number { get; set; }
    /// <summary>
    /// The device id defaults to 1 when it is not set.
    /// </summary>
    public int DeviceId { get; set; } = 1;
    public string? DeviceName { get; set; }
    public string Password { get; set; } = "";
    public int RegistrationId { get; set; }
    public byte[]? AciIdentityPublicKey { get; set; }
    public byte[]? AciIdentityPrivateKey { get; set; }
    public byte[]? ProfileKey { get; set; }
    public byte[]? MasterKey { get; set; }
    public string? AccountEntropyPool { get; set; }
    public byte[]? MediaRootBackupKey { get; set; }
    public string? Username { get; set; }
    public byte[]? UsernameLinkEntropy { get; set; }
    public string? UsernameLinkHandle { get; set; }
    public bool StoriesDisabled { get; set; }
    /// <summary>
    /// The type is nullable, so an unset value can be told apart from an explicit false.
    /// </summary>
    public bool? StoryViewReceiptsEnabled { get; set; }
    public bool HasViewedOnboardingStory { get; set; }
    public bool HasSetMyStoriesPrivacy { get; set; }
    public bool KeepMutedChatsArchived { get; set; }
}
