/*
 * Request and response models for account registration, verification sessions, usernames, device
 * linking, prekey upload, message sending and attachment upload. Most are property bags whose
 * defaults decide what gets sent when a caller leaves a field unset. SignalApiException carries a
 * failed call's status code and its full body, and TransferArchiveWaitResult models the three
 * outcomes of polling for a transfer archive through factory members. The same prekey entity types
 * are reused across registration, linking, upload and bundle responses.
 */
using System.Collections.Generic;
// OpenSignal.Net/Http/RegistrationModels.cs
namespace SignalCpf.Net.Http;

public sealed class AccountIdentifierResponse
{
    public string? Uuid { get; set; }
}

public sealed class ReserveUsernameHashRequest
{
    /// <summary>
    /// Starts as an empty list, so callers can add hashes without creating one first.
    /// </summary>
    public List<byte[]> UsernameHashes { get; set; } = new();
}

public sealed class ReserveUsernameHashResponse
{
    public byte[]? UsernameHash { get; set; }
}

public sealed class ConfirmUsernameHashRequest
{
    /// <summary>
    /// The empty-array defaults keep these byte[] properties non-null unless a caller explicitly
    /// assigns null.
    /// </summary>
    public byte[] UsernameHash { get; set; } = Array.Empty<byte>();
    public byte[] ZkProof { get; set; } = Array.Empty<byte>();
    public byte[] EncryptedUsername { get; set; } = Array.Empty<byte>();
}

public sealed class ConfirmUsernameHashResponse
{
    public string? UsernameLinkHandle { get; set; }
}

public sealed class PutUsernameLinkRequest
{
    public byte[] UsernameLinkEncryptedValue { get; set; } = Array.Empty<byte>();
}

public sealed class UsernameLinkLookupResponse
{
    public string? UsernameLinkEncryptedValue { get; set; }
}

public sealed class SignalApiException : Exception
{
    public int StatusCode { get; }
    public string? ResponseBody { get; }

    /// <summary>
    /// The exception message embeds the status code and a shortened body, while ResponseBody keeps
    /// the full text for callers that need to parse it.
    /// </summary>
    public SignalApiException(int statusCode, string? responseBody)
        : base($"Signal API {statusCode}: {Truncate(responseBody)}")
    {
        StatusCode = statusCode;
        ResponseBody = responseBody;
    }

    /// <summary>
    /// A 600-character body becomes its first 512 characters followed by "…", 513 characters in
    /// all. A body of 512 characters or fewer, or a null body, passes through unchanged, and a null
    /// body interpolates as nothing after the colon.
    /// </summary>
    private static string? Truncate(string? s)
        => s is not null && s.Length > 512 ? s[..512] + "…" : s;
}

public sealed class StorageAuthCredentials
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
}

public sealed class CallLinkCreateAuthRequest
{
    public string CreateCallLinkCredentialRequest { get; set; } = "";
}

public sealed class CallLinkCreateAuthResponse
{
    public string Credential { get; set; } = "";
}

public sealed class GroupAuthCredentialResponse
{
    public List<GroupAuthCredentialItem> Credentials { get; set; } = new();
    public List<GroupAuthCredentialItem> CallLinkAuthCredentials { get; set; } = new();
}

public sealed class GroupAuthCredentialItem
{
    public string Credential { get; set; } = "";
    /// <summary>
    /// RedemptionTime is unsigned here, whereas BackupAuthCredentialDto declares it as long.
    /// </summary>
    public ulong RedemptionTime { get; set; }
}

public sealed class LinkDeviceRequest
{
    public SignedPreKeyEntity? AciSignedPreKey { get; set; }
    public SignedPreKeyEntity? PniSignedPreKey { get; set; }
    public KyberPreKeyEntity? AciPqLastResortPreKey { get; set; }
    public KyberPreKeyEntity? PniPqLastResortPreKey { get; set; }
    public string VerificationCode { get; set; } = "";
    public AccountAttributes AccountAttributes { get; set; } = new();
}

public sealed class AccountAttributes
{
    public int RegistrationId { get; set; }
    public int PniRegistrationId { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// Defaults to true, so a caller that never sets this field still sends true.
    /// </summary>
    public bool FetchesMessages { get; set; } = true;
    public Dictionary<string, bool>? Capabilities { get; set; }
}

// 注册模型(与 LinkDevice 的属性不同)
public sealed class RegistrationAccountAttributes
{
    public int RegistrationId { get; set; }
    public int PniRegistrationId { get; set; }
    public string? Name { get; set; }
    public bool FetchesMessages { get; set; } = true;
    /// <summary>
    /// Discoverability defaults to true and unrestricted unidentified access defaults to false, so
    /// both are sent even when left unset.
    /// </summary>
    public bool DiscoverableByPhoneNumber { get; set; } = true;
    public string? UnidentifiedAccessKey { get; set; }
    public bool UnrestrictedUnidentifiedAccess { get; set; }
    public string? RegistrationLock { get; set; }
    public Dictionary<string, bool>? Capabilities { get; set; }
}

// 验证会话 API
public sealed class CreateVerificationSessionRequest
{
    public string Number { get; set; } = "";
    public string? Captcha { get; set; }
}

public sealed class UpdateVerificationSessionRequest
{
    public string? Captcha { get; set; }
    public string? PushToken { get; set; }
    public string? PushTokenType { get; set; }
    public string? PushChallenge { get; set; }
}

public sealed class VerificationCodeRequest
{
    /// <summary>
    /// These defaults are what gets sent unless a caller overrides them.
    /// </summary>
    public string Transport { get; set; } = "sms";
    public string Client { get; set; } = "ios";
}

public sealed class SubmitVerificationCodeRequest
{
    public string Code { get; set; } = "";
}

// 来自服务端的响应
public sealed class VerificationSessionResponse
{
    public string Id { get; set; } = "";
    /// <summary>
    /// The three Next* values are nullable so that an omitted field is distinguishable from zero.
    /// </summary>
    public long? NextSms { get; set; }
    public long? NextCall { get; set; }
    public long? NextVerificationAttempt { get; set; }
    public bool AllowedToRequestCode { get; set; }
    public List<string>? RequestedInformation { get; set; }
    public bool Verified { get; set; }
}

// 新设备注册请求
public sealed class RegistrationRequest
{
    public string? SessionId { get; set; }
    public RegistrationAccountAttributes AccountAttributes { get; set; } = new();
    /// <summary>
    /// Defaults to true, so the request skips device transfer unless a caller sets this to false.
    /// </summary>
    public bool SkipDeviceTransfer { get; set; } = true;
    public SignedPreKeyEntity? AciSignedPreKey { get; set; }
    public SignedPreKeyEntity? PniSignedPreKey { get; set; }
    public KyberPreKeyEntity? AciPqLastResortPreKey { get; set; }
    public KyberPreKeyEntity? PniPqLastResortPreKey { get; set; }
    /// <summary>
    /// Both identity keys default to an empty string, not null.
    /// </summary>
    public string AciIdentityKey { get; set; } = "";
    public string PniIdentityKey { get; set; } = "";
}

public sealed class AccountCreationResponse
{
    public string? Uuid { get; set; }
    public string? Number { get; set; }
    public string? Pni { get; set; }
    public bool StorageCapable { get; set; }
    public bool Reregistration { get; set; }
}

public sealed class SignedPreKeyEntity
{
    public uint KeyId { get; set; }
    public string PublicKey { get; set; } = "";
    public string Signature { get; set; } = "";
}

public sealed class KyberPreKeyEntity
{
    public uint KeyId { get; set; }
    public string PublicKey { get; set; } = "";
    public string Signature { get; set; } = "";
}

public sealed class LinkDeviceResponse
{
    public int DeviceId { get; set; }
}

public sealed class TransferArchiveDto
{
    public int? Cdn { get; set; }
    public string? Key { get; set; }
    public string? Error { get; set; }
}

public sealed class TransferArchiveWaitResult
{
    /// <summary>
    /// These properties can only be set inside this class, so the factories below decide which
    /// combination a result carries.
    /// </summary>
    public bool IsWaiting { get; private init; }
    public string? Error { get; private init; }
    public int Cdn { get; private init; }
    public string? Key { get; private init; }

    /// <summary>
    /// One instance is shared by every caller, so both IsWaiting and a reference comparison against
    /// StillWaiting identify the waiting state.
    /// </summary>
    public static TransferArchiveWaitResult StillWaiting { get; } = new TransferArchiveWaitResult { IsWaiting = true };

    /// <summary>
    /// Ready leaves Error null and IsWaiting false. Failed leaves Cdn at 0, Key null and IsWaiting
    /// false, so callers should test IsWaiting first, then Error.
    /// </summary>
    public static TransferArchiveWaitResult Ready(int cdn, string key) => new TransferArchiveWaitResult { Cdn = cdn, Key = key };
    public static TransferArchiveWaitResult Failed(string error) => new TransferArchiveWaitResult { Error = error };
}

// PreKey 上传请求
public sealed class PreKeyUploadRequest
{
    public SignedPreKeyEntity? SignedPreKey { get; set; }
    public System.Collections.Generic.List<PreKeyEntity>? PreKeys { get; set; }
    public KyberPreKeyEntity? PqLastResortPreKey { get; set; }
    public System.Collections.Generic.List<KyberPreKeyEntity>? PqPreKeys { get; set; }
}

public sealed class PreKeyEntity
{
    public uint KeyId { get; set; }
    public string PublicKey { get; set; } = "";
}

/// <summary>
/// Record equality compares Digest by array reference, so two results with equal digest bytes in
/// different arrays are not equal.
/// </summary>
public sealed record AttachmentUploadResult(
    uint CdnNumber,
    string CdnKey,
    byte[] Digest);

// 发送消息请求
public sealed class OutgoingMessageRequest
{
    public List<OutgoingMessage> Messages { get; set; } = new();
    public long Timestamp { get; set; }
    /// <summary>
    /// Urgent defaults to true and Online to false.
    /// </summary>
    public bool Urgent { get; set; } = true;
    public bool Online { get; set; } = false;
}

public sealed class OutgoingMessage
{
    /// <summary>
    /// Defaults to 1 when a caller does not set a type.
    /// </summary>
    public int Type { get; set; } = 1;
    public int DestinationDeviceId { get; set; }
    public int DestinationRegistrationId { get; set; }
    public string Content { get; set; } = "";
}

public sealed class AttachmentUploadForm
{
    public uint Cdn { get; set; }
    public string? Key { get; set; }
    public Dictionary<string, string>? Headers { get; set; }
    public string? SignedUploadLocation { get; set; }
}

public sealed class PreKeyBundleResponse
{
    public string? IdentityKey { get; set; }
    public List<DevicePreKeys>? Devices { get; set; }
}

public sealed class DevicePreKeys
{
    public int DeviceId { get; set; }
    public int RegistrationId { get; set; }
    public PreKeyEntity? PreKey { get; set; }
    public SignedPreKeyEntity? SignedPreKey { get; set; }
    public KyberPreKeyEntity? PqPreKey { get; set; }
}
