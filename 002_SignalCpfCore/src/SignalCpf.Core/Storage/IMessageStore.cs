/*
 * Asynchronous persistence contract for local client state: conversations and their flags,
 * messages, contacts, libsignal protocol records, groups, stickers, call history, call links and
 * stories. Protocol material (sessions, identities, pre-keys, sender keys, certificates) passes
 * through as raw byte arrays keyed by an address string or a uint key id. Every member returns a
 * Task and takes an optional CancellationToken that defaults to none. The interface itself imposes
 * no call order.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SignalCpf.Core.Models;

namespace SignalCpf.Storage;

/// <summary>
/// Implementations must supply every member. Callers depend only on this contract, so storage
/// details stay behind it.
/// </summary>
public interface IMessageStore
{
    /// <summary>
    /// Setup hook that takes no data of its own. Nothing in the contract forces callers to await it
    /// before other calls.
    /// </summary>
    Task InitializeAsync(CancellationToken ct = default);

    Task UpsertConversationAsync(Conversation conversation, CancellationToken ct = default);

    /// <summary>
    /// The limit defaults to 50, so callers wanting more conversations must pass a larger value.
    /// </summary>
    Task<IReadOnlyList<Conversation>> ListConversationsAsync(int limit = 50, CancellationToken ct = default);

    /// <summary>
    /// Takes the local account's service id, so the note-to-self thread can be created for that
    /// account.
    /// </summary>
    Task EnsureNoteToSelfAsync(string selfServiceId, CancellationToken ct = default);

    /// <summary>
    /// Returns ContactDirectoryEntry items, a type separate from the ContactRecord list returned by
    /// ListContactsAsync.
    /// </summary>
    Task<IReadOnlyList<ContactDirectoryEntry>> ListContactDirectoryAsync(CancellationToken ct = default);

    /// <summary>
    /// Removes the whole conversation, unlike ClearConversationMessagesAsync, which keeps the row.
    /// </summary>
    Task DeleteConversationAsync(string conversationId, CancellationToken ct = default);

    /// <summary>Delete all stored messages in a thread, keeping the conversation row.</summary>
    Task ClearConversationMessagesAsync(string conversationId, CancellationToken ct = default);

    Task SetConversationPinnedAsync(string conversationId, bool pinned, CancellationToken ct = default);

    /// <summary>Reorder pinned conversations.</summary>
    Task ReplacePinnedConversationsAsync(IReadOnlyList<string> conversationIdsInOrder, CancellationToken ct = default);

    /// <summary>
    /// Stores an explicit unread count. Compare SetConversationMarkedUnreadAsync, which stores a
    /// separate bool flag.
    /// </summary>
    Task SetConversationUnreadAsync(string conversationId, int unreadCount, CancellationToken ct = default);

    Task SetConversationMarkedUnreadAsync(string conversationId, bool markedUnread, CancellationToken ct = default);

    Task SetConversationDontNotifyMentionsAsync(string conversationId, bool enabled, CancellationToken ct = default);

    Task SetConversationHiddenAsync(string conversationId, bool hidden, CancellationToken ct = default);

    Task SetConversationHideStoryAsync(string conversationId, bool hideStory, CancellationToken ct = default);

    Task SetConversationArchivedAsync(string conversationId, bool archived, CancellationToken ct = default);

    /// <summary>
    /// Mute end is an absolute time in milliseconds, held in a long.
    /// </summary>
    Task SetConversationMutedUntilAsync(string conversationId, long mutedUntilMs, CancellationToken ct = default);

    Task SetConversationBlockedAsync(string conversationId, bool blocked, CancellationToken ct = default);

    Task SetConversationMessageRequestAsync(string conversationId, bool pending, CancellationToken ct = default);

    /// <summary>
    /// Adds a new message. Later changes go through UpdateMessageAsync or
    /// TryUpgradeMessageStatusAsync.
    /// </summary>
    Task AddMessageAsync(ChatMessage message, CancellationToken ct = default);

    /// <summary>Update a persisted message (e.g. after attachment download) so UI reloads from disk.</summary>
    Task UpdateMessageAsync(ChatMessage message, CancellationToken ct = default);

    /// <summary>
    /// The limit defaults to 50 messages for one conversation.
    /// </summary>
    Task<IReadOnlyList<ChatMessage>> GetMessagesAsync(string conversationId, int limit = 50, CancellationToken ct = default);

    Task<Conversation> GetConversationAsync(string conversationId, CancellationToken ct = default);

    Task SetConversationExpireTimerAsync(string conversationId, int expireTimerSeconds, CancellationToken ct = default);

    /// <summary>
    /// textStyles comes after the cancellation token and defaults to null. A caller passing styles
    /// must also supply ct, or name the argument.
    /// </summary>
    Task SetConversationDraftAsync(
        string conversationId,
        string draft,
        CancellationToken ct = default,
        IReadOnlyList<MessageTextStyle> textStyles = null);

    /// <summary>
    /// Searches within one conversation. SearchAllMessagesAsync below drops the conversation id to
    /// search everywhere. Both default to 50 results.
    /// </summary>
    Task<IReadOnlyList<ChatMessage>> SearchMessagesAsync(
        string conversationId,
        string query,
        int limit = 50,
        CancellationToken ct = default);

    Task<IReadOnlyList<ChatMessage>> SearchAllMessagesAsync(
        string query,
        int limit = 50,
        CancellationToken ct = default);

    /// <summary>
    /// Persists a byte-array token together with the phone numbers (E.164 strings) of the previous
    /// lookup. LoadCdsiLookupStateAsync returns both as a CdsiLookupState.
    /// </summary>
    Task SaveCdsiLookupStateAsync(
        byte[] token,
        IReadOnlyList<string> previousE164s,
        CancellationToken ct = default);

    Task<CdsiLookupState> LoadCdsiLookupStateAsync(CancellationToken ct = default);

    /// <summary>
    /// Saves the whole recents list in one call, and LoadGifRecentsAsync reads it back.
    /// </summary>
    Task SaveGifRecentsAsync(IReadOnlyList<GifSearchHit> hits, CancellationToken ct = default);

    Task<IReadOnlyList<GifSearchHit>> LoadGifRecentsAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns the deleted messages rather than a count, so callers learn exactly which messages
    /// went.
    /// </summary>
    Task<IReadOnlyList<ChatMessage>> DeleteExpiredMessagesAsync(CancellationToken ct = default);

    Task UpsertContactAsync(ContactRecord contact, CancellationToken ct = default);

    Task<IReadOnlyList<ContactRecord>> ListContactsAsync(CancellationToken ct = default);

    /// <summary>
    /// Session records are opaque bytes keyed by an address string. Load, delete and
    /// ListSessionDeviceIdsAsync use the same key.
    /// </summary>
    Task SaveSessionAsync(string address, byte[] record, CancellationToken ct = default);

    Task<byte[]> LoadSessionAsync(string address, CancellationToken ct = default);

    Task DeleteSessionAsync(string address, CancellationToken ct = default);

    /// <summary>Device ids with a stored session under libsignal addresses <c>serviceId.N</c>.</summary>
    Task<IReadOnlyList<int>> ListSessionDeviceIdsAsync(string serviceId, CancellationToken ct = default);

    Task PurgeManagedJsonSessionsAsync(CancellationToken ct = default);

    /// <summary>
    /// Identity keys are keyed by address like sessions. GetIdentityTrustAsync and
    /// MarkIdentityVerifiedAsync read and set trust for the same address.
    /// </summary>
    Task SaveIdentityAsync(string address, byte[] identityKey, CancellationToken ct = default);

    Task<byte[]> LoadIdentityAsync(string address, CancellationToken ct = default);

    Task<IdentityTrust> GetIdentityTrustAsync(string address, CancellationToken ct = default);

    Task MarkIdentityVerifiedAsync(string address, bool verified, CancellationToken ct = default);

    /// <summary>
    /// One-time pre-keys are keyed by a uint id, and RemovePreKeyAsync takes the same id.
    /// </summary>
    Task SavePreKeyAsync(uint keyId, byte[] record, CancellationToken ct = default);

    Task<byte[]> LoadPreKeyAsync(uint keyId, CancellationToken ct = default);

    Task RemovePreKeyAsync(uint keyId, CancellationToken ct = default);

    Task SaveSignedPreKeyAsync(uint keyId, byte[] record, CancellationToken ct = default);

    Task<byte[]> LoadSignedPreKeyAsync(uint keyId, CancellationToken ct = default);

    /// <summary>
    /// Kyber pre-keys use their own save, load and remove trio keyed by uint id, separate from the
    /// one-time pre-keys.
    /// </summary>
    Task SaveKyberPreKeyAsync(uint keyId, byte[] record, CancellationToken ct = default);

    Task<byte[]> LoadKyberPreKeyAsync(uint keyId, CancellationToken ct = default);

    Task RemoveKyberPreKeyAsync(uint keyId, CancellationToken ct = default);

    /// <summary>
    /// Returns an int, which callers can compare against a threshold to decide whether more
    /// pre-keys are needed.
    /// </summary>
    Task<int> CountPreKeysAsync(CancellationToken ct = default);

    Task ClearSessionsAsync(CancellationToken ct = default);

    /// <summary>
    /// Holds a single sender certificate with no key, so each save stands for the one value
    /// LoadSenderCertificateAsync returns.
    /// </summary>
    Task SaveSenderCertificateAsync(byte[] certificate, CancellationToken ct = default);

    Task<byte[]> LoadSenderCertificateAsync(CancellationToken ct = default);

    /// <summary>
    /// Attachment metadata is listed back per message id through ListAttachmentsAsync.
    /// </summary>
    Task SaveAttachmentMetaAsync(AttachmentRecord attachment, CancellationToken ct = default);

    Task<IReadOnlyList<AttachmentRecord>> ListAttachmentsAsync(string messageId, CancellationToken ct = default);

    /// <summary>
    /// Media listing is per conversation and returns AttachmentInfo, not AttachmentRecord. Its
    /// limit defaults to 80, unlike the 50 used elsewhere.
    /// </summary>
    Task<IReadOnlyList<AttachmentInfo>> ListConversationMediaAsync(
        string conversationId,
        int limit = 80,
        CancellationToken ct = default);

    /// <summary>
    /// Timestamp lookups return lists, because more than one message can share a sent time. The
    /// outgoing variant below searches across all conversations.
    /// </summary>
    Task<IReadOnlyList<ChatMessage>> FindMessagesByTimestampAsync(string conversationId, long sentAtMs, CancellationToken ct = default);

    Task<IReadOnlyList<ChatMessage>> FindOutgoingMessagesByTimestampAsync(long sentAtMs, CancellationToken ct = default);

    /// <summary>
    /// Returns a ChatMessage rather than a bool, so callers get the message back after the status
    /// change is attempted.
    /// </summary>
    Task<ChatMessage> TryUpgradeMessageStatusAsync(
        string messageId,
        MessageStatus status,
        CancellationToken ct = default);

    /// <summary>Load one persisted message (attachments, expiry, styles).</summary>
    Task<ChatMessage> GetMessageAsync(string messageId, CancellationToken ct = default);

    /// <summary>
    /// Returns the updated message after it is marked opened.
    /// </summary>
    Task<ChatMessage> MarkViewOnceOpenedAsync(string messageId, CancellationToken ct = default);

    /// <summary>
    /// View-once messages are found by sender service id plus sent time in milliseconds.
    /// </summary>
    Task<ChatMessage> FindViewOnceAsync(string senderServiceId, long sentAtMs, CancellationToken ct = default);

    Task<ContactRecord> GetContactAsync(string serviceId, CancellationToken ct = default);

    Task SetContactNicknameAsync(string serviceId, string nickname, CancellationToken ct = default);

    Task SetContactNoteAsync(string serviceId, string note, CancellationToken ct = default);

    Task SetContactUsernameAsync(string serviceId, string username, CancellationToken ct = default);

    /// <summary>
    /// Takes one emoji per author and message. RemoveReactionAsync needs only the message and
    /// author ids.
    /// </summary>
    Task UpsertReactionAsync(
        string messageId,
        string authorServiceId,
        string emoji,
        CancellationToken ct = default);

    Task RemoveReactionAsync(
        string messageId,
        string authorServiceId,
        CancellationToken ct = default);

    /// <summary>
    /// Both overloads replace the member list wholesale and record a uint revision.
    /// GetGroupRevisionAsync returns that revision.
    /// </summary>
    Task ReplaceGroupMembersAsync(
        string conversationId,
        IReadOnlyList<string> serviceIds,
        uint revision,
        CancellationToken ct = default);

    /// <summary>
    /// This overload carries GroupMemberRow details. ListGroupMembersDetailedAsync returns them,
    /// while ListGroupMembersAsync returns only ids.
    /// </summary>
    Task ReplaceGroupMembersAsync(
        string conversationId,
        IReadOnlyList<GroupMemberRow> members,
        uint revision,
        CancellationToken ct = default);

    Task<IReadOnlyList<string>> ListGroupMembersAsync(string conversationId, CancellationToken ct = default);

    Task<IReadOnlyList<GroupMemberRow>> ListGroupMembersDetailedAsync(string conversationId, CancellationToken ct = default);

    Task<uint> GetGroupRevisionAsync(string conversationId, CancellationToken ct = default);

    Task SetGroupDescriptionAsync(string conversationId, string description, CancellationToken ct = default);

    Task<string> GetGroupDescriptionAsync(string conversationId, CancellationToken ct = default);

    /// <summary>
    /// Access settings are stored as plain ints for attributes and members.
    /// </summary>
    Task SetGroupAccessControlAsync(
        string conversationId,
        int attributesAccess,
        int membersAccess,
        CancellationToken ct = default);

    /// <summary>
    /// The result is a nullable tuple, so callers must handle a null return as well as the two
    /// ints.
    /// </summary>
    Task<(int AttributesAccess, int MembersAccess)?> GetGroupAccessControlAsync(
        string conversationId,
        CancellationToken ct = default);

    /// <summary>
    /// The invite link state pairs a byte-array password with an int add-from-link setting.
    /// GetGroupInviteLinkStateAsync returns them as a nullable tuple.
    /// </summary>
    Task SetGroupInviteLinkStateAsync(
        string conversationId,
        byte[] password,
        int addFromInviteLink,
        CancellationToken ct = default);

    Task<(byte[] Password, int AddFromInviteLink)?> GetGroupInviteLinkStateAsync(
        string conversationId,
        CancellationToken ct = default);

    /// <summary>
    /// A terminated flag is stored per group, and GetGroupTerminatedAsync reads it back as a bool.
    /// </summary>
    Task SetGroupTerminatedAsync(string conversationId, bool terminated, CancellationToken ct = default);

    Task<bool> GetGroupTerminatedAsync(string conversationId, CancellationToken ct = default);

    /// <summary>
    /// Appends a batch of entries. ListGroupChangeLogAsync returns a conversation's log.
    /// </summary>
    Task AppendGroupChangeLogAsync(
        string conversationId,
        IReadOnlyList<GroupChangeLogEntry> entries,
        CancellationToken ct = default);

    Task<IReadOnlyList<GroupChangeLogEntry>> ListGroupChangeLogAsync(
        string conversationId,
        CancellationToken ct = default);

    /// <summary>
    /// Sender keys are keyed by address plus a byte-array distribution id. Both must match on load.
    /// </summary>
    Task SaveSenderKeyAsync(
        string address,
        byte[] distributionId,
        byte[] record,
        CancellationToken ct = default);

    Task<byte[]> LoadSenderKeyAsync(
        string address,
        byte[] distributionId,
        CancellationToken ct = default);

    /// <summary>
    /// Each group keeps one distribution id as bytes, saved with SaveGroupSendDistributionIdAsync.
    /// </summary>
    Task<byte[]> GetGroupSenderDistributionIdAsync(string conversationId, CancellationToken ct = default);

    Task SaveGroupSenderDistributionIdAsync(
        string conversationId,
        byte[] distributionId,
        CancellationToken ct = default);

    /// <summary>
    /// Tracks per group, member and distribution id whether the sender key was shared.
    /// MarkSenderKeySharedAsync sets that state, and this method reports it.
    /// </summary>
    Task<bool> HasSharedSenderKeyAsync(
        string conversationId,
        string serviceId,
        byte[] distributionId,
        CancellationToken ct = default);

    Task MarkSenderKeySharedAsync(
        string conversationId,
        string serviceId,
        byte[] distributionId,
        CancellationToken ct = default);

    /// <summary>
    /// Stores the endorsement response bytes with the member list, self included. The load returns
    /// both as a nullable tuple.
    /// </summary>
    Task SaveGroupSendEndorsementsAsync(
        string conversationId,
        byte[] response,
        IReadOnlyList<string> membersIncludingSelf,
        CancellationToken ct = default);

    Task<(byte[] Response, IReadOnlyList<string> Members)?> LoadGroupSendEndorsementsAsync(
        string conversationId,
        CancellationToken ct = default);

    Task UpsertStickerPackAsync(StickerPackRow pack, CancellationToken ct = default);

    Task SetStickerPackDeletedAsync(string packId, bool deleted, CancellationToken ct = default);

    /// <summary>
    /// Sets several pack positions in one call as (PackId, Position) pairs.
    /// </summary>
    Task SetStickerPackPositionsAsync(
        IReadOnlyList<(string PackId, int Position)> positions,
        CancellationToken ct = default);

    Task UpsertStickerFileAsync(StickerFileRow sticker, CancellationToken ct = default);

    Task<StickerPackRow> GetStickerPackAsync(string packId, CancellationToken ct = default);

    Task<IReadOnlyList<StickerPackRow>> ListStickerPacksAsync(CancellationToken ct = default);

    Task<IReadOnlyList<StickerFileRow>> ListStickerFilesAsync(
        string packId,
        CancellationToken ct = default);

    /// <summary>
    /// A sticker file is addressed by pack id plus an int sticker id.
    /// </summary>
    Task<StickerFileRow> GetStickerFileAsync(
        string packId,
        int stickerId,
        CancellationToken ct = default);

    /// <summary>
    /// Call history rows are keyed by (callId, conversationId). Get and delete take the same pair.
    /// </summary>
    Task UpsertCallHistoryAsync(CallHistoryItem item, CancellationToken ct = default);

    Task<CallHistoryItem> GetCallHistoryAsync(
        ulong callId,
        string conversationId,
        CancellationToken ct = default);

    Task<IReadOnlyList<CallHistoryItem>> ListCallHistoryAsync(
        int limit = 50,
        CancellationToken ct = default);

    Task DeleteCallHistoryAsync(
        ulong callId,
        string conversationId,
        CancellationToken ct = default);

    /// <summary>
    /// A timestamp in milliseconds and a call id together define the cutoff. The method returns an
    /// int.
    /// </summary>
    Task<int> ClearCallHistoryBeforeAsync(
        long timestampMs,
        ulong callId,
        CancellationToken ct = default);

    Task<int> MarkCallHistoryReadBeforeAsync(
        long timestampMs,
        ulong callId,
        CancellationToken ct = default);

    /// <summary>
    /// Takes several conversation ids and returns a single CallHistoryItem.
    /// </summary>
    Task<CallHistoryItem> GetLatestUnseenCallHistoryInConversationAsync(
        IReadOnlyList<string> conversationIds,
        CancellationToken ct = default);

    /// <summary>
    /// Combines the conversation filter with the same timestamp-and-call-id cutoff used by
    /// MarkCallHistoryReadBeforeAsync.
    /// </summary>
    Task<int> MarkCallHistoryReadInConversationBeforeAsync(
        IReadOnlyList<string> conversationIds,
        long timestampMs,
        ulong callId,
        CancellationToken ct = default);

    Task<int> DeleteExpiredCallHistoryAsync(CancellationToken ct = default);

    Task UpsertCallLinkAsync(CallLinkRow row, CancellationToken ct = default);

    Task<CallLinkRow> GetCallLinkByRoomIdAsync(string roomId, CancellationToken ct = default);

    /// <summary>
    /// Call links can be found by room id string or by root key bytes.
    /// </summary>
    Task<CallLinkRow> GetCallLinkByRootKeyAsync(byte[] rootKey, CancellationToken ct = default);

    Task<IReadOnlyList<CallLinkRow>> ListCallLinksAsync(CancellationToken ct = default);

    /// <summary>
    /// Stories are keyed by author service id plus timestamp in milliseconds. Viewer, send-state
    /// and reply methods use the same pair.
    /// </summary>
    Task UpsertStoryAsync(StoryItem item, CancellationToken ct = default);

    /// <summary>Load one story row by author + send timestamp.</summary>
    Task<StoryItem> GetStoryAsync(string authorServiceId, long timestampMs, CancellationToken ct = default);

    Task SetStoryLocalPathAsync(
        string authorServiceId,
        long timestampMs,
        string localPath,
        CancellationToken ct = default);

    /// <summary>
    /// Returns a bool instead of completing silently.
    /// </summary>
    Task<bool> MarkStoryViewedAsync(
        string authorServiceId,
        long timestampMs,
        CancellationToken ct = default);

    /// <summary>
    /// Expiry is an absolute time in milliseconds. DeleteExpiredStoriesAsync returns an int.
    /// </summary>
    Task SetStoryExpiresAtAsync(
        string authorServiceId,
        long timestampMs,
        long expiresAtMs,
        CancellationToken ct = default);

    Task<IReadOnlyList<StoryItem>> ListStoriesAsync(int limit = 50, CancellationToken ct = default);

    Task<int> DeleteExpiredStoriesAsync(CancellationToken ct = default);

    /// <summary>Remove a single story row.</summary>
    Task<bool> DeleteStoryAsync(
        string authorServiceId,
        long timestampMs,
        CancellationToken ct = default);

    /// <summary>
    /// Records one viewer with a view time in milliseconds for the story given by author and
    /// timestamp.
    /// </summary>
    Task UpsertStoryViewerAsync(
        string authorServiceId,
        long timestampMs,
        string viewerServiceId,
        long viewedAtMs,
        CancellationToken ct = default);

    Task<IReadOnlyList<StoryViewer>> ListStoryViewersAsync(
        string authorServiceId,
        long timestampMs,
        CancellationToken ct = default);

    /// <summary>
    /// Records a StorySendStatus per recipient with an update time in milliseconds.
    /// ListStorySendStatesAsync returns these per story.
    /// </summary>
    Task UpsertStorySendStateAsync(
        string authorServiceId,
        long timestampMs,
        string recipientServiceId,
        StorySendStatus status,
        long updatedAtMs,
        CancellationToken ct = default);

    Task<IReadOnlyList<StorySendState>> ListStorySendStatesAsync(
        string authorServiceId,
        long timestampMs,
        CancellationToken ct = default);

    /// <summary>
    /// Replies come back as ChatMessage items, with the limit defaulting to 50.
    /// </summary>
    Task<IReadOnlyList<ChatMessage>> ListStoryRepliesAsync(
        string authorServiceId,
        long timestampMs,
        int limit = 50,
        CancellationToken ct = default);

    /// <summary>
    /// Takes the local ACI and returns StoryReplyFlags in a dictionary keyed by string.
    /// </summary>
    Task<IReadOnlyDictionary<string, StoryReplyFlags>> ListStoryReplyFlagsAsync(
        string selfAci,
        CancellationToken ct = default);

    /// <summary>
    /// Distribution lists are addressed by a string id.
    /// </summary>
    Task UpsertStoryDistributionListAsync(StoryDistributionList list, CancellationToken ct = default);

    Task<StoryDistributionList> GetStoryDistributionListAsync(string id, CancellationToken ct = default);

    /// <summary>
    /// Returns every stored distribution list, with no limit parameter.
    /// </summary>
    Task<IReadOnlyList<StoryDistributionList>> ListStoryDistributionListsAsync(CancellationToken ct = default);
}
