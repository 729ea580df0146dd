/*
 * Turns locally stored conversations, contacts and messages into a flat list of backup frames. The
 * list starts with the account's own recipient, then for each exportable conversation a recipient
 * frame, a chat frame and that chat's items. Senders, reactors and quoted authors get contact
 * frames on demand, through one recipient counter and one ACI-to-id map that every helper shares
 * by reference. A contact frame is appended before any item that points at it. The frames are
 * returned with a separate BackupInfo header and a count of the chat items written.
 */
using SignalCpf.Core.Models;
using SignalCpf.Core.Util;
using SignalCpf.LibSignal.Native;
using SignalCpf.Protobuf.Backup;
using SignalCpf.Storage;
using Google.Protobuf;

namespace SignalCpf.LibSignal;

/// <summary>
/// Serialises local data into backup format v1 frames.
/// </summary>
public static class MessageBackupExporter
{
    /// <summary>
    /// Passed straight to the store, so conversations past the first 2000 returned are not exported
    /// at all.
    /// </summary>
    public const int ConversationLimit = 2000;
    /// <summary>
    /// Per-conversation cap on messages fetched, so a chat with more stored messages is exported
    /// only partially.
    /// </summary>
    public const int MessageLimit = 5000;

    /// <summary>
    /// Identity key bytes and the verified flag for one contact ACI, loaded once before the main
    /// loop and attached to contact recipients later.
    /// </summary>
    private readonly record struct ContactIdentity(byte[] Key, bool Verified);

    /// <summary>
    /// The attachments map is keyed by message id, and its locators become attachment pointers. A
    /// message with an empty body can still be exported when it has locators here.
    /// </summary>
    public static async Task<(BackupInfo Info, IReadOnlyList<Frame> Frames, int ExportedMessages)> ExportAsync(
        IMessageStore store,
        string localAci,
        byte[] mediaRootBackupKey,
        CancellationToken ct = default,
        IReadOnlyDictionary<string, IReadOnlyList<BackupExportAttachment>>? attachments = null)
    {
        // Checked before any store call, so a key of the wrong length fails fast. The key must be
        // exactly 32 bytes; 31 or 33 both throw.
        if (mediaRootBackupKey.Length != 32)
            throw new ArgumentException("MediaRootBackupKey must be 32 bytes.", nameof(mediaRootBackupKey));

        var conversations = await store.ListConversationsAsync(ConversationLimit, ct);
        var contactRows = await store.ListContactsAsync(ct);
        // Rows with a blank ServiceId are dropped. Duplicates that differ only in letter case
        // collapse to the first row, so lookups by ACI ignore case.
        var contacts = contactRows
            .Where(c => !string.IsNullOrWhiteSpace(c.ServiceId))
            .GroupBy(c => c.ServiceId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Identities are loaded only for one-to-one, non-self and non-PNI conversations.
        // ApplyContactIdentity silently skips any ACI absent from this map.
        var identities = await LoadContactIdentitiesAsync(store, conversations, localAci, ct);
        var frames = new List<Frame>();

        // Recipient ids start at 1 because helpers use 0 to mean an author that could not be
        // resolved. Self always takes id 1, and the counter then stands at 2.
        ulong nextRecipient = 1;
        ulong selfId = nextRecipient++;
        frames.Add(new Frame
        {
            Recipient = new Recipient
            {
                Id = selfId,
                Self = new Self()
            }
        });
        // Seeded with the local ACI so that self lookups resolve to id 1. TryEnsureContact also
        // returns this entry instead of creating a second recipient for the account.
        var recipientByAci = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase)
        {
            [localAci] = selfId
        };

        // Chat ids use their own counter and grow only after a chat recipient was created, so
        // skipped conversations leave no gaps in chat ids.
        ulong nextChat = 1;
        var exported = 0;
        foreach (var conv in conversations)
        {
            ct.ThrowIfCancellationRequested();

            // Fetch group attributes so the group is rebuilt with its
            // title / description / access control / members.
            string? groupDescription = null;
            IReadOnlyList<GroupMemberRow>? groupMembers = null;
            uint groupRevision = 0;
            (int Attributes, int Members)? groupAccess = null;
            // Group details are read before the recipient is built. This still happens for a group
            // whose master key later fails to parse and is skipped.
            if (conv.IsGroup || GroupV2Native.IsGroupConversationId(conv.Id))
            {
                groupDescription = await store.GetGroupDescriptionAsync(conv.Id, ct);
                groupMembers = await store.ListGroupMembersDetailedAsync(conv.Id, ct);
                groupRevision = await store.GetGroupRevisionAsync(conv.Id, ct);
                groupAccess = await store.GetGroupAccessControlAsync(conv.Id, ct);
            }

            // On false the whole conversation is skipped, with no chat frame and none of its
            // messages. Contact frames already added for it stay in the list.
            if (!TryAddChatRecipient(conv, localAci, contacts, identities, ref nextRecipient, recipientByAci, frames,
                    out var recipientId, groupDescription, groupMembers, groupRevision, groupAccess))
            {
                continue;
            }

            var chatId = nextChat++;
            var chat = new Chat
            {
                Id = chatId,
                RecipientId = recipientId,
                Archived = conv.IsArchived,
                MarkedUnread = conv.IsMarkedUnread
            };
            // A pinned chat with PinOrder 0 or below is given order 1, so a pin is never lost
            // because its stored order was zero.
            if (conv.IsPinned)
                chat.PinnedOrder = (uint)Math.Max(1, conv.PinOrder);
            // Seconds are converted to milliseconds, for example 3600 s becomes 3,600,000 ms. A
            // timer of zero or below leaves the field unset.
            if (conv.ExpireTimerSeconds > 0)
                chat.ExpirationTimerMs = (ulong)conv.ExpireTimerSeconds * 1000UL;
            if (conv.MutedUntilMs > 0)
                chat.MuteUntilMs = (ulong)conv.MutedUntilMs;

            frames.Add(new Frame { Chat = chat });
            // Messages are fetched only after the chat frame is appended, so every chat item
            // follows the chat it belongs to.
            var msgs = await store.GetMessagesAsync(conv.Id, MessageLimit, ct);
            foreach (var msg in msgs)
            {
                // Polls / view-once are not exported; skip them instead of
                // emitting wrong data.
                if (msg.Poll != null || msg.IsViewOnce)
                    continue;

                // Outgoing messages are authored by self. For incoming ones the sender must
                // resolve to a contact, or the message is skipped and not counted.
                ulong author;
                if (msg.IsOutgoing)
                {
                    author = selfId;
                }
                else if (!TryEnsureContact(msg.SenderServiceId, contacts, ref nextRecipient, recipientByAci, frames, out author))
                {
                    continue;
                }

                // A deleted message keeps only its base fields plus the remote-deleted marker.
                // Body, quote and reactions are dropped, and it still counts as exported.
                if (msg.IsDeleted)
                {
                    frames.Add(new Frame
                    {
                        ChatItem = BaseItem(chatId, author, msg, deleted: true)
                    });
                    exported++;
                    continue;
                }

                // A shared-contact message carries its reactions and edit revision. Attachments,
                // quote and link preview are not added to it.
                if (msg.SharedContact != null)
                {
                    var item = BaseItem(chatId, author, msg, deleted: false);
                    var contactMessage = new ContactMessage
                    {
                        Contact = ToContactAttachment(msg.SharedContact)
                    };
                    AddReactions(contactMessage.Reactions, msg.Reactions, localAci, contacts, ref nextRecipient, recipientByAci, frames);
                    item.ContactMessage = contactMessage;
                    AddEditedRevision(item, msg);
                    frames.Add(new Frame { ChatItem = item });
                    exported++;
                    continue;
                }

                // With no attachments map, or no entry for this message id, locators stays null.
                IReadOnlyList<BackupExportAttachment>? locators = null;
                attachments?.TryGetValue(msg.Id, out locators);
                var hasLocators = locators != null && locators.Count > 0;
                // A message with neither text nor attachment locators has nothing to show, so it
                // is skipped without being counted.
                if (string.IsNullOrEmpty(msg.Body) && !hasLocators)
                    continue;

                var dataItem = BaseItem(chatId, author, msg, deleted: false);
                var standard = new StandardMessage();
                if (!string.IsNullOrEmpty(msg.Body))
                    standard.Text = ToText(msg.Body, msg.Mentions, msg.TextStyles);
                // Resolving the quote author and the reactors can append contact frames, which
                // land before this item's frame because it is added later.
                var quote = ToQuote(msg.Quote, localAci, contacts, ref nextRecipient, recipientByAci, frames);
                if (quote != null) standard.Quote = quote;
                AddReactions(standard.Reactions, msg.Reactions, localAci, contacts, ref nextRecipient, recipientByAci, frames);
                AddLinkPreview(standard, msg.LinkPreview);
                if (locators != null)
                    foreach (var locator in locators)
                        standard.Attachments.Add(ToAttachment(locator));

                dataItem.StandardMessage = standard;
                AddEditedRevision(dataItem, msg);

                frames.Add(new Frame { ChatItem = dataItem });
                exported++;
            }
        }

        // The header is built only after all frames exist and is returned apart from the frame
        // list. Its backup time is the moment the export finishes.
        var info = new BackupInfo
        {
            Version = 1,
            BackupTimeMs = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            MediaRootBackupKey = ByteString.CopyFrom(mediaRootBackupKey)
        };

        // exported counts the chat item frames written, deleted ones included, not the messages
        // read.
        return (info, frames, exported);
    }

    /// <summary>
    /// Sets the fields every chat item shares. Negative sent or received timestamps are clamped to
    /// 0 before the unsigned cast, so -5 becomes 0.
    /// </summary>
    private static ChatItem BaseItem(ulong chatId, ulong authorId, ChatMessage msg, bool deleted)
    {
        var item = new ChatItem
        {
            ChatId = chatId,
            AuthorId = authorId,
            DateSent = (ulong)Math.Max(0, msg.SentAtMs)
        };
        // Keep disappearing-message semantics across a device migration.
        if (msg.ExpireTimerSeconds > 0)
            item.ExpiresInMs = (ulong)msg.ExpireTimerSeconds * 1000UL;
        // Exactly one direction detail is set. Incoming items are always marked read, whatever the
        // local read state is.
        if (msg.IsOutgoing)
        {
            item.Outgoing = new ChatItem.Types.OutgoingMessageDetails
            {
                DateReceived = (ulong)Math.Max(0, msg.ReceivedAtMs)
            };
        }
        else
        {
            item.Incoming = new ChatItem.Types.IncomingMessageDetails
            {
                DateReceived = (ulong)Math.Max(0, msg.ReceivedAtMs),
                Read = true,
                SealedSender = msg.SealedSenderIndicator
            };
        }
        // The deleted marker goes on the shared base, and ExportAsync adds no content to such an
        // item.
        if (deleted)
            item.RemoteDeletedMessage = new RemoteDeletedMessage();
        return item;
    }

    /// <summary>
    /// Resolves the recipient a chat points to, as self, a group or a contact. It returns false
    /// when none can be built, and the caller then drops the chat.
    /// </summary>
    private static bool TryAddChatRecipient(
        Conversation conv,
        string localAci,
        IReadOnlyDictionary<string, ContactRecord> contacts,
        IReadOnlyDictionary<string, ContactIdentity> identities,
        ref ulong nextRecipient,
        Dictionary<string, ulong> recipientByAci,
        List<Frame> frames,
        out ulong recipientId,
        string? groupDescription = null,
        IReadOnlyList<GroupMemberRow>? groupMembers = null,
        uint groupRevision = 0,
        (int Attributes, int Members)? groupAccess = null)
    {
        recipientId = 0;
        // A note-to-self conversation is detected by either Id or ServiceId matching the local
        // ACI. It reuses id 1 and adds no frame.
        if (string.Equals(conv.Id, localAci, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(conv.ServiceId, localAci, StringComparison.OrdinalIgnoreCase))
        {
            // The indexer cannot miss here because ExportAsync seeds the map with the local ACI.
            recipientId = recipientByAci[localAci];
            return true;
        }

        if (conv.IsGroup || GroupV2Native.IsGroupConversationId(conv.Id))
        {
            // The master key is taken from ServiceId first and Id second. With neither parseable,
            // no recipient id is used and the group is skipped.
            if (!GroupV2Native.TryParseMasterKey(conv.ServiceId, out var masterKey) &&
                !GroupV2Native.TryParseMasterKey(conv.Id, out masterKey))
            {
                return false;
            }

            recipientId = nextRecipient++;
            var grp = new Group { MasterKey = ByteString.CopyFrom(masterKey) };
            // A blank title, or one equal to the fixed literal compared here, is treated as having
            // no title.
            var hasTitle = !string.IsNullOrWhiteSpace(conv.Title) && conv.Title != "群组";
            var hasDescription = !string.IsNullOrWhiteSpace(groupDescription);
            var hasMembers = groupMembers != null && groupMembers.Count > 0;
            var hasAccessControl = groupAccess != null;
            // A snapshot is attached only when at least one field has data. Otherwise the group
            // frame holds just the master key.
            if (hasTitle || hasDescription || hasMembers || hasAccessControl)
            {
                grp.Snapshot = new Group.Types.GroupSnapshot();
                if (hasTitle)
                    grp.Snapshot.Title = new Group.Types.GroupAttributeBlob { Title = conv.Title };
                if (hasDescription)
                    grp.Snapshot.Description = new Group.Types.GroupAttributeBlob { DescriptionText = groupDescription };
                // The pattern matches only when access data was loaded. Both stored integers are
                // cast directly to the enum values.
                if (groupAccess is var (attrAccess, memberAccess))
                {
                    grp.Snapshot.AccessControl = new Group.Types.AccessControl
                    {
                        Attributes = (Group.Types.AccessControl.Types.AccessRequired)attrAccess,
                        Members = (Group.Types.AccessControl.Types.AccessRequired)memberAccess
                    };
                }
                // A revision of 0 leaves Version unset, not written as zero.
                if (groupRevision > 0)
                    grp.Snapshot.Version = groupRevision;
                if (hasMembers)
                {
                    foreach (var member in groupMembers!)
                    {
                        // Only member ids that parse as GUIDs are kept, so other member ids are
                        // skipped.
                        if (!Guid.TryParse(member.ServiceId, out var aciGuid))
                            continue;
                        grp.Snapshot.Members.Add(new Group.Types.Member
                        {
                            UserId = ByteString.CopyFrom(aciGuid.ToByteArray(bigEndian: true)),
                            Role = member.IsAdministrator
                                ? Group.Types.Member.Types.Role.Administrator
                                : Group.Types.Member.Types.Role.Default
                        });
                    }
                }
            }

            frames.Add(new Frame
            {
                Recipient = new Recipient
                {
                    Id = recipientId,
                    Group = grp
                }
            });
            return true;
        }

        // ServiceId is preferred, with Id as the fallback, the same choice
        // LoadContactIdentitiesAsync makes when it keys identities.
        var aci = conv.ServiceId ?? conv.Id;
        // A PNI here means this contact exists only as a number-derived PNI.
        // Without its ACI we cannot build a Contact recipient for the backup.
        if (aci.StartsWith("PNI:", StringComparison.OrdinalIgnoreCase))
            return false;
        // The conversation title is passed as a fallback display name. It is only used if this
        // call creates the contact rather than finding it.
        if (!TryEnsureContact(aci, contacts, ref nextRecipient, recipientByAci, frames, out recipientId, conv.Title))
            return false;
        // Privacy and identity are applied even if the contact frame was created earlier for a
        // message sender, because both helpers find the frame by id.
        ApplyContactPrivacy(frames, recipientId, conv);
        ApplyContactIdentity(frames, recipientId, aci, identities);
        return true;
    }

    /// <summary>
    /// Converts one persisted <see cref="BackupExportAttachment"/> locator into
    /// a backup <see cref="MessageAttachment"/>.
    /// </summary>
    private static MessageAttachment ToAttachment(BackupExportAttachment locator)
    {
        // Key and hash bytes are copied into the pointer unchanged. A negative CDN number is
        // clamped to 0.
        var pointer = new FilePointer
        {
            LocatorInfo = new FilePointer.Types.LocatorInfo
            {
                Key = ByteString.CopyFrom(locator.Key),
                PlaintextHash = ByteString.CopyFrom(locator.PlaintextHash),
                Size = locator.Size,
                MediaName = locator.MediaName,
                MediaTierCdnNumber = (uint)Math.Max(0, locator.MediaTierCdnNumber)
            }
        };
        // Blank content type or file name is left unset instead of being written as empty.
        if (!string.IsNullOrWhiteSpace(locator.ContentType))
            pointer.ContentType = locator.ContentType;
        if (!string.IsNullOrWhiteSpace(locator.FileName))
            pointer.FileName = locator.FileName;
        // The flag must match exactly: 1 becomes VoiceMessage, 8 becomes Gif, and any other value,
        // such as 9, becomes None.
        return new MessageAttachment
        {
            Pointer = pointer,
            Flag = locator.Flags switch
            {
                1 => MessageAttachment.Types.Flag.VoiceMessage,
                8 => MessageAttachment.Types.Flag.Gif,
                _ => MessageAttachment.Types.Flag.None
            }
        };
    }

    /// <summary>
    /// Returns the existing recipient for an ACI or creates a contact frame for it. The result is
    /// false for blank, PNI or unconvertible ids, and then recipientId stays 0.
    /// </summary>
    private static bool TryEnsureContact(
        string aci,
        IReadOnlyDictionary<string, ContactRecord> contacts,
        ref ulong nextRecipient,
        Dictionary<string, ulong> recipientByAci,
        List<Frame> frames,
        out ulong recipientId,
        string? title = null)
    {
        recipientId = 0;
        if (string.IsNullOrWhiteSpace(aci)) return false;
        // PNI-only conversations are not exportable as account Contacts.
        if (aci.StartsWith("PNI:", StringComparison.OrdinalIgnoreCase)) return false;
        // The lookup ignores case because the map was built with OrdinalIgnoreCase, so one ACI
        // never yields two recipients.
        if (recipientByAci.TryGetValue(aci, out recipientId)) return true;

        byte[] aciBytes;
        // Any conversion failure returns false before an id is consumed, so the counter does not
        // advance for a rejected id.
        try { aciBytes = AciBytes.ToUuidBytes(aci); }
        catch { return false; }

        // The id is registered before the frame is added, so later lookups of this ACI return it.
        recipientId = nextRecipient++;
        recipientByAci[aci] = recipientId;

        var backupContact = new Contact { Aci = ByteString.CopyFrom(aciBytes) };
        contacts.TryGetValue(aci, out var record);
        // Prefer the contact's human name over a raw UUID.
        if (!string.IsNullOrWhiteSpace(record?.ProfileName) &&
            !Guid.TryParse(record.ProfileName, out _))
        {
            backupContact.ProfileGivenName = record.ProfileName;
        }
        else if (!string.IsNullOrWhiteSpace(title) &&
                 !string.Equals(title, record?.Nickname, StringComparison.Ordinal) &&
                 !Guid.TryParse(title, out _))
        {
            backupContact.ProfileGivenName = title;
        }
        if (!string.IsNullOrWhiteSpace(record?.Nickname))
        {
            // The stored nickname is one string, split here into given and family parts.
            var (given, family) = ContactShare.SplitName(record!.Nickname);
            backupContact.Nickname = new Contact.Types.Name { Given = given, Family = family };
        }
        if (!string.IsNullOrWhiteSpace(record?.Note))
            backupContact.Note = record!.Note;
        if (!string.IsNullOrWhiteSpace(record?.Username))
            backupContact.Username = record!.Username;
        // E164 is set only when the stored number parses, so an unparseable number is dropped.
        if (CdsiNative.TryParseE164(record?.Number, out var e164))
            backupContact.E164 = e164;
        var pk = record?.ProfileKey;
        // A profile key is exported only at exactly 32 bytes, and any other length is left out.
        if (pk != null && pk.Length == 32)
            backupContact.ProfileKey = ByteString.CopyFrom(pk);

        frames.Add(new Frame
        {
            Recipient = new Recipient
            {
                Id = recipientId,
                Contact = backupContact
            }
        });
        return true;
    }

    /// <summary>
    /// Finds the recipient frame by id with a linear scan and stops at the first match. A
    /// non-contact recipient is left alone.
    /// </summary>
    private static void ApplyContactPrivacy(List<Frame> frames, ulong recipientId, Conversation conv)
    {
        foreach (var frame in frames)
        {
            if (frame.Recipient is not { } recipient || recipient.Id != recipientId)
                continue;
            if (recipient.DestinationCase != Recipient.DestinationOneofCase.Contact)
                return;
            recipient.Contact.Blocked = conv.IsBlocked;
            // Hidden plus message request gives HiddenMessageRequest, and hidden alone gives
            // Hidden. A chat that is not hidden is Visible even when it is a message request.
            recipient.Contact.Visibility = conv.IsHidden
                ? (conv.IsMessageRequest
                    ? Contact.Types.Visibility.HiddenMessageRequest
                    : Contact.Types.Visibility.Hidden)
                : Contact.Types.Visibility.Visible;
            return;
        }
    }

    /// <summary>
    /// Does nothing when no identity was loaded for this ACI. Otherwise it writes the key and trust
    /// state onto the matching contact frame.
    /// </summary>
    private static void ApplyContactIdentity(
        List<Frame> frames,
        ulong recipientId,
        string aci,
        IReadOnlyDictionary<string, ContactIdentity> identities)
    {
        if (!identities.TryGetValue(aci, out var identity))
            return;
        foreach (var frame in frames)
        {
            if (frame.Recipient is not { } recipient || recipient.Id != recipientId)
                continue;
            if (recipient.DestinationCase != Recipient.DestinationOneofCase.Contact)
                return;
            recipient.Contact.IdentityKey = ByteString.CopyFrom(identity.Key);
            recipient.Contact.IdentityState = identity.Verified
                ? Contact.Types.IdentityState.Verified
                : Contact.Types.IdentityState.Default;
            return;
        }
    }

    /// <summary>
    /// Builds the identity map from the same conversation list the export walks, keyed
    /// case-insensitively by the chosen ACI.
    /// </summary>
    private static async Task<Dictionary<string, ContactIdentity>> LoadContactIdentitiesAsync(
        IMessageStore store,
        IReadOnlyList<Conversation> conversations,
        string localAci,
        CancellationToken ct)
    {
        var identities = new Dictionary<string, ContactIdentity>(StringComparer.OrdinalIgnoreCase);
        foreach (var conv in conversations)
        {
            if (conv.IsGroup || GroupV2Native.IsGroupConversationId(conv.Id))
                continue;
            var aci = conv.ServiceId ?? conv.Id;
            if (string.IsNullOrWhiteSpace(aci) ||
                string.Equals(aci, localAci, StringComparison.OrdinalIgnoreCase) ||
                aci.StartsWith("PNI:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Looks up the bare ACI first, then the same ACI with ".1" appended, and keeps the
            // first non-null result.
            var identity = await store.LoadIdentityAsync(aci, ct)
                ?? await store.LoadIdentityAsync($"{aci}.1", ct);
            // Only 32- or 33-byte keys are accepted. Trust is not queried for a key of any other
            // length, or when no key was found.
            if (identity is not { Length: 32 or 33 })
                continue;

            var trust = await store.GetIdentityTrustAsync(aci, ct);
            // A later conversation with the same ACI overwrites the earlier entry.
            identities[aci] = new ContactIdentity(identity, trust.Verified);
        }
        return identities;
    }

    private static void AddEditedRevision(ChatItem item, ChatMessage msg)
    {
        // A null or non-positive edit time means the message was never edited, so no revision is
        // added.
        if (msg.EditedAtMs is not > 0L) return;
        // An edited message records its earlier version as a revision ChatItem. The store keeps only the
        // current content, so the revision carries that content (a revision without any is not a valid item).
        item.Revisions.Add(item.Clone());
    }

    /// <summary>
    /// A preview is added only when its URL is present. Title and description are optional and left
    /// unset when blank.
    /// </summary>
    private static void AddLinkPreview(StandardMessage standard, SignalCpf.Core.Models.LinkPreview? preview)
    {
        if (preview == null || string.IsNullOrWhiteSpace(preview.Url)) return;
        var backupPreview = new SignalCpf.Protobuf.Backup.LinkPreview
        {
            Url = preview.Url
        };
        if (!string.IsNullOrWhiteSpace(preview.Title))
            backupPreview.Title = preview.Title;
        if (!string.IsNullOrWhiteSpace(preview.Description))
            backupPreview.Description = preview.Description;
        standard.LinkPreview.Add(backupPreview);
    }

    /// <summary>
    /// Appends one reaction per entry that has an emoji and a resolvable author. Resolving can add
    /// contact frames through the shared counter and map.
    /// </summary>
    private static void AddReactions(
        Google.Protobuf.Collections.RepeatedField<Reaction> dest,
        IReadOnlyList<MessageReaction>? reactions,
        string localAci,
        IReadOnlyDictionary<string, ContactRecord> contacts,
        ref ulong nextRecipient,
        Dictionary<string, ulong> recipientByAci,
        List<Frame> frames)
    {
        if (reactions == null || reactions.Count == 0) return;
        foreach (var r in reactions)
        {
            if (string.IsNullOrWhiteSpace(r.Emoji)) continue;

            ulong author = 0;
            var aci = r.AuthorServiceId;
            // Self reactions take id 1 from the map. Other authors go through TryEnsureContact,
            // which leaves author at 0 on failure.
            if (string.Equals(aci, localAci, StringComparison.OrdinalIgnoreCase)
                && recipientByAci.TryGetValue(localAci, out var self))
            {
                author = self;
            }
            else if (!string.IsNullOrWhiteSpace(aci))
            {
                TryEnsureContact(aci, contacts, ref nextRecipient, recipientByAci, frames, out author);
            }
            // Id 0 marks an unresolved author, such as a blank, PNI or non-UUID id, and that
            // reaction is dropped.
            if (author == 0) continue;
            dest.Add(new Reaction { Emoji = r.Emoji, AuthorId = author });
        }
    }

    /// <summary>
    /// Builds a minimal contact card from the display name split into given and family names, plus
    /// at most one phone number.
    /// </summary>
    private static ContactAttachment ToContactAttachment(SharedContactInfo contact)
    {
        var attachment = new ContactAttachment();
        var (given, family) = ContactShare.SplitName(contact.DisplayName);
        // The name is set only when at least one part is non-blank, so an empty display name gives
        // a card without a name.
        if (!string.IsNullOrWhiteSpace(given) || !string.IsNullOrWhiteSpace(family))
        {
            attachment.Name = new ContactAttachment.Types.Name
            {
                GivenName = given,
                FamilyName = family
            };
        }
        if (!string.IsNullOrWhiteSpace(contact.Number))
        {
            attachment.Number.Add(new ContactAttachment.Types.Phone
            {
                Value = contact.Number
            });
        }
        return attachment;
    }

    /// <summary>
    /// Returns null for no quote at all, or for one where author, timestamp, text and attachment
    /// are all missing.
    /// </summary>
    private static Quote? ToQuote(
        MessageQuote? quote,
        string localAci,
        IReadOnlyDictionary<string, ContactRecord> contacts,
        ref ulong nextRecipient,
        Dictionary<string, ulong> recipientByAci,
        List<Frame> frames)
    {
        if (quote == null) return null;

        // Author stays 0 when the quoted sender cannot be resolved. Unlike reactions, the quote is
        // still kept if it has other content.
        ulong author = 0;
        var aci = quote.AuthorServiceId;
        if (string.Equals(aci, localAci, StringComparison.OrdinalIgnoreCase)
            && recipientByAci.TryGetValue(localAci, out var self))
        {
            author = self;
        }
        else if (!string.IsNullOrWhiteSpace(aci))
        {
            TryEnsureContact(aci, contacts, ref nextRecipient, recipientByAci, frames, out author);
        }

        var backupQuote = new Quote
        {
            AuthorId = author
        };
        // A timestamp of zero or below leaves the target timestamp unset, which the emptiness
        // check below relies on.
        if (quote.SentAtMs > 0)
            backupQuote.TargetSentTimestamp = (ulong)quote.SentAtMs;
        if (!string.IsNullOrWhiteSpace(quote.Text))
        {
            // Quoted text carries only the body, with no mention or style ranges.
            backupQuote.Text = new Text { Body = quote.Text };
        }
        // One quoted attachment entry is made when either its content type or file name is known.
        if (!string.IsNullOrWhiteSpace(quote.AttachmentContentType) ||
            !string.IsNullOrWhiteSpace(quote.AttachmentFileName))
        {
            var att = new Quote.Types.QuotedAttachment();
            if (!string.IsNullOrWhiteSpace(quote.AttachmentContentType))
                att.ContentType = quote.AttachmentContentType;
            if (!string.IsNullOrWhiteSpace(quote.AttachmentFileName))
                att.FileName = quote.AttachmentFileName;
            backupQuote.Attachments.Add(att);
        }

        // For example, an unresolved author with no timestamp, text or attachment gives null, and
        // the message is exported without a quote.
        if (backupQuote.AuthorId == 0 && !backupQuote.HasTargetSentTimestamp &&
            backupQuote.Text == null && backupQuote.Attachments.Count == 0)
            return null;
        return backupQuote;
    }

    /// <summary>
    /// Builds the text with body ranges: all mentions first, then all styles, each in its input
    /// order.
    /// </summary>
    private static Text ToText(string body, IReadOnlyList<MessageMention>? mentions, IReadOnlyList<MessageTextStyle>? styles)
    {
        var text = new Text { Body = body };
        if (mentions is { Count: > 0 })
            foreach (var m in mentions)
            {
                // Ranges with zero or negative length, or a negative start, are skipped. That
                // check makes the later casts to unsigned safe.
                if (m.Length <= 0 || m.Start < 0) continue;
                if (string.IsNullOrWhiteSpace(m.Aci)) continue;
                // An ACI that cannot be converted throws ArgumentException, which drops only that
                // mention. Other exception types still propagate.
                try
                {
                    text.BodyRanges.Add(new BodyRange
                    {
                        Start = (uint)m.Start,
                        Length = (uint)m.Length,
                        MentionAci = ByteString.CopyFrom(SignalCpf.Core.Util.AciBytes.ToUuidBytes(m.Aci))
                    });
                }
                catch (ArgumentException) { }
            }
        if (styles is { Count: > 0 })
        {
            foreach (var s in styles)
            {
                if (s.Length <= 0 || s.Start < 0) continue;
                // Style kinds not listed map to null, and those ranges are skipped.
                var style = s.Kind switch
                {
                    MessageTextStyleKind.Bold => BodyRange.Types.Style.Bold,
                    MessageTextStyleKind.Italic => BodyRange.Types.Style.Italic,
                    MessageTextStyleKind.Spoiler => BodyRange.Types.Style.Spoiler,
                    MessageTextStyleKind.Strikethrough => BodyRange.Types.Style.Strikethrough,
                    MessageTextStyleKind.Monospace => BodyRange.Types.Style.Monospace,
                    _ => (BodyRange.Types.Style?)null,
                };
                if (style is null) continue;
                text.BodyRanges.Add(new BodyRange
                {
                    Start = (uint)s.Start,
                    Length = (uint)s.Length,
                    Style = style.Value
                });
            }
        }
        return text;
    }
}
