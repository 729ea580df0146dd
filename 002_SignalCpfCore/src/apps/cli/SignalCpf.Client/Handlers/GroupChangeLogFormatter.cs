/*
 * Turns a group change into a one-line summary of who did what. Summarize parses the change's
 * Actions bytes and decrypts the source user id with the group secret to name the actor. It then
 * picks one phrase for the change. An empty actions payload, a blank phrase or any exception
 * yields the same generic update text.
 */
using Google.Protobuf;
using Belvevio;
using SignalCpf.LibSignal.Native;
using SignalCpf.Storage;
using ContactRecord = SignalCpf.Storage.ContactRecord;

namespace SignalCpf.Client.Handlers;

/// <summary>Decrypt group_change blobs into single-line log text.</summary>
internal static class GroupChangeLogFormatter
{
    public static string Summarize(byte[] secret, GroupChange change, IReadOnlyList<ContactRecord> contacts, string? selfAci)
    {
        try
        {
            if (change.Actions.Length == 0)
            {
                return "群资料有更新";
            }

            GroupChange.Types.Actions actions = GroupChange.Types.Actions.Parser.ParseFrom(change.Actions);
            string who = ResolveName(secret, actions.SourceUserId, contacts, selfAci);
            string what = Describe(actions);
            return string.IsNullOrWhiteSpace(what) ? "群资料有更新" : who + what;
        }
        catch
        {
            return "群资料有更新";
        }
    }

    /// <summary>
    /// Only the first category that matches is reported, checked in this order, so a change that
    /// both adds members and renames the group reads as adding members. Anything unmatched gets a
    /// generic phrase, so this never returns blank.
    /// </summary>
    private static string Describe(GroupChange.Types.Actions actions)
    {
        if (Has(actions, GroupChange.Types.Actions.TerminateGroupFieldNumber)) return "结束了群组";
        if (actions.AddMembers.Count > 0) return "添加了成员";
        if (actions.DeleteMembers.Count > 0) return "移除了成员";
        if (actions.ModifyMemberRoles.Count > 0) return "更改了管理员";
        if (actions.ModifyMemberLabels.Count > 0) return "更改了成员标签";
        if (Has(actions, GroupChange.Types.Actions.ModifyTitleFieldNumber)) return "更改了群名";
        if (Has(actions, GroupChange.Types.Actions.ModifyDescriptionFieldNumber)) return "更改了描述";
        if (Has(actions, GroupChange.Types.Actions.ModifyInviteLinkPasswordFieldNumber) || Has(actions, GroupChange.Types.Actions.ModifyAddFromInviteLinkAccessFieldNumber)) return "更改了邀请链接";
        if (Has(actions, GroupChange.Types.Actions.ModifyAttributesAccessFieldNumber) || Has(actions, GroupChange.Types.Actions.ModifyMemberAccessFieldNumber)) return "更改了权限";
        if (actions.AddMembersPendingAdminApproval.Count > 0) return "申请加入群组";
        if (actions.PromoteMembersPendingAdminApproval.Count > 0) return "批准了入群申请";
        return "更新了群组";
    }

    /// <summary>
    /// Presence is checked through the protobuf descriptor by field number; a number missing from
    /// the descriptor counts as absent.
    /// </summary>
    private static bool Has(IMessage message, int fieldNumber) =>
        message.Descriptor.FindFieldByNumber(fieldNumber)?.Accessor.HasValue(message) == true;

    private static string ResolveName(byte[] secret, ByteString sourceUserId, IReadOnlyList<ContactRecord> contacts, string? selfAci)
    {
        // Source ids that are not exactly 65 bytes, or that fail to decrypt, get the anonymous
        // label.
        if (sourceUserId.Length != 65)
        {
            return "有人";
        }

        string? aci = GroupV2Native.TryDecryptServiceId(secret, sourceUserId.Span);
        if (string.IsNullOrWhiteSpace(aci))
        {
            return "有人";
        }

        ContactRecord? contact = contacts.FirstOrDefault(x =>
            string.Equals(x.ServiceId, aci, StringComparison.OrdinalIgnoreCase));
        // The caller's own ACI gets the "you" label, followed by a username tag when ForListRow
        // returns one.
        if (string.Equals(aci, selfAci, StringComparison.OrdinalIgnoreCase))
        {
            string? selfTag = SignalCpf.Core.Util.ConversationUsername.ForListRow(contact?.Username, "你");
            return selfTag == null ? "你" : $"你 {selfTag}";
        }

        // Other actors are labelled by display name, then by number, then by the anonymous label,
        // with the same optional tag appended.
        string? raw = contact?.DisplayName;
        if (string.IsNullOrWhiteSpace(raw)) raw = contact?.Number;
        string displayName = string.IsNullOrWhiteSpace(raw) ? "有人" : raw;
        string? tag = SignalCpf.Core.Util.ConversationUsername.ForListRow(contact?.Username, displayName);
        return tag == null ? displayName : $"{displayName} {tag}";
    }
}
