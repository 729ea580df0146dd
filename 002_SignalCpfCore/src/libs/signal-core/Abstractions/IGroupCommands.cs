/*
 * Declares the asynchronous group operations: reading details, editing the title, description and
 * access flags, managing members and admin rights, invite links, termination and a member label.
 * All but the two invite-link URL calls take a conversationId string first, and every method ends
 * with an optional CancellationToken.
 */
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Abstractions;

public interface IGroupCommands
{
    Task<GroupDetails> GetGroupDetailsAsync(string conversationId, CancellationToken cancellationToken = default);

    Task UpdateGroupTitleAsync(string conversationId, string title, CancellationToken cancellationToken = default);

    Task UpdateGroupDescriptionAsync(string conversationId, string description, CancellationToken cancellationToken = default);

    /// <summary>
    /// Both access flags are set together in one call, so changing one means passing the current
    /// value of the other.
    /// </summary>
    Task SetGroupAccessAsync(string conversationId, bool attributesAdminsOnly, bool addMembersAdminsOnly, CancellationToken cancellationToken = default);

    /// <summary>
    /// Members are added as a list but removed one at a time by RemoveGroupMemberAsync.
    /// </summary>
    Task AddGroupMembersAsync(string conversationId, IReadOnlyList<string> memberServiceIds, CancellationToken cancellationToken = default);

    Task RemoveGroupMemberAsync(string conversationId, string memberServiceId, CancellationToken cancellationToken = default);

    Task SetGroupMemberAdminAsync(string conversationId, string memberServiceId, bool isAdmin, CancellationToken cancellationToken = default);

    Task SetGroupInviteLinkAsync(string conversationId, bool enabled, bool requireAdminApproval, CancellationToken cancellationToken = default);

    Task ResetGroupInviteLinkAsync(string conversationId, CancellationToken cancellationToken = default);

    Task<GroupJoinPreview> PreviewGroupInviteLinkAsync(string url, CancellationToken cancellationToken = default);

    Task<Conversation> JoinGroupInviteLinkAsync(string url, CancellationToken cancellationToken = default);

    Task TerminateGroupAsync(string conversationId, CancellationToken cancellationToken = default);

    Task SetGroupMemberLabelAsync(string conversationId, string label, CancellationToken cancellationToken = default);
}
