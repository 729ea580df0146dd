// 替身（stand-in）：Signal 的群组服务（groups v2，存储服务的地址）与群认证凭证。服务器看不懂群的内容，只见密文；
// 用 signal_ffi 替身的约定（stubs/libsignal/signal_ffi.c 顶部）核对客户端出示的东西：
//   GET /v1/certificate/auth/group?redemptionStartSeconds&redemptionEndSeconds（账号认证）：每天一条群认证回应(75)
//     与通话链接认证回应(58)。
//   群认证头 Basic base64(hex(public97):hex(presentation237))：presentation 里的 mac 由 K_srv 对 aci|pni|时间重算、
//     末尾的 HMAC 覆盖公开参数；调用者在群里的身份是其中的 aci 密文（确定性的 UuidCiphertext，和成员的 user_id 逐字节比）。
//   成员的 ProfileKey presentation(317)：同样核对 mac、到期时间与末尾的 HMAC；存成 user_id = uid 密文、profileKey = pk 密文。
//   PUT /v1/groups/（建群，版本 0，建群者须是管理员成员）、GET /v1/groups/（成员取快照）、
//   PATCH /v1/groups/[?inviteLinkPassword=]（版本须是当前 +1，否则 409；按访问控制核权限，非成员只能凭邀请链接密码加入或申请）、
//   GET /v1/groups/logs/{from}（from 起每个版本的变更与其后状态）、GET /v1/groups/join/{password}（GroupJoinInfo）、
//   GET /v1/groups/token（成员的外部凭据 token = 不透明成员号:群号:到期:HMAC(K_srv,"GroupExternalCredential"|…)）。
//   GET /v1/groups/avatar/form（成员取群头像的上传表单 AvatarUploadAttributes：key = groups/<群号 hex>/<随机>，
//     signature = HMAC(K_srv,"GroupAvatarUpload"|key)；密文由 ProfileRoutes 的 POST /cdn0/ 收下，签名对得上才收）。
//   每个群存成 <store>/groups/<群号 hex>.pb：一个 GroupChanges，每个版本一条（变更 + 变更后的群状态）。
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Belvevio;
using Google.Protobuf;
using SignalCpf.Net.Http;
using static Belvevio.GroupChange.Types.Actions.Types;
using Access = Belvevio.AccessControl.Types.AccessRequired;

namespace SignalServer;

public static class GroupRoutes
{
    private const string ProtobufContentType = "application/x-protobuf";

    public static void Map(WebApplication app, SignalStore store)
    {
        Directory.CreateDirectory(Path.Combine(store.Dir, "groups"));

        app.MapGet("/v1/certificate/auth/group", (HttpRequest http, ulong redemptionStartSeconds, ulong redemptionEndSeconds) =>
        {
            lock (store.Gate)
            {
                if (Auth.Device(store, http) is not (var account, _)) return Results.Unauthorized();
                var today = (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 86400 * 86400;
                if (redemptionStartSeconds % 86400 != 0 || redemptionEndSeconds < redemptionStartSeconds
                    || redemptionStartSeconds + 86400 < today || redemptionEndSeconds > today + 8 * 86400)
                    return Results.BadRequest();
                var key = StandInCrypto.ServerKey();
                var aci = StandInCrypto.ServiceIdBytes(account.Aci, false);
                var pni = StandInCrypto.ServiceIdBytes(account.Pni, true);
                var response = new GroupAuthCredentialResponse();
                for (var day = redemptionStartSeconds; day <= redemptionEndSeconds; day += 86400)
                {
                    var time = U64(day);
                    // Signal's group service issues each day's credential as a zkgroup auth
                    // credential response, which the client can later present without revealing
                    // its ACI. This stub instead lays out, in the clear, a zero byte, the ACI and
                    // PNI bytes, the big-endian day in seconds and a MAC under the stub server
                    // key.
                    response.Credentials.Add(new GroupAuthCredentialItem
                    {
                        RedemptionTime = day,
                        Credential = Convert.ToBase64String([0, .. aci, .. pni, .. time, .. StandInCrypto.Mac(key, "AuthCredential", aci, pni, time)]),
                    });
                    // The call-link credential follows the same pattern: the ACI, the day and a
                    // MAC keyed by CallingRoutes.ServerKey. It takes the place of zkgroup's call
                    // link auth credential response.
                    response.CallLinkAuthCredentials.Add(new GroupAuthCredentialItem
                    {
                        RedemptionTime = day,
                        Credential = Convert.ToBase64String([0, .. aci, .. time, .. StandInCrypto.Mac(CallingRoutes.ServerKey(), "CallLinkAuthCredential", aci, time)]),
                    });
                }
                return Results.Json(response);
            }
        });

        app.MapPut("/v1/groups/", async (HttpRequest http) =>
        {
            if (Caller(http) is not var (pub, me)) return Results.Unauthorized();
            var group = Group.Parser.ParseFrom(await Body(http));
            lock (store.Gate)
            {
                if (File.Exists(PathOf(store, pub))) return Results.StatusCode(409);
                if (!group.PublicKey.Span.SequenceEqual(pub) || group.Version != 0) return Results.BadRequest();
                var members = new List<Member>();
                foreach (var m in group.Members)
                    if (Presented(m.Presentation, pub) is var (uid, pk))
                        members.Add(new Member { UserId = uid, ProfileKey = pk, Role = m.Role, JoinedAtVersion = 0 });
                    else return Results.StatusCode(403);
                if (!members.Any(m => m.UserId == me && m.Role == Member.Types.Role.Administrator)) return Results.StatusCode(403);
                group.Members.Clear();
                group.Members.AddRange(members);
                var log = new GroupChanges();
                log.GroupChanges_.Add(new GroupChanges.Types.GroupChangeState
                {
                    GroupChange = Signed(new GroupChange.Types.Actions { SourceUserId = me, Version = 0 }),
                    GroupState = group,
                });
                Save(store, pub, log);
                return Results.Ok();
            }
        });

        app.MapGet("/v1/groups/", (HttpRequest http) =>
        {
            if (Caller(http) is not var (pub, me)) return Results.Unauthorized();
            lock (store.Gate)
            {
                if (Load(store, pub) is not { } log) return Results.NotFound();
                var state = log.GroupChanges_[^1].GroupState;
                if (!state.Members.Any(m => m.UserId == me)) return Results.StatusCode(403);
                return Results.Bytes(new GroupResponse { Group = state }.ToByteArray(), ProtobufContentType);
            }
        });

        app.MapMethods("/v1/groups/", ["PATCH"], async (HttpRequest http, string? inviteLinkPassword) =>
        {
            if (Caller(http) is not var (pub, me)) return Results.Unauthorized();
            var actions = GroupChange.Types.Actions.Parser.ParseFrom(await Body(http));
            lock (store.Gate)
            {
                if (Load(store, pub) is not { } log) return Results.NotFound();
                var state = log.GroupChanges_[^1].GroupState.Clone();
                if (actions.Version != state.Version + 1) return Results.StatusCode(409);
                var password = inviteLinkPassword is null ? null : FromBase64Url(inviteLinkPassword);
                if (Apply(state, actions, me, pub, password) is { } refused) return refused;
                state.Version = actions.Version;
                actions.SourceUserId = me;
                var change = Signed(actions);
                log.GroupChanges_.Add(new GroupChanges.Types.GroupChangeState { GroupChange = change, GroupState = state });
                Save(store, pub, log);
                return Results.Bytes(new GroupChangeResponse { GroupChange = change }.ToByteArray(), ProtobufContentType);
            }
        });

        app.MapGet("/v1/groups/logs/{from}", (HttpRequest http, uint from) =>
        {
            if (Caller(http) is not var (pub, me)) return Results.Unauthorized();
            lock (store.Gate)
            {
                if (Load(store, pub) is not { } log) return Results.NotFound();
                if (!log.GroupChanges_[^1].GroupState.Members.Any(m => m.UserId == me)) return Results.StatusCode(403);
                var page = new GroupChanges();
                // All versions from from onward come back in one reply. Signal's group service
                // pages long histories and marks the returned range with a Content-Range header.
                page.GroupChanges_.AddRange(log.GroupChanges_.Where(e => e.GroupState.Version >= from));
                return Results.Bytes(page.ToByteArray(), ProtobufContentType);
            }
        });

        app.MapGet("/v1/groups/join/{password}", (HttpRequest http, string password) =>
        {
            if (Caller(http) is not var (pub, me)) return Results.Unauthorized();
            lock (store.Gate)
            {
                if (Load(store, pub) is not { } log) return Results.NotFound();
                var state = log.GroupChanges_[^1].GroupState;
                var access = state.AccessControl?.AddFromInviteLink ?? Access.Unsatisfiable;
                if (state.InviteLinkPassword.IsEmpty || !state.InviteLinkPassword.Span.SequenceEqual(FromBase64Url(password))
                    || access is not (Access.Any or Access.Administrator))
                    return Results.StatusCode(403);
                return Results.Bytes(new GroupJoinInfo
                {
                    PublicKey = state.PublicKey,
                    Title = state.Title,
                    Description = state.Description,
                    Avatar = state.AvatarUrl,
                    MemberCount = (uint)state.Members.Count,
                    AddFromInviteLink = access,
                    Version = state.Version,
                    PendingAdminApproval = state.MembersPendingAdminApproval.Any(m => m.UserId == me),
                }.ToByteArray(), ProtobufContentType);
            }
        });

        app.MapGet("/v1/groups/avatar/form", (HttpRequest http) =>
        {
            if (Caller(http) is not var (pub, me)) return Results.Unauthorized();
            lock (store.Gate)
            {
                if (Load(store, pub) is not { } log) return Results.NotFound();
                if (!log.GroupChanges_[^1].GroupState.Members.Any(m => m.UserId == me)) return Results.StatusCode(403);
                var key = "groups/" + Convert.ToHexString(pub, 1, 32).ToLowerInvariant() + "/" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                var date = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'");
                // A real S3 upload form carries a base64 JSON policy document and an AWS Signature
                // V4 over it. Here Policy is only the base64 of the key, and Signature is the HMAC
                // from AvatarSignature.
                return Results.Bytes(new AvatarUploadAttributes
                {
                    Key = key,
                    Credential = "stand-in/" + date[..8] + "/groups/aws4_request",
                    Acl = "private",
                    Algorithm = "AWS4-HMAC-SHA256",
                    Date = date,
                    Policy = Convert.ToBase64String(Encoding.UTF8.GetBytes(key)),
                    Signature = AvatarSignature(key),
                }.ToByteArray(), ProtobufContentType);
            }
        });

        app.MapGet("/v1/groups/token", (HttpRequest http) =>
        {
            if (Caller(http) is not var (pub, me)) return Results.Unauthorized();
            lock (store.Gate)
            {
                if (Load(store, pub) is not { } log) return Results.NotFound();
                if (!log.GroupChanges_[^1].GroupState.Members.Any(m => m.UserId == me)) return Results.StatusCode(403);
                var key = StandInCrypto.ServerKey();
                var gid = pub[1..33];
                var opaque = Convert.ToHexString(StandInCrypto.Mac(key, "GroupMember", gid, me.ToByteArray())[..16]).ToLowerInvariant();
                var exp = (ulong)DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds();
                var body = $"{opaque}:{Convert.ToHexString(gid).ToLowerInvariant()}:{exp}";
                var mac = Convert.ToHexString(StandInCrypto.Mac(key, "GroupExternalCredential", Encoding.ASCII.GetBytes(body))).ToLowerInvariant();
                return Results.Bytes(new ExternalGroupCredential { Token = body + ":" + mac }.ToByteArray(), ProtobufContentType);
            }
        });
    }

    /// <summary>群头像上传表单的签名：POST /cdn0/ 凭它认出群组服务发出的 key。</summary>
    public static string AvatarSignature(string key) =>
        Convert.ToHexString(StandInCrypto.Mac(StandInCrypto.ServerKey(), "GroupAvatarUpload", Encoding.UTF8.GetBytes(key))).ToLowerInvariant();

    /// <summary>按权限把一组变更做到 state 上；不许时返回拒绝的结果。</summary>
    private static IResult? Apply(Group state, GroupChange.Types.Actions a, ByteString me, byte[] pub, byte[]? password)
    {
        var self = state.Members.FirstOrDefault(m => m.UserId == me);
        var admin = self?.Role == Member.Types.Role.Administrator;
        var access = state.AccessControl ??= new AccessControl { Attributes = Access.Member, Members = Access.Member, AddFromInviteLink = Access.Unsatisfiable };
        var forbidden = Results.StatusCode(403);
        if (state.Terminated) return forbidden;
        bool May(Access required) => self is not null && (admin || required is Access.Member or Access.Any);
        var linkOk = password is { Length: > 0 } && !state.InviteLinkPassword.IsEmpty && state.InviteLinkPassword.Span.SequenceEqual(password);

        if (self is null)
        {
            // 非成员：只能凭邀请链接密码加入自己（无需审批时）或申请加入（要审批时），或撤回自己的申请
            var joins = a.AddMembers.Count == 1 && a.AddMembers[0].JoinFromInviteLink && linkOk && access.AddFromInviteLink == Access.Any;
            var asks = a.AddMembersPendingAdminApproval.Count == 1 && linkOk && access.AddFromInviteLink == Access.Administrator;
            var withdraws = a.DeleteMembersPendingAdminApproval.Count == 1 && a.DeleteMembersPendingAdminApproval[0].DeletedUserId == me;
            if (!(joins || asks || withdraws) || a.AddMembers.Count + a.AddMembersPendingAdminApproval.Count + a.DeleteMembersPendingAdminApproval.Count != 1
                || a.ModifyTitle is not null || a.ModifyDescription is not null || a.DeleteMembers.Count > 0 || a.ModifyMemberRoles.Count > 0
                || a.ModifyInviteLinkPassword is not null || a.ModifyAddFromInviteLinkAccess is not null || a.ModifyAttributesAccess is not null
                || a.ModifyMemberAccess is not null || a.PromoteMembersPendingAdminApproval.Count > 0 || a.TerminateGroup is not null)
                return forbidden;
        }
        else
        {
            var attributes = a.ModifyTitle is not null || a.ModifyDescription is not null || a.ModifyAvatar is not null || a.ModifyDisappearingMessageTimer is not null;
            var adminOnly = a.ModifyMemberRoles.Count > 0 || a.ModifyAttributesAccess is not null || a.ModifyMemberAccess is not null
                || a.ModifyAddFromInviteLinkAccess is not null || a.ModifyInviteLinkPassword is not null || a.PromoteMembersPendingAdminApproval.Count > 0
                || a.DeleteMembers.Any(d => d.DeletedUserId != me) || a.DeleteMembersPendingAdminApproval.Count > 0 || a.TerminateGroup is not null
                || a.ModifyAnnouncementsOnly is not null;
            if ((attributes && !May(access.Attributes)) || (a.AddMembers.Count > 0 && !May(access.Members)) || (adminOnly && !admin)
                || a.ModifyMemberLabels.Any(l => l.UserId != me))
                return forbidden;
        }

        foreach (var add in a.AddMembers)
        {
            if (Presented(add.Added.Presentation, pub) is not var (uid, pk)) return forbidden;
            if (self is null && uid != me) return forbidden;
            if (state.Members.Any(m => m.UserId == uid)) return Results.BadRequest();
            if (state.MembersPendingAdminApproval.FirstOrDefault(m => m.UserId == uid) is { } approved)
                state.MembersPendingAdminApproval.Remove(approved);
            state.Members.Add(new Member { UserId = uid, ProfileKey = pk, Role = Member.Types.Role.Default, JoinedAtVersion = a.Version });
            add.Added = new Member { UserId = uid, ProfileKey = pk, Role = Member.Types.Role.Default, JoinedAtVersion = a.Version };
        }
        foreach (var ask in a.AddMembersPendingAdminApproval)
        {
            if (Presented(ask.Added.Presentation, pub) is not var (uid, pk) || uid != me) return forbidden;
            if (!state.MembersPendingAdminApproval.Any(m => m.UserId == uid))
                state.MembersPendingAdminApproval.Add(new MemberPendingAdminApproval { UserId = uid, ProfileKey = pk, Timestamp = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
            ask.Added = new MemberPendingAdminApproval { UserId = uid, ProfileKey = pk };
        }
        foreach (var promote in a.PromoteMembersPendingAdminApproval)
        {
            if (state.MembersPendingAdminApproval.FirstOrDefault(m => m.UserId == promote.UserId) is not { } pending) return Results.BadRequest();
            state.MembersPendingAdminApproval.Remove(pending);
            state.Members.Add(new Member { UserId = pending.UserId, ProfileKey = pending.ProfileKey, Role = promote.Role == Member.Types.Role.Administrator ? promote.Role : Member.Types.Role.Default, JoinedAtVersion = a.Version });
        }
        foreach (var deny in a.DeleteMembersPendingAdminApproval)
            if (state.MembersPendingAdminApproval.FirstOrDefault(m => m.UserId == deny.DeletedUserId) is { } pending)
                state.MembersPendingAdminApproval.Remove(pending);
            else return Results.BadRequest();
        foreach (var delete in a.DeleteMembers)
            if (state.Members.FirstOrDefault(m => m.UserId == delete.DeletedUserId) is { } gone) state.Members.Remove(gone);
            else return Results.BadRequest();
        foreach (var role in a.ModifyMemberRoles)
            if (state.Members.FirstOrDefault(m => m.UserId == role.UserId) is { } member) member.Role = role.Role;
            else return Results.BadRequest();
        foreach (var label in a.ModifyMemberLabels)
        {
            var member = state.Members.First(m => m.UserId == label.UserId);
            member.LabelEmoji = label.LabelEmoji;
            member.LabelString = label.LabelString;
        }
        if (a.ModifyTitle is not null) state.Title = a.ModifyTitle.Title;
        if (a.ModifyDescription is not null) state.Description = a.ModifyDescription.Description;
        if (a.ModifyAvatar is not null) state.AvatarUrl = a.ModifyAvatar.Avatar;
        if (a.ModifyDisappearingMessageTimer is not null) state.DisappearingMessagesTimer = a.ModifyDisappearingMessageTimer.Timer;
        if (a.ModifyAttributesAccess is not null) access.Attributes = a.ModifyAttributesAccess.AttributesAccess;
        if (a.ModifyMemberAccess is not null) access.Members = a.ModifyMemberAccess.MembersAccess;
        if (a.ModifyAddFromInviteLinkAccess is not null) access.AddFromInviteLink = a.ModifyAddFromInviteLinkAccess.AddFromInviteLinkAccess;
        if (a.ModifyInviteLinkPassword is not null) state.InviteLinkPassword = a.ModifyInviteLinkPassword.InviteLinkPassword;
        if (a.ModifyAnnouncementsOnly is not null) state.AnnouncementsOnly = a.ModifyAnnouncementsOnly.AnnouncementsOnly;
        if (a.TerminateGroup is not null) state.Terminated = true;
        return null;
    }

    /// <summary>群认证头：(群公开参数, 调用者的 aci 密文)；对不上 K_srv 时为 null。</summary>
    private static (byte[] Public, ByteString Me)? Caller(HttpRequest http)
    {
        if (Auth.Basic(http.Headers.Authorization.ToString()) is not var (user, password)) return null;
        byte[] pub, p;
        try { (pub, p) = (Convert.FromHexString(user), Convert.FromHexString(password)); }
        catch (FormatException) { return null; }
        // Signal's service verifies a zero-knowledge auth credential presentation; the stub checks
        // plain bytes at fixed offsets instead. Bytes 1..18 and 18..35, with the time at 35..43,
        // feed the credential MAC stored at 43..75. The caller's ACI ciphertext is at 75..140, and
        // the last 32 bytes must MAC the credential MAC, bytes 75..205 and these public
        // parameters.
        if (pub.Length != 97 || pub[0] != 0 || p.Length != 237 || p[0] != 0) return null;
        var key = StandInCrypto.ServerKey();
        var time = BinaryPrimitives.ReadUInt64BigEndian(p.AsSpan(35));
        var now = (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (time > now + 86400 || time + 2 * 86400 < now) return null;
        var mac = p[43..75];
        if (!CryptographicOperations.FixedTimeEquals(mac, StandInCrypto.Mac(key, "AuthCredential", p[1..18], p[18..35], p[35..43]))
            || !CryptographicOperations.FixedTimeEquals(p[205..237], StandInCrypto.Mac(key, "AuthPresentation", mac, p[75..205], pub)))
            return null;
        return (pub, ByteString.CopyFrom(p, 75, 65));
    }

    /// <summary>成员的 ProfileKey presentation(317) → (uid 密文, pk 密文)；核对不过时为 null。</summary>
    private static (ByteString Uid, ByteString ProfileKey)? Presented(ByteString presentation, byte[] pub)
    {
        var p = presentation.ToByteArray();
        // Signal's service verifies a zkgroup profile key credential presentation; here the 317
        // bytes are read at fixed offsets. The expiry at 131..139 must lie in the future. The MAC
        // at 139..171 must match the stub key over 171..188, 188..285 and the expiry. The final 32
        // bytes must MAC that MAC, bytes 1..131 and the group's public parameters. The two 65-byte
        // ciphertexts starting at 1 and 66 are returned.
        if (p.Length != 317 || p[0] != 0) return null;
        var key = StandInCrypto.ServerKey();
        var mac = p[139..171];
        if (BinaryPrimitives.ReadUInt64BigEndian(p.AsSpan(131)) <= (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            || !CryptographicOperations.FixedTimeEquals(mac, StandInCrypto.Mac(key, "ExpiringProfileKeyCredential", p[171..188], p[188..285], p[131..139]))
            || !CryptographicOperations.FixedTimeEquals(p[285..317], StandInCrypto.Mac(key, "ProfileKeyPresentation", mac, p[1..131], pub)))
            return null;
        return (ByteString.CopyFrom(p, 1, 65), ByteString.CopyFrom(p, 66, 65));
    }

    /// <summary>
    /// Signal's group service signs the serialized actions with a zkgroup notary signature from its
    /// server secret parameters. This stub stores an HMAC under the stub server key instead, so
    /// only code holding that key can check it.
    /// </summary>
    private static GroupChange Signed(GroupChange.Types.Actions actions)
    {
        var bytes = actions.ToByteArray();
        return new GroupChange
        {
            Actions = ByteString.CopyFrom(bytes),
            ServerSignature = ByteString.CopyFrom(StandInCrypto.Mac(StandInCrypto.ServerKey(), "GroupChange", bytes)),
        };
    }

    private static async Task<byte[]> Body(HttpRequest http)
    {
        using var buffer = new MemoryStream();
        await http.Body.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    private static byte[] U64(ulong v)
    {
        var b = new byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(b, v);
        return b;
    }

    private static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        try { return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=')); }
        catch (FormatException) { return []; }
    }

    private static string PathOf(SignalStore store, byte[] pub) =>
        Path.Combine(store.Dir, "groups", Convert.ToHexString(pub, 1, 32).ToLowerInvariant() + ".pb");

    private static GroupChanges? Load(SignalStore store, byte[] pub) =>
        File.Exists(PathOf(store, pub)) ? GroupChanges.Parser.ParseFrom(File.ReadAllBytes(PathOf(store, pub))) : null;

    private static void Save(SignalStore store, byte[] pub, GroupChanges log)
    {
        var file = PathOf(store, pub);
        File.WriteAllBytes(file + ".tmp", log.ToByteArray());
        File.Move(file + ".tmp", file, true);
    }
}
