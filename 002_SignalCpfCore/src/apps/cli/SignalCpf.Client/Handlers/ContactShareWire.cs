/*
 * Converts shared contacts between SharedContactInfo and the DataMessage Contact proto. ToProto
 * splits the display name into given and family parts and adds the number as a single Mobile
 * phone. FromProto joins given, family and nickname and takes the first non-blank phone value.
 * FromMessage reads only the first contact in a message.
 */
using Belvevio;
using SignalCpf.Core.Models;
using SignalCpf.Core.Util;

namespace SignalCpf.Client.Handlers;

internal static class ContactShareWire
{
    public static DataMessage.Types.Contact ToProto(SharedContactInfo info)
    {
        DataMessage.Types.Contact c = new();
        var (given, family) = ContactShare.SplitName(info.DisplayName);
        // The Name sub-message is created only when at least one part is non-empty, so a blank
        // display name produces a contact with no Name.
        if (given.Length > 0 || family.Length > 0)
        {
            c.Name = new DataMessage.Types.Contact.Types.Name();
            if (given.Length > 0) c.Name.GivenName = given;
            if (family.Length > 0) c.Name.FamilyName = family;
        }
        if (!string.IsNullOrWhiteSpace(info.Number))
        {
            c.Number.Add(new DataMessage.Types.Contact.Types.Phone
            {
                Value = info.Number,
                Type = DataMessage.Types.Contact.Types.Phone.Types.Type.Mobile
            });
        }
        return c;
    }

    /// <summary>
    /// Returns null when the proto is null, or when it has neither a joined name nor a non-blank
    /// number.
    /// </summary>
    public static SharedContactInfo? FromProto(DataMessage.Types.Contact? contact)
    {
        if (contact == null) return null;
        string name = ContactShare.JoinName(contact.Name?.GivenName, contact.Name?.FamilyName, contact.Name?.Nickname);
        string? number = contact.Number
            .Select(n => n.Value)
            .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(number)) return null;
        return new SharedContactInfo(name ?? number!, number, null);
    }

    public static SharedContactInfo? FromMessage(DataMessage data) =>
        data.Contact.Count > 0 ? FromProto(data.Contact[0]) : null;
}
