/*
 * Applies a contacts sync message. It downloads the contacts blob and parses it as a stream of
 * length-prefixed ContactDetails records. For each record with a usable service id, it upserts a
 * contact and a conversation and clears that conversation's message-request flag. Conversations
 * already loaded, up to 500, keep their other fields and get the new title, while new ones start
 * with zero unread. Only the last conversation touched is emitted as an update, followed by a
 * notification event carrying the count.
 */
using Belvevio;
using SignalCpf.Core.Compat;
using System.Linq;
using SignalCpf.Core.Models;
using SignalCpf.Net.Http;
using SignalCpf.Storage;
using ContactRecord = SignalCpf.Storage.ContactRecord;

namespace SignalCpf.Client.Handlers;

/// <summary>
/// Contacts sync: download the contacts attachment and merge contacts and conversations locally.
/// </summary>
internal sealed class ContactsSyncHandler
{
    private readonly SignalRestClient _rest;
    private readonly IMessageStore _messages;
    private readonly ClientState _state;

    public ContactsSyncHandler(SignalRestClient rest, IMessageStore messages, ClientState state)
    {
        _rest = rest;
        _messages = messages;
        _state = state;
    }

    public async Task HandleContactsAsync(SyncMessage.Types.Contacts contacts, CancellationToken ct)
    {
        if (contacts.Blob == null)
        {
            return;
        }

        // The REST client turns the blob pointer into plaintext bytes before parsing.
        byte[] plain = await _rest.DownloadAttachmentAsync(contacts.Blob, ct);
        IReadOnlyList<ContactDetails> parsed = ParseContactDetailsStream(plain);
        IReadOnlyList<Conversation> existingList = await _messages.ListConversationsAsync(500, ct);
        // Ids are compared ignoring case, and each processed entry is written back into this
        // dictionary, so a repeated service id later in the stream updates the same conversation.
        Dictionary<string, Conversation> existing = existingList.ToDictionary(c => c.Id, StringComparer.OrdinalIgnoreCase);
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        int added = 0;
        Conversation? lastConv = null;

        foreach (ContactDetails d in parsed)
        {
            string? serviceId = ResolveServiceId(d);
            if (string.IsNullOrWhiteSpace(serviceId)) continue;
            // The title falls back from the trimmed name to the number to the service id; for
            // example, a record with no name but a number is titled with that number.
            string title = !string.IsNullOrWhiteSpace(d.Name)
                ? d.Name.Trim()
                : (!string.IsNullOrWhiteSpace(d.Number) ? d.Number : serviceId);
            await _messages.UpsertContactAsync(new ContactRecord
            {
                ServiceId = serviceId,
                Number = d.HasNumber ? d.Number : null,
                ProfileName = d.HasName ? d.Name.Trim() : null
            }, ct);
            Conversation conv;
            if (existing.TryGetValue(serviceId, out Conversation? prev))
            {
                conv = prev with { ServiceId = serviceId, Title = title };
            }
            else
            {
                conv = new Conversation(
                    serviceId,
                    serviceId,
                    title,
                    null,
                    now, 0, false);
            }

            await _messages.UpsertConversationAsync(conv, ct);
            // Synced contacts count as known, so the message-request flag is cleared for each one.
            await _messages.SetConversationMessageRequestAsync(serviceId, false, ct);
            existing[serviceId] = conv;
            lastConv = conv;
            // The count includes entries that only updated an existing conversation.
            added++;
        }

        if (lastConv != null)
        {
            await _state.EmitAsync(new SidecarEvent.ConversationUpdated(lastConv), ct);
        }

        await _state.EmitAsync(
            new SidecarEvent.Error("NOTIFICATION", $"已同步 {added} 个联系人"), ct);
    }

    /// <summary>
    /// Each record is a varint length followed by that many bytes of ContactDetails. When a record
    /// declares an avatar length, that many following bytes are skipped unread. Parsing stops at a
    /// zero length, an incomplete varint or a length running past the end, and returns the records
    /// read so far.
    /// </summary>
    internal static List<ContactDetails> ParseContactDetailsStream(ReadOnlySpan<byte> data)
    {
        List<ContactDetails> list = new();
        int pos = 0;
        while (pos < data.Length)
        {
            if (!TryReadVarint(data, ref pos, out ulong fieldLen) || fieldLen == 0 ||
                pos + (int)fieldLen > data.Length)
            {
                break;
            }

            ReadOnlySpan<byte> slice = data.Slice(pos, (int)fieldLen);
            pos += (int)fieldLen;
            ContactDetails d = ContactDetails.Parser.ParseFrom(slice.ToArray());
            ContactDetails.Types.Avatar? avatar = d.Avatar;
            if (avatar is { HasLength: true, Length: > 0 })
            {
                int avLen = (int)avatar.Length;
                if (pos + avLen > data.Length)
                {
                    break;
                }

                pos += avLen;
            }

            list.Add(d);
        }

        return list;
    }

    /// <summary>
    /// Preference order is the textual ACI (normalized), then a 16-byte binary ACI as a lowercase
    /// GUID, then the trimmed phone number; null means the record is skipped.
    /// </summary>
    private static string? ResolveServiceId(ContactDetails details)
    {
        if (details.HasAci && !string.IsNullOrWhiteSpace(details.Aci))
        {
            return NormalizeUuid(details.Aci);
        }

        if (details.HasAciBinary && details.AciBinary.Length == 16)
        {
            return GuidCompat.FromBytes(details.AciBinary.Span, true).ToString().ToLowerInvariant();
        }

        if (details.HasNumber && !string.IsNullOrWhiteSpace(details.Number))
        {
            return details.Number.Trim();
        }

        return null;
    }

    /// <summary>
    /// Valid GUIDs are reformatted to lowercase hyphenated form; any other string is only trimmed
    /// and lowercased.
    /// </summary>
    private static string NormalizeUuid(string value)
    {
        string t = value.Trim();
        return Guid.TryParse(t, out Guid g) ? g.ToString().ToLowerInvariant() : t.ToLowerInvariant();
    }

    /// <summary>
    /// Base-128 varint, low group first: each byte adds its low 7 bits, and a clear high bit ends
    /// the value. For example, 0xAC 0x02 gives 0x2C + (0x02 &lt;&lt; 7) = 300. Running out of data,
    /// or reaching a 64-bit shift, returns false with value 0.
    /// </summary>
    private static bool TryReadVarint(ReadOnlySpan<byte> data, ref int offset, out ulong value)
    {
        value = 0;
        int shift = 0;
        while (offset < data.Length && shift < 64)
        {
            byte b = data[offset++];
            value |= (ulong)(b & 0x7f) << shift;
            if ((b & 0x80) == 0)
            {
                return true;
            }

            shift += 7;
        }

        value = 0;
        return false;
    }
}
