/*
 * Wraps one group member record as a read-only list row. The constructor copies or derives every
 * shown value once, using the service id wherever the display name is null. Search goes through
 * GroupMemberSearch with the raw model fields, and the owner assigns the copy action afterwards.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SignalCpf.Core.Models;
using SignalCpf.Core.Util;

namespace SignalCpf.Controls.ViewModels;

public sealed class GroupMemberItemViewModel : ObservableObject, IUsernameCopyActions
{
    private readonly GroupMemberInfo _model;

    public GroupMemberItemViewModel(GroupMemberInfo model)
    {
        _model = model;
        ServiceId = _model.ServiceId;
        ChatName = _model.DisplayName ?? _model.ServiceId;
        // Optional label and admin suffixes follow the name, each after " · ". For example, a null
        // name, service id "abc", label "x" and administrator give "abc · x · 管理员".
        DisplayName = (_model.DisplayName ?? _model.ServiceId)
                      + (string.IsNullOrWhiteSpace(_model.Label) ? "" : " · " + _model.Label)
                      + (_model.IsAdministrator ? " · 管理员" : "");
        IsAdministrator = _model.IsAdministrator;
        IsSelf = _model.IsSelf;
        Username = _model.Username;
        UsernameLine = ConversationUsername.ForListRow(_model.Username, _model.DisplayName);
    }

    public string ServiceId { get; }
    public string ChatName { get; }
    public string DisplayName { get; }

    public string Initial
    {
        get
        {
            // Whitespace is trimmed before leading '@' characters, so " @bob" gives "B". A string
            // left empty gives "?".
            var t = (_model.DisplayName ?? _model.ServiceId).Trim().TrimStart('@');
            return t.Length > 0 ? char.ToUpperInvariant(t[0]).ToString() : "?";
        }
    }

    public bool IsAdministrator { get; }
    public bool IsSelf { get; }
    public string? Username { get; }
    public string? UsernameLine { get; }
    public bool HasUsernameLine => UsernameLine is not null;
    public Action? CopyUsername { get; set; }

    /// <summary>
    /// The match uses unformatted model fields, so the joined DisplayName text plays no part.
    /// </summary>
    public bool Matches(string query) =>
        GroupMemberSearch.Matches(
            query,
            _model.DisplayName,
            _model.ServiceId,
            _model.Label,
            _model.IsAdministrator,
            _model.Username);
}
