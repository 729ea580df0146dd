/*
 * Decides whether sending a story must be held back until the user has chosen who can view My
 * Story, and turns distribution-list settings into a privacy mode and a label. `ShouldGateSend`
 * holds a send only when privacy has not yet been set and the target resolves to My Story.
 */
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Util;

/// <summary>Story 隐私门禁（仅门禁 + tooltip）。</summary>
public static class StoryPrivacyWire
{
    public const string ChooseWhoCanView = "选择谁可以看";
    public const string GateMessage = "请先选择谁可以看 My Story";

    public static bool NeedsFirstPost(bool hasSetMyStoriesPrivacy) => !hasSetMyStoriesPrivacy;

    /// <summary>
    /// A group target is never a My Story send. A blank list id counts as My Story, and so does an
    /// id that `StorySend` recognizes.
    /// </summary>
    public static bool IsMyStorySend(string? groupConversationId, string? distributionListId)
    {
        if (!string.IsNullOrWhiteSpace(groupConversationId))
        {
            return false;
        }

        // 空=My Story
        return string.IsNullOrWhiteSpace(distributionListId) || StorySend.IsMyStoryId(distributionListId);
    }

    /// <summary>
    /// For example, with privacy not set, no group and a blank list id, the send is held back. The
    /// same send to a group goes through.
    /// </summary>
    public static bool ShouldGateSend(
        bool hasSetMyStoriesPrivacy,
        string? groupConversationId,
        string? distributionListId) =>
        NeedsFirstPost(hasSetMyStoriesPrivacy) && IsMyStorySend(groupConversationId, distributionListId);

    /// <summary>黑名单 + 0 人 = allConnections</summary>
    public static StoryPrivacyMode Mode(bool isBlockList, int memberCount)
    {
        // An allow list always gives `OnlyShareWith`, whatever its size. A block list with zero or
        // fewer members gives `AllConnections`, and otherwise `HideFrom`.
        if (!isBlockList)
        {
            return StoryPrivacyMode.OnlyShareWith;
        }

        return memberCount <= 0 ? StoryPrivacyMode.AllConnections : StoryPrivacyMode.HideFrom;
    }

    /// <summary>
    /// Mode values outside the three handled cases get an empty label.
    /// </summary>
    public static string Label(StoryPrivacyMode mode) => mode switch
    {
        StoryPrivacyMode.AllConnections => "所有 Signal 联系人",
        StoryPrivacyMode.HideFrom => "除这些人外",
        StoryPrivacyMode.OnlyShareWith => "仅分享给这些人",
        _ => ""
    };

    public static string Label(bool isBlockList, int memberCount) => Label(Mode(isBlockList, memberCount));
}
