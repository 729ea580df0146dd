/*
 * Holds one snapshot of account-level privacy and messaging preferences, with reaction emoji,
 * username and story settings as optional trailing values with defaults.
 */
namespace SignalCpf.Client.Handlers;

internal readonly record struct AccountStoragePrefs(
    bool SharePhoneNumber,
    bool Discoverable,
    bool ReadReceipts,
    bool TypingIndicators,
    bool LinkPreviews,
    int UniversalExpireTimerSeconds,
    bool KeepMutedChatsArchived,
    bool SealedSenderIndicators,
    IReadOnlyList<string>? PreferredReactionEmoji = null,
    string? Username = null,
    bool StoriesDisabled = false,
    bool? StoryViewReceiptsEnabled = null,
    bool HasViewedOnboardingStory = false,
    bool HasSetMyStoriesPrivacy = false);
