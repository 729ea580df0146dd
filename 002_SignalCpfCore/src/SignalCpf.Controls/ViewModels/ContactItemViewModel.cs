/*
 * A read-only contact row built from ContactInfo. The display name falls back from nickname to
 * profile name, number and service id, and search is handed to ContactSearch across name, number,
 * service id and username.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SignalCpf.Core.Models;
using SignalCpf.Core.Util;

namespace SignalCpf.Controls.ViewModels;

public sealed class ContactItemViewModel : ObservableObject, IUsernameCopyActions
{
    public ContactItemViewModel(ContactInfo model)
    {
        ServiceId = model.ServiceId;
        Number = model.Number;
        Username = model.Username;
        DisplayName = model.Nickname ?? model.ProfileName ?? model.Number ?? model.ServiceId;
        UsernameLine = ConversationUsername.ForListRow(model.Username, model.Nickname ?? model.ProfileName ?? model.Number ?? model.ServiceId);
    }

    public string ServiceId { get; }
    public string? Number { get; }
    public string? Username { get; }
    public string DisplayName { get; }
    public string? UsernameLine { get; }
    public bool HasUsernameLine => UsernameLine is not null;
    public Action? CopyUsername { get; set; }
    public string Initial
    {
        get
        {
            // Whitespace and leading @ signs are trimmed before taking the first character, so
            // "@bob" gives "B"; an empty result gives "?".
            var t = DisplayName.Trim().TrimStart('@');
            return t.Length == 0 ? "?" : char.ToUpperInvariant(t[0]).ToString();
        }
    }

    public bool Matches(string? query) =>
        ContactSearch.Matches(query, DisplayName, Number, ServiceId, Username);
}
