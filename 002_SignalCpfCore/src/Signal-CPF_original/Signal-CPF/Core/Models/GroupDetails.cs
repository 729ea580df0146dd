/*
 * Immutable group snapshot records: the details bundle the member list, admin restrictions and
 * invite-link state.
 */
namespace SignalCpf.Core.Models;

public sealed record GroupMemberInfo(
    string ServiceId,
    string DisplayName,
    bool IsAdministrator,
    bool IsSelf,
    string? Label = null,
    string? Username = null);

/// <summary>
/// Invite-link fields default to disabled with no URL, and RecentChanges defaults to null rather
/// than an empty list.
/// </summary>
public sealed record GroupDetails(
    string ConversationId,
    string? Title,
    string? Description,
    bool SelfIsAdministrator,
    bool AttributesRestrictedToAdmins,
    bool AddMembersRestrictedToAdmins,
    IReadOnlyList<GroupMemberInfo> Members,
    bool InviteLinkEnabled = false,
    bool InviteLinkRequiresAdminApproval = false,
    string? InviteLinkUrl = null,
    bool IsTerminated = false,
    IReadOnlyList<GroupChangeLogEntry>? RecentChanges = null,
    string? SelfMemberLabel = null);
