/*
 * A conversation list row that copies a Conversation into display properties at construction: a
 * normalised title, a single-line preview, an @username line, mute state and a relative time
 * label. Most properties are fixed after that; Draft and DraftStyles stay settable, and the avatar
 * image is loaded on demand by LoadAvatar, which raises change notifications and AvatarLoaded. The
 * owner sets delegate properties that the list menu, unblock and copy actions call. FormatChatTime
 * is also used by search hits.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SignalCpf.Core.Models;
using SignalCpf.Core.Util;

namespace SignalCpf.Controls.ViewModels;

public sealed class ConversationItemViewModel : ObservableObject, IConversationListItemActions
{
    /// <summary>
    /// Kept so HasUnread can read IsMarkedUnread.
    /// </summary>
    private Conversation _model;

    public ConversationItemViewModel(Conversation model)
    {
        _model = model;
        Id = model.Id;
        ServiceId = model.ServiceId;
        Username = string.IsNullOrWhiteSpace(model.Username) ? null : model.Username;
        IsGroup = model.IsGroup;
        Title = FormatTitle(model);
        Preview = SingleLine(model.LastMessagePreview) ?? string.Empty;
        // Leading @ signs are stripped and one is added back, so "@ann" and "ann" both give
        // "@ann".
        UsernameLine = Username is null ? null : "@" + Username.TrimStart('@');
        LastMessageAtMs = model.LastMessageAtMs;
        UnreadCount = model.UnreadCount;
        IsPinned = model.IsPinned;
        IsArchived = model.IsArchived;
        IsBlocked = model.IsBlocked;
        IsHidden = model.IsHidden;
        HideStory = model.HideStory;
        IsMessageRequest = model.IsMessageRequest;
        // Mute is checked once against the current UTC time; the flag does not change when the
        // mute period later ends.
        IsMuted = model.MutedUntilMs > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        DontNotifyForMentionsIfMuted = model.DontNotifyForMentionsIfMuted;
        ExpireTimerSeconds = model.ExpireTimerSeconds;
        Draft = model.Draft;
        DraftStyles = model.DraftStyles;
        AvatarPath = model.AvatarPath;
    }

    public string Id { get; }
    public string ServiceId { get; }
    public string? Username { get; }
    public bool IsGroup { get; }
    public string Title { get; }
    public string Preview { get; }
    public string? UsernameLine { get; }
    public bool HasUsernameLine => UsernameLine is not null;
    public long LastMessageAtMs { get; }
    public int UnreadCount { get; }
    public bool IsPinned { get; }
    public bool IsArchived { get; }
    public bool IsBlocked { get; }
    public bool IsHidden { get; }
    public bool HideStory { get; }
    public bool IsMessageRequest { get; }

    /// <summary>Unblock from user settings.</summary>
    public Func<Task>? UnblockFromSettings { get; set; }
    public Action? CopyUsernameFromSettings { get; set; }
    /// <summary>Raised from the conversation list context menu.</summary>
    public Action<ConversationItemViewModel>? ListMenuRequested { get; set; }

    public Action<ConversationItemViewModel>? AvatarLoaded { get; set; }

    public void RequestListMenu() => ListMenuRequested?.Invoke(this);
    public bool IsMuted { get; }
    public bool DontNotifyForMentionsIfMuted { get; }
    public int ExpireTimerSeconds { get; }
    public string? Draft { get; set; }
    public IReadOnlyList<MessageTextStyle>? DraftStyles { get; set; }
    public string? AvatarPath { get; }
    public bool HasAvatar => AvatarImage is not null;
    public CPF.Drawing.Image? AvatarImage { get; private set; }

    public bool CanLoadAvatar => AvatarImage is null && !string.IsNullOrWhiteSpace(AvatarPath);

    /// <summary>
    /// Does nothing when an image is already loaded or there is no path. A failed load leaves
    /// AvatarImage null, so a later call tries again.
    /// </summary>
    public void LoadAvatar()
    {
        if (!CanLoadAvatar)
            return;

        var image = TryLoadAvatar(AvatarPath);
        if (image is null)
            return;

        AvatarImage = image;
        OnPropertyChanged(nameof(AvatarImage));
        OnPropertyChanged(nameof(HasAvatar));
        AvatarLoaded?.Invoke(this);
    }
    public bool HasUnread => UnreadCount > 0 || _model.IsMarkedUnread;
    /// <summary>
    /// Counts above 99 show as "99+".
    /// </summary>
    public string UnreadLabel => UnreadCount <= 99 ? UnreadCount.ToString() : "99+";
    public string AvatarInitial
    {
        get
        {
            var trimmed = Title.Trim();
            return trimmed.Length == 0 ? "?" : char.ToUpperInvariant(trimmed[0]).ToString();
        }
    }

    /// <summary>
    /// Returns null for a blank path, a missing file or any exception thrown while loading.
    /// </summary>
    private static CPF.Drawing.Image? TryLoadAvatar(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;

        try
        {
            return CPF.Drawing.Image.FromFile(path);
        }
        catch
        {
            return null;
        }
    }
    public string TimeLabel => FormatChatTime(LastMessageAtMs);

    public bool MatchesPick(string? query) =>
        ConversationPickSearch.Matches(query, Title, ServiceId, Username, IsGroup);

    /// <summary>
    /// The stored title is used unless it is blank or starts with "group:" or "gvmk:"
    /// (case-insensitive). In those cases a group, known by its flag or an id starting with
    /// "group:", gets the fixed escaped label; anything else gets the service id, or "Chat" if that
    /// is null.
    /// </summary>
    private static string FormatTitle(Conversation model)
    {
        var t = model.Title?.Trim();
        return string.IsNullOrWhiteSpace(t)
            || t.StartsWith("group:", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("gvmk:", StringComparison.OrdinalIgnoreCase)
            ? model.IsGroup || (model.Id?.StartsWith("group:", StringComparison.OrdinalIgnoreCase) ?? false)
                ? "\u7fa4\u7ec4"
                : model.ServiceId ?? "Chat"
            : t;
    }

    private static string? SingleLine(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Line breaks, tabs and runs of spaces collapse to single spaces, so "hi\n\n there"
        // becomes "hi there".
        var parts = text.Split(['\r', '\n', '\t', ' '], StringSplitOptions.RemoveEmptyEntries);
        return string.Join(' ', parts);
    }

    /// <summary>
    /// A zero or negative time gives an empty string. Under a minute gives "now", which includes
    /// future times because elapsed is then negative. 45 minutes ago gives "45m", earlier today
    /// gives a time such as "3:05 PM", the previous calendar day gives "Yesterday", under 7 days
    /// gives the weekday abbreviation, and anything older gives M/d/yy.
    /// </summary>
    internal static string FormatChatTime(long unixMs)
    {
        if (unixMs <= 0)
            return string.Empty;

        var when = DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToLocalTime();
        var now = DateTimeOffset.Now;
        var elapsed = now - when;

        if (elapsed.TotalMinutes < 1)
            return "now";
        if (elapsed.TotalHours < 1)
            return $"{(int)elapsed.TotalMinutes}m";
        if (when.Date == now.Date)
            return when.ToString("h:mm tt");
        if (when.Date == now.Date.AddDays(-1))
            return "Yesterday";
        if (elapsed.TotalDays < 7)
            return when.ToString("ddd");

        return when.ToString("M/d/yy");
    }
}
