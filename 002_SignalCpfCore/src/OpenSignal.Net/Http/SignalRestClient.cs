// Signal 服务器的 REST 客户端：聊天服务（Options.ApiBaseUrl）、存储服务与群组（Options.StorageUrl）、CDN。
// HTTP 走 SignalCpfApp.UseHttpHandlerFactory 注册的处理器，没有时用 HttpClientHandler；
// SetPreferredAuthTransport 设了已认证的消息 socket 时，「账号」认证的 JSON 请求先走 socket。
//
// 调用的路由（方法 路径 — 认证）。认证：
//   account = Authorization: Basic base64("{aci}.{deviceId}:{password}")
//   number  = Authorization: Basic base64("{number}:{password}")（注册、关联设备之前还没有 aci）
//   storage = Authorization: Basic base64("{username}:{password}")，username/password 取自 GET /v1/storage/auth
//   group   = Authorization: Basic {GroupV2AuthNative.FormatStorageBasicAuth(publicParams, presentation)}
//   zk      = X-Signal-ZK-Auth: base64(presentation)，X-Signal-ZK-Auth-Signature: base64(signature)
//   none    = 不认证；uak = Unidentified-Access-Key: base64(16 字节)（给了才带，否则 account）
//   form    = 上传表单自带的 headers
// 聊天服务（ApiBaseUrl）：
//   POST   /v1/verification/session                                   none    CreateVerificationSessionRequest → VerificationSessionResponse
//   PATCH  /v1/verification/session/{sessionId}                       none    UpdateVerificationSessionRequest → VerificationSessionResponse
//   POST   /v1/verification/session/{sessionId}/code                  none    VerificationCodeRequest → VerificationSessionResponse
//   PUT    /v1/verification/session/{sessionId}/code                  none    SubmitVerificationCodeRequest → VerificationSessionResponse
//   POST   /v1/registration                                           number  RegistrationRequest → AccountCreationResponse（423 = Registration Lock）
//   PUT    /v1/devices/link                                           number  LinkDeviceRequest → LinkDeviceResponse
//   GET    /v1/devices/transfer_archive                               account → TransferArchiveDto（204 = 还在等）
//   PUT    /v2/keys?identity={aci|pni}                                account PreKeyUploadRequest
//   GET    /v2/keys?identity={aci|pni}                                account → {"count":n,"pqCount":n}
//   GET    /v2/keys/{serviceId}/{deviceId|*}                          account|uak → PreKeyBundleResponse
//   PUT    /v1/messages/{serviceId}[?story=true]                      account|uak OutgoingMessageRequest（409/410 正文为设备差异）
//   GET    /v1/certificate/delivery                                   account → {"certificate":base64}
//   GET    /v1/certificate/auth/group?redemptionStartSeconds={s}&redemptionEndSeconds={e}   account → GroupAuthCredentialResponse
//   POST   /v1/call-link/create-auth                                  account CallLinkCreateAuthRequest → CallLinkCreateAuthResponse
//   GET    /v2/calling/relays                                         account → TURN 列表 JSON（CallingIceServers.Parse）
//   GET    /v1/profile/{serviceId}                                    account|uak → SignalProfileResponse
//   GET    /v1/profile/{serviceId}/{version}                          account|uak → SignalProfileResponse
//   GET    /v1/profile/{serviceId}/{version}/{hex(request)}?credentialType=expiringProfileKey   account → SignalProfileResponse（credential）
//   PUT    /v1/profile                                                account SetProfileRequest → ProfileAvatarUploadAttributes（avatar=true 时）
//   GET    /v1/accounts/username_hash/{base64url(hash)}               none    → AccountIdentifierResponse
//   PUT    /v1/accounts/username_hash/reserve                         account ReserveUsernameHashRequest → ReserveUsernameHashResponse
//   PUT    /v1/accounts/username_hash/confirm                         account ConfirmUsernameHashRequest → ConfirmUsernameHashResponse
//   DELETE /v1/accounts/username_hash                                 account
//   PUT    /v1/accounts/username_link                                 account PutUsernameLinkRequest → ConfirmUsernameHashResponse（usernameLinkHandle）
//   GET    /v1/accounts/username_link/{handle}                        none    → UsernameLinkLookupResponse
//   GET    /v1/storage/auth                                           account → StorageAuthCredentials
//   GET    /v2/directory/auth                                         account → StorageAuthCredentials（CDSI 目录的用户名与口令，交给 CdsiNative）
//   GET    /v4/attachments/form/upload                                account → AttachmentUploadForm
//   PUT    /v1/archives/backupid                                      account SetBackupIdRequestDto
//   GET    /v1/archives/auth?redemptionStartSeconds={s}&redemptionEndSeconds={s+7d}   account → BackupAuthCredentialsDto
//   PUT    /v1/archives/keys                                          zk      SetBackupPublicKeyRequestDto
//   GET    /v1/archives                                               zk      → BackupArchiveInfoDto
//   GET    /v1/archives/auth/read?cdn={n}                             zk      → BackupCdnReadAuthDto
//   GET    /v1/archives/upload/form?uploadLength={n}                  zk      → AttachmentUploadForm
//   GET    /v1/archives/media/upload/form?uploadLength={n}            zk      → AttachmentUploadForm
//   PUT    /v1/archives/media                                         zk      CopyBackupMediaRequestDto → CopyBackupMediaResponseDto
// 存储服务（StorageUrl；protobuf 正文，application/x-protobuf）：
//   GET    /v1/storage/manifest                                       storage → StorageManifest（204/404 = 没有）
//   GET    /v1/storage/manifest/version/{version}                     storage → StorageManifest（204 = 不比它新）
//   PUT    /v1/storage/read                                           storage ReadOperation → StorageItems
//   PUT    /v1/storage                                                storage WriteOperation（409 = 版本冲突，正文为当前 StorageManifest）
//   PUT    /v1/groups/                                                group   Group
//   GET    /v1/groups/                                                group   → GroupResponse
//   PATCH  /v1/groups/[?inviteLinkPassword={base64url}]               group   GroupChange.Actions → GroupChangeResponse（409 = 版本冲突）
//   GET    /v1/groups/logs/{fromVersion}?includeFirstState=true&includeLastState=true&maxSupportedChangeEpoch=5   group → GroupChanges（206 + Content-Range: versions a-b/c 表示还有下一页）
//   GET    /v1/groups/join/{base64url(password)}                      group   → GroupJoinInfo
//   GET    /v1/groups/token                                           group   → GroupExternalCredential（字段 1 token）
//   GET    /v1/groups/avatar/form                                     group   → AvatarUploadAttributes（群头像投到 CDN 0 的表单）
// CDN（official: https://cdn.signal.org、https://cdn{n}.signal.org；其它地址：{ApiBaseUrl}/cdn{n}）：
//   GET    {cdn n}/attachments/{cdnKey | cdnId}                       none    附件密文
//   GET    {cdn 0}/stickers/{packIdHex}/manifest.proto | full/{id}    none    贴纸包密文
//   GET    {cdn n}/{path}                                             none | 备份读取 headers   群头像、备份文件与备份媒体
//   PUT    {signedUploadLocation}                                     form    附件与备份的上传（正文为密文）
//   POST   {cdn 0}/                                                   none    头像上传（multipart：acl、key、policy、Content-Type、x-amz-*、file）
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belvevio;
using Google.Protobuf;
using SignalCpf.Core.Options;
using SignalCpf.Net.Crypto;
using SignalCpf.Net.WebSocket;
using SignalCpf.Storage;

namespace SignalCpf.Net.Http;

/// <summary>
/// One instance serves one account and owns a single HttpClient for the chat, storage and CDN
/// hosts. A non-2xx response from any of them surfaces as SignalApiException with the status and
/// body.
/// </summary>
public sealed class SignalRestClient : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Null properties are left out
    /// when writing, so a null Captcha, for example, is not sent at all.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _http;
    /// <summary>
    /// This is evaluated on each account-authenticated request rather than captured once. Returning
    /// null makes AccountAuth throw before anything is sent.
    /// </summary>
    private readonly Func<AccountCredentials?> _account;
    /// <summary>
    /// SetPreferredAuthTransport swaps this without a lock. SendChatAsync copies it into a local
    /// once per request, so a disconnect during a request does not switch transports halfway.
    /// </summary>
    private IAuthenticatedApiTransport? _authTransport;

    /// <param name="options">服务器设置。</param>
    /// <param name="account">当前账号（账号认证的请求用它的 aci、设备号与密码）。</param>
    public SignalRestClient(SignalServerOptions options, Func<AccountCredentials?> account)
    {
        Options = options;
        _account = account;
        // A host factory registered before this point supplies the handler; otherwise a plain
        // HttpClientHandler is used. Either way the HttpClient takes ownership of the handler.
        var handler = SignalCpfApp.HttpHandlerFactory?.Invoke(options) ?? new HttpClientHandler();
        // The 90-second limit applies to every request here, including CDN downloads and
        // ciphertext uploads, and it includes reading the buffered body.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(90) };
        // TryParseAdd skips a value it cannot parse instead of throwing, so a malformed UserAgent
        // just leaves the header out.
        _http.DefaultRequestHeaders.UserAgent.TryParseAdd(options.UserAgent);
    }

    public SignalServerOptions Options { get; }

    /// <summary>已认证的消息 socket 连上时设它，断开时设 null。</summary>
    public void SetPreferredAuthTransport(IAuthenticatedApiTransport? transport) => _authTransport = transport;

    /// <summary>
    /// This disposes the HttpClient together with its handler. Later HTTP requests on this instance
    /// then fail with ObjectDisposedException.
    /// </summary>
    public void Dispose() => _http.Dispose();

    // ---------- 注册与关联设备 ----------

    public Task<VerificationSessionResponse> CreateVerificationSessionAsync(string number, string? captcha, CancellationToken ct = default) =>
        ChatAsync<VerificationSessionResponse>(HttpMethod.Post, "/v1/verification/session",
            new CreateVerificationSessionRequest { Number = number, Captcha = captcha }, null, ct);

    /// <summary>
    /// The session id is escaped as one path segment, so a character such as '/' cannot change the
    /// route.
    /// </summary>
    public Task<VerificationSessionResponse> UpdateVerificationSessionAsync(string sessionId, UpdateVerificationSessionRequest request, CancellationToken ct = default) =>
        ChatAsync<VerificationSessionResponse>(HttpMethod.Patch, "/v1/verification/session/" + Uri.EscapeDataString(sessionId), request, null, ct);

    /// <summary>
    /// The transport defaults to "sms" and is sent verbatim in the JSON body.
    /// </summary>
    public Task<VerificationSessionResponse> RequestVerificationCodeAsync(string sessionId, string transport = "sms", CancellationToken ct = default) =>
        ChatAsync<VerificationSessionResponse>(HttpMethod.Post, $"/v1/verification/session/{Uri.EscapeDataString(sessionId)}/code",
            new VerificationCodeRequest { Transport = transport }, null, ct);

    public Task<VerificationSessionResponse> SubmitVerificationCodeAsync(string sessionId, string code, CancellationToken ct = default) =>
        ChatAsync<VerificationSessionResponse>(HttpMethod.Put, $"/v1/verification/session/{Uri.EscapeDataString(sessionId)}/code",
            new SubmitVerificationCodeRequest { Code = code }, null, ct);

    /// <summary>
    /// Basic auth is built from the number and password arguments rather than from AccountAuth, so
    /// this works while the account delegate still returns null. Because this header never equals
    /// the account header, the request never goes over the socket.
    /// </summary>
    public Task<AccountCreationResponse> RegisterAccountAsync(string number, string password, RegistrationRequest request, CancellationToken ct = default) =>
        ChatAsync<AccountCreationResponse>(HttpMethod.Post, "/v1/registration", request, Basic(number + ":" + password), ct);

    /// <summary>
    /// This uses the same number-and-password auth and HTTP-only routing as RegisterAccountAsync.
    /// </summary>
    public Task<LinkDeviceResponse> LinkDeviceAsync(string number, string password, LinkDeviceRequest request, CancellationToken ct = default) =>
        ChatAsync<LinkDeviceResponse>(HttpMethod.Put, "/v1/devices/link", request, Basic(number + ":" + password), ct);

    /// <summary>新设备等旧设备的传输归档；204 时仍在等。</summary>
    public async Task<TransferArchiveWaitResult> WaitForTransferArchiveAsync(CancellationToken ct = default)
    {
        // This calls SendChatAsync directly because ChatAsync drops the status code, which is
        // needed to recognise 204. Other non-2xx statuses still throw SignalApiException.
        var (status, body) = await SendChatAsync(HttpMethod.Get, "/v1/devices/transfer_archive", null, AccountAuth(), null, ct);
        // A 204 and a blank body both mean keep polling, so a blank 200 never reaches
        // deserialization.
        if (status == 204 || string.IsNullOrWhiteSpace(body)) return TransferArchiveWaitResult.StillWaiting;
        var dto = JsonSerializer.Deserialize<TransferArchiveDto>(body, Json);
        // A non-blank Error wins over any Cdn or Key in the same body.
        if (!string.IsNullOrWhiteSpace(dto?.Error)) return TransferArchiveWaitResult.Failed(dto.Error!);
        // Ready needs both a Cdn number and a non-blank Key; for example, Cdn 3 with Key "k" gives
        // Ready(3, "k"). A body with only one of the two is treated as still waiting.
        return dto?.Cdn is int cdn && !string.IsNullOrWhiteSpace(dto.Key)
            ? TransferArchiveWaitResult.Ready(cdn, dto.Key!)
            : TransferArchiveWaitResult.StillWaiting;
    }

    // ---------- 预密钥与发送 ----------

    public Task UploadPreKeysAsync(PreKeyUploadRequest request, bool pni = false, CancellationToken ct = default) =>
        ChatAsync<JsonElement?>(HttpMethod.Put, "/v2/keys?identity=" + (pni ? "pni" : "aci"), request, AccountAuth(), ct);

    public async Task<(int Count, int PqCount)> GetPreKeyCountAsync(bool pni = false, CancellationToken ct = default)
    {
        // The reply is read as a loose JsonElement. ReadInt maps a missing, non-object or
        // non-integer field to 0, so a blank body yields (0, 0).
        var doc = await ChatAsync<JsonElement?>(HttpMethod.Get, "/v2/keys?identity=" + (pni ? "pni" : "aci"), null, AccountAuth(), ct);
        return (ReadInt(doc, "count"), ReadInt(doc, "pqCount"));
    }

    /// <param name="deviceId">设备号；null 时取全部设备（<c>*</c>）。</param>
    public Task<PreKeyBundleResponse> GetPreKeyBundleAsync(string serviceId, int? deviceId = null, byte[]? unidentifiedAccessKey = null, CancellationToken ct = default) =>
        ChatAsync<PreKeyBundleResponse>(HttpMethod.Get, $"/v2/keys/{Uri.EscapeDataString(serviceId)}/{(deviceId?.ToString() ?? "*")}",
            null, unidentifiedAccessKey is null ? AccountAuth() : null, ct, Uak(unidentifiedAccessKey));

    /// <summary>
    /// With an unidentified access key, no Authorization is sent, only the Unidentified-Access-Key
    /// header. That extra header also keeps the request off the socket. A 409 or 410 throws
    /// SignalApiException built from the response body, which holds the device differences.
    /// </summary>
    public Task SendMessagesAsync(string destinationServiceId, OutgoingMessageRequest request, byte[]? unidentifiedAccessKey = null, CancellationToken ct = default, bool story = false) =>
        ChatAsync<JsonElement?>(HttpMethod.Put, "/v1/messages/" + Uri.EscapeDataString(destinationServiceId) + (story ? "?story=true" : ""), request,
            unidentifiedAccessKey is null ? AccountAuth() : null, ct, Uak(unidentifiedAccessKey));

    public async Task<byte[]> GetSenderCertificateAsync(CancellationToken ct = default)
    {
        var doc = await ChatAsync<JsonElement?>(HttpMethod.Get, "/v1/certificate/delivery", null, AccountAuth(), ct);
        // A blank, missing or non-string certificate leaves b64 null or empty.
        var b64 = doc is { ValueKind: JsonValueKind.Object } d && d.TryGetProperty("certificate", out var c) ? c.GetString() : null;
        // That case is reported as SignalApiException with status 200, since the exchange itself
        // succeeded. A value that is not Base64 throws FormatException from Convert.
        return string.IsNullOrWhiteSpace(b64)
            ? throw new SignalApiException(200, "no certificate")
            : Convert.FromBase64String(b64);
    }

    // ---------- 凭据、通话 ----------

    public Task<GroupAuthCredentialResponse> GetAuthCredentialsAsync(ulong fromSeconds, ulong throughSeconds, CancellationToken ct = default) =>
        ChatAsync<GroupAuthCredentialResponse>(HttpMethod.Get,
            $"/v1/certificate/auth/group?redemptionStartSeconds={fromSeconds}&redemptionEndSeconds={throughSeconds}", null, AccountAuth(), ct);

    /// <summary>
    /// A missing Credentials list becomes an empty list.
    /// </summary>
    public async Task<List<GroupAuthCredentialItem>> GetGroupAuthCredentialsAsync(ulong fromSeconds, ulong throughSeconds, CancellationToken ct = default) =>
        (await GetAuthCredentialsAsync(fromSeconds, throughSeconds, ct)).Credentials ?? new();

    /// <summary>
    /// The credential request bytes travel Base64-encoded inside the JSON body.
    /// </summary>
    public Task<CallLinkCreateAuthResponse> GetCallLinkCreateAuthAsync(byte[] createCallLinkCredentialRequest, CancellationToken ct = default) =>
        ChatAsync<CallLinkCreateAuthResponse>(HttpMethod.Post, "/v1/call-link/create-auth",
            new CallLinkCreateAuthRequest { CreateCallLinkCredentialRequest = Convert.ToBase64String(createCallLinkCredentialRequest) },
            AccountAuth(), ct);

    /// <summary>TURN 服务器列表的 JSON 原文（交给 <c>CallingIceServers.Parse</c>）。</summary>
    public async Task<string> GetCallingRelaysJsonAsync(CancellationToken ct = default) =>
        (await SendChatAsync(HttpMethod.Get, "/v2/calling/relays", null, AccountAuth(), null, ct)).Body;

    // ---------- 资料与用户名 ----------

    public Task<SignalProfileResponse> GetProfileAsync(string serviceId, string? version = null, byte[]? unidentifiedAccessKey = null, CancellationToken ct = default) =>
        ChatAsync<SignalProfileResponse>(HttpMethod.Get,
            "/v1/profile/" + Uri.EscapeDataString(serviceId) + (version is null ? "" : "/" + version),
            null, unidentifiedAccessKey is null ? AccountAuth() : null, ct, Uak(unidentifiedAccessKey));

    /// <summary>换取 expiring profile key credential；返回服务器给的 credential 原始字节。</summary>
    public async Task<byte[]?> GetExpiringProfileKeyCredentialAsync(string serviceId, string keyVersion, byte[] request, CancellationToken ct = default)
    {
        // The request bytes become lowercase hex in the path; for example, bytes 0xAB 0x01 give
        // "ab01". The serviceId is escaped.
        var profile = await ChatAsync<SignalProfileResponse>(HttpMethod.Get,
            $"/v1/profile/{Uri.EscapeDataString(serviceId)}/{keyVersion}/{Convert.ToHexString(request).ToLowerInvariant()}?credentialType=expiringProfileKey",
            null, AccountAuth(), ct);
        // A response without a credential gives null instead of an exception; a present value is
        // Base64-decoded.
        return string.IsNullOrWhiteSpace(profile?.Credential) ? null : Convert.FromBase64String(profile.Credential);
    }

    /// <summary>写入自己的资料；要求换头像时返回头像上传表单。</summary>
    public Task<ProfileAvatarUploadAttributes?> SetProfileAsync(SetProfileRequest request, CancellationToken ct = default) =>
        ChatAsync<ProfileAvatarUploadAttributes?>(HttpMethod.Put, "/v1/profile", request, AccountAuth(), ct);

    /// <summary>按上传表单把加密后的头像投到 CDN 0；返回头像路径（表单的 key）。</summary>
    public async Task<string> UploadProfileAvatarAsync(ProfileAvatarUploadAttributes form, byte[] encryptedAvatar, CancellationToken ct = default)
    {
        // The form is disposed after the upload, and the file part it owns is disposed with it.
        using var content = new MultipartFormDataContent();
        // Null form values become empty strings, so every field is still posted.
        void Field(string name, string? value) => content.Add(new StringContent(value ?? ""), name);
        Field("acl", form.Acl);
        Field("key", form.Key);
        Field("policy", form.Policy);
        // Content-Type here is a form field, not a request header, and is always
        // application/octet-stream.
        Field("Content-Type", "application/octet-stream");
        Field("x-amz-algorithm", form.Algorithm);
        Field("x-amz-credential", form.Credential);
        Field("x-amz-date", form.Date);
        Field("x-amz-signature", form.Signature);
        var file = new ByteArrayContent(encryptedAvatar);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The file part is added after all the policy fields and is named "file", with the file
        // name "file".
        content.Add(file, "file", "file");
        // No Authorization is sent; the signed policy fields carry the authorization. A non-2xx
        // status throws SignalApiException, and on success the response body is not read.
        await SendAsync(HttpMethod.Post, CdnBase(0) + "/", content, null, null, ct);
        // The avatar path returned is the form's Key, or an empty string when the form had none.
        return form.Key ?? "";
    }

    /// <summary>
    /// Unauthenticated; the hash goes into the path as unpadded URL-safe Base64.
    /// </summary>
    public Task<AccountIdentifierResponse> LookupUsernameHashAsync(byte[] usernameHash, CancellationToken ct = default) =>
        ChatAsync<AccountIdentifierResponse>(HttpMethod.Get, "/v1/accounts/username_hash/" + Base64Url(usernameHash), null, null, ct);

    public Task<ReserveUsernameHashResponse> ReserveUsernameHashAsync(ReserveUsernameHashRequest request, CancellationToken ct = default) =>
        ChatAsync<ReserveUsernameHashResponse>(HttpMethod.Put, "/v1/accounts/username_hash/reserve", request, AccountAuth(), ct);

    public Task<ConfirmUsernameHashResponse> ConfirmUsernameHashAsync(ConfirmUsernameHashRequest request, CancellationToken ct = default) =>
        ChatAsync<ConfirmUsernameHashResponse>(HttpMethod.Put, "/v1/accounts/username_hash/confirm", request, AccountAuth(), ct);

    /// <summary>
    /// JsonElement? serves as a throwaway type: a blank body returns default without parsing, and
    /// any JSON reply is discarded.
    /// </summary>
    public Task DeleteUsernameHashAsync(CancellationToken ct = default) =>
        ChatAsync<JsonElement?>(HttpMethod.Delete, "/v1/accounts/username_hash", null, AccountAuth(), ct);

    public Task<ConfirmUsernameHashResponse> PutUsernameLinkAsync(PutUsernameLinkRequest request, CancellationToken ct = default) =>
        ChatAsync<ConfirmUsernameHashResponse>(HttpMethod.Put, "/v1/accounts/username_link", request, AccountAuth(), ct);

    /// <summary>
    /// Unauthenticated; the handle is escaped as a single path segment.
    /// </summary>
    public Task<UsernameLinkLookupResponse> LookupUsernameLinkAsync(string handle, CancellationToken ct = default) =>
        ChatAsync<UsernameLinkLookupResponse>(HttpMethod.Get, "/v1/accounts/username_link/" + Uri.EscapeDataString(handle), null, null, ct);

    // ---------- 附件与 CDN ----------

    public Task<AttachmentUploadForm> GetAttachmentUploadFormAsync(CancellationToken ct = default) =>
        ChatAsync<AttachmentUploadForm>(HttpMethod.Get, "/v4/attachments/form/upload", null, AccountAuth(), ct);

    /// <summary>取上传表单并上传附件密文；摘要为密文的 SHA-256。</summary>
    public async Task<AttachmentUploadResult> UploadAttachmentAsync(byte[] ciphertext, CancellationToken ct = default)
    {
        // A fresh upload form is requested on every call.
        var form = await GetAttachmentUploadFormAsync(ct);
        await UploadBackupBlobAsync(form, ciphertext, ct);
        // The digest is SHA-256 over exactly the bytes uploaded, the CDN number comes from the
        // form, and a missing form key becomes an empty string.
        return new AttachmentUploadResult(form.Cdn, form.Key ?? "", SHA256.HashData(ciphertext));
    }

    /// <summary>下载附件并用指针里的密钥解密（校验 MAC、摘要，按 size 去掉补齐）。</summary>
    public async Task<byte[]> DownloadAttachmentAsync(AttachmentPointer pointer, CancellationToken ct = default)
    {
        // The CdnKey string is used when that oneof case is set; otherwise the numeric CdnId is
        // formatted as the path segment.
        var id = pointer.AttachmentIdentifierCase == AttachmentPointer.AttachmentIdentifierOneofCase.CdnKey
            ? pointer.CdnKey
            : pointer.CdnId.ToString();
        // CdnNumber is narrowed to int, and CdnBase uses it to choose the host.
        var blob = await DownloadCdnPathAsync("attachments/" + id, (int)pointer.CdnNumber, ct);
        // Size is passed only when the pointer has one, and the digest only when it is non-empty;
        // otherwise null goes in its place.
        return AttachmentCipher.Decrypt(
            blob,
            pointer.Key.ToByteArray(),
            pointer.HasSize ? pointer.Size : null,
            pointer.Digest.IsEmpty ? null : pointer.Digest.ToByteArray());
    }

    /// <summary>
    /// Sticker data always comes from CDN 0; for example, pack "ab" with path "manifest.proto"
    /// resolves to stickers/ab/manifest.proto on that host.
    /// </summary>
    public Task<byte[]> DownloadStickerCdnAsync(string packIdHex, string relativePath, CancellationToken ct = default) =>
        DownloadCdnPathAsync($"stickers/{packIdHex}/{relativePath}", 0, ct);

    /// <summary>
    /// This overload sends no extra headers.
    /// </summary>
    public Task<byte[]> DownloadCdnPathAsync(string path, int cdnNumber, CancellationToken ct = default) =>
        DownloadCdnPathAsync(path, cdnNumber, null, ct);

    public async Task<byte[]> DownloadCdnPathAsync(string path, int cdnNumber, IReadOnlyDictionary<string, string>? headers, CancellationToken ct = default)
    {
        // Leading slashes are trimmed so the path joins the base with exactly one '/';
        // "/attachments/x" on CDN 2 of a non-official server becomes
        // {ApiBaseUrl}/cdn2/attachments/x. Only the given extra headers are sent, never
        // Authorization.
        using var resp = await SendAsync(HttpMethod.Get, CdnBase(cdnNumber) + "/" + path.TrimStart('/'), null, null, headers, ct);
        // The whole body is buffered into memory.
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>按上传表单把密文放到 <c>signedUploadLocation</c>（附件与备份共用）。</summary>
    public async Task UploadBackupBlobAsync(AttachmentUploadForm form, byte[] blob, CancellationToken ct = default)
    {
        // Status 0 marks a failure found before any request: without an upload location, nothing
        // is sent.
        if (string.IsNullOrWhiteSpace(form.SignedUploadLocation))
            throw new SignalApiException(0, "upload form without signedUploadLocation");
        // An absolute location is used as it is. A relative one is joined under the CDN base for
        // form.Cdn, so "/up/x" with Cdn 3 on a non-official server becomes {ApiBaseUrl}/cdn3/up/x.
        var location = Uri.TryCreate(form.SignedUploadLocation, UriKind.Absolute, out _)
            ? form.SignedUploadLocation
            : CdnBase((int)form.Cdn) + "/" + form.SignedUploadLocation.TrimStart('/');
        var content = new ByteArrayContent(blob);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The form's headers go through SendAsync, which places any the request rejects on the
        // content instead. The response is disposed unread once it reports success.
        using var resp = await SendAsync(HttpMethod.Put, location, content, null, form.Headers, ct);
    }

    // ---------- 存储服务 ----------

    public Task<StorageAuthCredentials> GetStorageAuthAsync(CancellationToken ct = default) =>
        ChatAsync<StorageAuthCredentials>(HttpMethod.Get, "/v1/storage/auth", null, AccountAuth(), ct);

    /// <summary>号码目录（CDSI）的凭证：形状与存储服务的相同。</summary>
    public Task<StorageAuthCredentials> GetDirectoryAuthAsync(CancellationToken ct = default) =>
        ChatAsync<StorageAuthCredentials>(HttpMethod.Get, "/v2/directory/auth", null, AccountAuth(), ct);

    /// <summary>读清单；<paramref name="version"/> 为 0 时取最新。没有（204/404）时返回 null。</summary>
    public async Task<byte[]?> GetStorageManifestBytesAsync(StorageAuthCredentials auth, long version, CancellationToken ct = default)
    {
        // Any non-positive version asks for the latest manifest; version 7, for example, gives
        // /v1/storage/manifest/version/7.
        var path = version <= 0 ? "/v1/storage/manifest" : "/v1/storage/manifest/version/" + version;
        try
        {
            using var resp = await SendAsync(HttpMethod.Get, StorageBase() + path, null, StorageAuth(auth), null, ct);
            // 204 means there is no manifest, or none newer than the requested version, and comes
            // back as null.
            return resp.StatusCode == HttpStatusCode.NoContent ? null : await resp.Content.ReadAsByteArrayAsync(ct);
        }
        catch (SignalApiException ex) when (ex.StatusCode == 404)
        {
            // 404 is the other "no manifest" answer; every other failure status still propagates.
            return null;
        }
    }

    public Task<byte[]> ReadStorageItemsAsync(StorageAuthCredentials auth, IEnumerable<byte[]> keys, CancellationToken ct = default)
    {
        var read = new ReadOperation();
        // Each key is copied into the protobuf message. An empty sequence still sends an empty
        // ReadOperation.
        foreach (var key in keys) read.ReadKey.Add(ByteString.CopyFrom(key));
        // The raw StorageItems bytes are returned, and the caller parses them.
        return ProtoAsync(HttpMethod.Put, StorageBase() + "/v1/storage/read", read.ToByteArray(), StorageAuth(auth), ct);
    }

    /// <summary>写入 WriteOperation；版本冲突时抛 409 的 <see cref="SignalApiException"/>。</summary>
    public Task WriteStorageAsync(StorageAuthCredentials auth, byte[] writeOperation, CancellationToken ct = default) =>
        ProtoAsync(HttpMethod.Put, StorageBase() + "/v1/storage", writeOperation, StorageAuth(auth), ct);

    // ---------- 群组 v2（存储服务上） ----------

    public Task PutGroupV2Async(string groupAuth, byte[] group, CancellationToken ct = default) =>
        ProtoAsync(HttpMethod.Put, StorageBase() + "/v1/groups/", group, "Basic " + groupAuth, ct);

    /// <summary>
    /// groupAuth is the already-encoded credential that follows "Basic "; these group calls build
    /// no credentials of their own.
    /// </summary>
    public Task<byte[]> GetGroupV2Async(string groupAuth, CancellationToken ct = default) =>
        ProtoAsync(HttpMethod.Get, StorageBase() + "/v1/groups/", null, "Basic " + groupAuth, ct);

    /// <summary>
    /// The invite password is appended only when it is non-empty, as unpadded URL-safe Base64. A
    /// 409 version conflict throws SignalApiException.
    /// </summary>
    public Task<byte[]> PatchGroupV2Async(string groupAuth, byte[] actions, CancellationToken ct = default, byte[]? inviteWithPassword = null) =>
        ProtoAsync(HttpMethod.Patch,
            StorageBase() + "/v1/groups/" + (inviteWithPassword is { Length: > 0 } ? "?inviteLinkPassword=" + Base64Url(inviteWithPassword) : ""),
            actions, "Basic " + groupAuth, ct);

    /// <summary>一页群变更日志；206 时 <c>Range</c> 为 Content-Range（<c>versions a-b/c</c>）。</summary>
    public async Task<(byte[] Raw, int StatusCode, string? Range)> GetGroupV2LogsAsync(string groupAuth, uint fromVersion, CancellationToken ct = default)
    {
        // SendAsync is called directly so the status and headers survive. Both 200 and 206 return
        // here, while other statuses throw.
        using var resp = await SendAsync(HttpMethod.Get,
            StorageBase() + $"/v1/groups/logs/{fromVersion}?includeFirstState=true&includeLastState=true&maxSupportedChangeEpoch=5",
            null, "Basic " + groupAuth, null, ct);
        // Content-Range is a content header, so it is looked up on resp.Content.Headers; Range is
        // null when the header is absent.
        var range = resp.Content.Headers.TryGetValues("Content-Range", out var values) ? values.FirstOrDefault() : null;
        // The body is read before the using declaration disposes the response.
        return (await resp.Content.ReadAsByteArrayAsync(ct), (int)resp.StatusCode, range);
    }

    /// <summary>
    /// The invite password goes into the path as unpadded URL-safe Base64.
    /// </summary>
    public Task<byte[]> GetGroupV2JoinInfoAsync(string groupAuth, byte[] inviteLinkPassword, CancellationToken ct = default) =>
        ProtoAsync(HttpMethod.Get, StorageBase() + "/v1/groups/join/" + Base64Url(inviteLinkPassword), null, "Basic " + groupAuth, ct);

    /// <summary>群头像的上传表单：和资料头像一样投到 CDN 0（<see cref="UploadProfileAvatarAsync"/>）。</summary>
    public async Task<ProfileAvatarUploadAttributes> GetGroupAvatarUploadFormAsync(string groupAuth, CancellationToken ct = default)
    {
        // The protobuf form is parsed, then copied field by field into the JSON form type, so
        // UploadProfileAvatarAsync can post it unchanged.
        var form = AvatarUploadAttributes.Parser.ParseFrom(
            await ProtoAsync(HttpMethod.Get, StorageBase() + "/v1/groups/avatar/form", null, "Basic " + groupAuth, ct));
        return new ProfileAvatarUploadAttributes
        {
            Acl = form.Acl, Algorithm = form.Algorithm, Credential = form.Credential, Date = form.Date,
            Key = form.Key, Policy = form.Policy, Signature = form.Signature,
        };
    }

    /// <summary>群外部凭据（群通话用）：GroupExternalCredential 的 token。</summary>
    public async Task<string?> GetGroupExternalCredentialAsync(string groupAuth, CancellationToken ct = default)
    {
        var raw = await ProtoAsync(HttpMethod.Get, StorageBase() + "/v1/groups/token", null, "Basic " + groupAuth, ct);
        // The reply is scanned by hand rather than parsed into a generated message type.
        var input = new CodedInputStream(raw);
        uint tag;
        // ReadTag returns 0 at the end of input, which ends the loop.
        while ((tag = input.ReadTag()) != 0)
        {
            // Tag 10 is field 1 with wire type 2, since (1 << 3) | 2 = 10, a length-delimited
            // string. The first such field is returned.
            if (tag == 10) return input.ReadString();
            // Every other field is skipped whole, whatever its wire type.
            input.SkipLastField();
        }
        // When field 1 never appears, the result is null.
        return null;
    }

    // ---------- 备份 ----------

    public Task PutBackupIdAsync(byte[] backupAuthCredentialRequest, CancellationToken ct = default) =>
        ChatAsync<JsonElement?>(HttpMethod.Put, "/v1/archives/backupid", new SetBackupIdRequestDto
        {
            MessagesBackupAuthCredentialRequest = Convert.ToBase64String(backupAuthCredentialRequest),
            MediaBackupAuthCredentialRequest = Convert.ToBase64String(backupAuthCredentialRequest),
        }, AccountAuth(), ct);

    /// <summary>
    /// The redemption window is seven days: 7 * 86400 = 604800 seconds, so a start of 1000 gives an
    /// end of 605800.
    /// </summary>
    public Task<BackupAuthCredentialsDto> GetBackupAuthCredentialsAsync(long redemptionStartSeconds, CancellationToken ct = default) =>
        ChatAsync<BackupAuthCredentialsDto>(HttpMethod.Get,
            $"/v1/archives/auth?redemptionStartSeconds={redemptionStartSeconds}&redemptionEndSeconds={redemptionStartSeconds + 7 * 86400}",
            null, AccountAuth(), ct);

    /// <summary>
    /// Zk headers replace Authorization, and because extra headers are present, the request always
    /// goes over HTTP.
    /// </summary>
    public Task PutBackupPublicKeyAsync(byte[] presentation, byte[] signature, byte[] publicKey, CancellationToken ct = default) =>
        ChatAsync<JsonElement?>(HttpMethod.Put, "/v1/archives/keys",
            new SetBackupPublicKeyRequestDto { BackupIdPublicKey = Convert.ToBase64String(publicKey) }, null, ct, Zk(presentation, signature));

    /// <summary>
    /// The signature is optional here; Zk leaves out its header when it is null or empty.
    /// </summary>
    public Task<BackupArchiveInfoDto?> GetBackupArchiveInfoAsync(byte[] presentation, CancellationToken ct = default, byte[]? signature = null) =>
        ChatAsync<BackupArchiveInfoDto?>(HttpMethod.Get, "/v1/archives", null, null, ct, Zk(presentation, signature));

    /// <summary>
    /// A blank response body yields null rather than an empty dictionary.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>?> GetBackupCdnReadHeadersAsync(byte[] presentation, int cdn, CancellationToken ct = default, byte[]? signature = null) =>
        (await ChatAsync<BackupCdnReadAuthDto?>(HttpMethod.Get, "/v1/archives/auth/read?cdn=" + cdn, null, null, ct, Zk(presentation, signature)))?.Headers;

    /// <summary>
    /// uploadLength is sent only as a query value. A blank reply gives a null form.
    /// </summary>
    public Task<AttachmentUploadForm?> GetBackupUploadFormAsync(byte[] presentation, byte[] signature, long uploadLength, CancellationToken ct = default) =>
        ChatAsync<AttachmentUploadForm?>(HttpMethod.Get, "/v1/archives/upload/form?uploadLength=" + uploadLength, null, null, ct, Zk(presentation, signature));

    public Task<AttachmentUploadForm?> GetBackupMediaUploadFormAsync(byte[] presentation, byte[] signature, long uploadLength, CancellationToken ct = default) =>
        ChatAsync<AttachmentUploadForm?>(HttpMethod.Get, "/v1/archives/media/upload/form?uploadLength=" + uploadLength, null, null, ct, Zk(presentation, signature));

    /// <summary>把已上传的附件复制进媒体备份；返回媒体所在的 CDN 号。</summary>
    public async Task<int> CopyBackupMediaAsync(byte[] presentation, byte[] signature, CopyBackupMediaRequestDto request, CancellationToken ct = default) =>
        (await ChatAsync<CopyBackupMediaResponseDto>(HttpMethod.Put, "/v1/archives/media", request, null, ct, Zk(presentation, signature))).Cdn;

    // ---------- 传输 ----------

    private string? AccountAuth()
    {
        // This throws InvalidOperationException when no account is set, so account-authenticated
        // calls fail before any traffic.
        var account = _account() ?? throw new InvalidOperationException("Not registered");
        // For example, aci "A", device 2 and password "p" give Basic over the UTF-8 bytes of
        // "A.2:p". SendChatAsync rebuilds this same string to decide whether to use the socket.
        return Basic($"{account.Aci}.{account.DeviceId}:{account.Password}");
    }

    /// <summary>
    /// The user:password text is encoded as UTF-8, then Base64, then prefixed with the scheme name.
    /// </summary>
    private static string Basic(string userPass) => "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userPass));

    private static string StorageAuth(StorageAuthCredentials auth) => Basic(auth.Username + ":" + auth.Password);

    /// <summary>
    /// A null key yields null headers; callers pair that with account auth.
    /// </summary>
    private static Dictionary<string, string>? Uak(byte[]? key) =>
        key is null ? null : new() { ["Unidentified-Access-Key"] = Convert.ToBase64String(key) };

    private static Dictionary<string, string> Zk(byte[] presentation, byte[]? signature)
    {
        var headers = new Dictionary<string, string> { ["X-Signal-ZK-Auth"] = Convert.ToBase64String(presentation) };
        // The signature header is added only for a non-empty signature.
        if (signature is { Length: > 0 }) headers["X-Signal-ZK-Auth-Signature"] = Convert.ToBase64String(signature);
        return headers;
    }

    /// <summary>
    /// Standard Base64 with the padding removed and '+' and '/' swapped for '-' and '_'; for
    /// example, bytes 0xFB 0xFF turn "+/8=" into "-_8".
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static int ReadInt(JsonElement? doc, string name) =>
        doc is { ValueKind: JsonValueKind.Object } d && d.TryGetProperty(name, out var v) && v.TryGetInt32(out var n) ? n : 0;

    /// <summary>
    /// This throws InvalidOperationException when StorageUrl is blank. The trailing slash is
    /// trimmed because every appended path starts with '/'.
    /// </summary>
    private string StorageBase() =>
        string.IsNullOrWhiteSpace(Options.StorageUrl)
            ? throw new InvalidOperationException("StorageUrl 未配置。")
            : Options.StorageUrl.TrimEnd('/');

    /// <summary>官方与 staging 的 CDN 是独立主机；其它服务器地址下为 <c>{ApiBaseUrl}/cdn{n}</c>。</summary>
    private string CdnBase(int cdn)
    {
        var api = Options.ApiBaseUrl.TrimEnd('/');
        // Separate CDN hosts are used only when the API host ends with ".signal.org" and the
        // address parses as absolute.
        if (Uri.TryCreate(api, UriKind.Absolute, out var uri) && uri.Host.EndsWith(".signal.org", StringComparison.OrdinalIgnoreCase))
        {
            // cdn 0 or less maps to the bare cdn host, and cdn 2 to the cdn2 host. The Staging
            // profile adds "-staging", as in cdn3-staging.
            var n = cdn <= 0 ? "" : cdn.ToString();
            return Options.Profile == SignalServerProfile.Staging ? $"https://cdn{n}-staging.signal.org" : $"https://cdn{n}.signal.org";
        }
        // Other servers serve the CDN under the API base, with negative numbers clamped: cdn -1
        // becomes {ApiBaseUrl}/cdn0.
        return $"{api}/cdn{Math.Max(cdn, 0)}";
    }

    private async Task<T> ChatAsync<T>(HttpMethod method, string path, object? body, string? authorization, CancellationToken ct,
        IReadOnlyDictionary<string, string>? headers = null)
    {
        // The status is dropped because any non-2xx reply has already thrown.
        var (_, text) = await SendChatAsync(method, path, body, authorization, headers, ct);
        // A blank body gives default, which is null for reference and nullable types. Invalid JSON
        // throws JsonException.
        return string.IsNullOrWhiteSpace(text) ? default! : JsonSerializer.Deserialize<T>(text, Json)!;
    }

    /// <summary>聊天服务的 JSON 请求；账号认证且有已认证 socket 时先走 socket，socket 不通再走 HTTP。</summary>
    private async Task<(int Status, string Body)> SendChatAsync(HttpMethod method, string path, object? body, string? authorization,
        IReadOnlyDictionary<string, string>? headers, CancellationToken ct)
    {
        // The body is serialized with its runtime type, so every property of the actual request
        // object is written. A null body sends no content on either path.
        var json = body is null ? null : JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), Json);
        // This takes one snapshot, so the socket decision and the send use the same transport even
        // if it is swapped concurrently.
        var transport = _authTransport;
        // The socket is tried only when a transport is set, no extra headers are present, an
        // account exists and the Authorization equals that account's header exactly.
        if (transport is not null && headers is null && authorization is not null && _account() is { } account
            && authorization == Basic($"{account.Aci}.{account.DeviceId}:{account.Password}"))
        {
            (int StatusCode, string Body) result;
            try
            {
                result = await transport.SendAsync(method.Method, path, json, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                result = (-1, "");
            }
            // A negative status from the transport is also treated as "socket unavailable", and
            // the request falls back to HTTP.
            if (result.StatusCode >= 0)
            {
                // A non-2xx status from the socket throws the same exception type as HTTP and is
                // not retried; a 409, for example, throws SignalApiException(409, body).
                if (result.StatusCode is < 200 or > 299)
                    throw new SignalApiException(result.StatusCode, result.Body);
                return result;
            }
        }

        HttpContent? content = null;
        if (json is not null)
        {
            content = new ByteArrayContent(json);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        // The HTTP fallback sends the same serialized bytes, under ApiBaseUrl with its trailing
        // slash trimmed.
        using var resp = await SendAsync(method, Options.ApiBaseUrl.TrimEnd('/') + path, content, authorization, headers, ct);
        // The body is read fully before the response is disposed.
        return ((int)resp.StatusCode, await resp.Content.ReadAsStringAsync(ct));
    }

    private async Task<byte[]> ProtoAsync(HttpMethod method, string url, byte[]? body, string authorization, CancellationToken ct)
    {
        HttpContent? content = null;
        if (body is not null)
        {
            content = new ByteArrayContent(body);
            // Storage and group bodies are raw protobuf, labelled application/x-protobuf; a null
            // body sends no content.
            content.Headers.ContentType = new MediaTypeHeaderValue("application/x-protobuf");
        }
        using var resp = await SendAsync(method, url, content, authorization, null, ct);
        // The raw bytes are returned, and the caller picks the message type to parse them with.
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>发请求；非 2xx 时读出正文并抛 <see cref="SignalApiException"/>。</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, HttpContent? content, string? authorization,
        IReadOnlyDictionary<string, string>? headers, CancellationToken ct)
    {
        // Disposing the request also disposes the content it carries. The returned response
        // belongs to the caller.
        using var request = new HttpRequestMessage(method, url) { Content = content };
        if (authorization is not null)
            request.Headers.TryAddWithoutValidation("Authorization", authorization);
        if (headers is not null)
        {
            foreach (var (name, value) in headers)
            {
                // A header the request rejects, which is a content header, is placed on the
                // content instead; with no content, it is dropped.
                if (!request.Headers.TryAddWithoutValidation(name, value))
                    content?.Headers.TryAddWithoutValidation(name, value);
            }
        }

        // The default completion option buffers the whole body, so the 90-second timeout covers
        // reading it too.
        var resp = await _http.SendAsync(request, ct);
        if (resp.IsSuccessStatusCode) return resp;
        // The error body is read before disposing, so the exception can carry it.
        var text = await resp.Content.ReadAsStringAsync(ct);
        var code = (int)resp.StatusCode;
        resp.Dispose();
        // Callers look at StatusCode to pick out expected answers, such as 404 for a missing
        // manifest or 409 for a version conflict.
        throw new SignalApiException(code, text);
    }
}
