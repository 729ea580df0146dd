namespace SignalCpf.Core.Models;

/// <summary>客户端设置：本机偏好（与 ClientState 同名）加上随账号同步的隐私选项。</summary>
public sealed record ClientSettings(
    bool NotificationsEnabled = true,
    bool EnterSendsMessage = true,
    int ZoomPercent = 100,
    bool NotificationSounds = true,
    bool IsDarkTheme = false,
    bool ScreenSecurityEnabled = false,
    NotificationPreview NotificationPreview = NotificationPreview.Message,
    bool AlwaysOnTop = false,
    bool CountMutedInBadge = false,
    bool OpenAtLogin = false,
    bool StartInTray = false,
    bool HighQualitySentMedia = false,
    bool ReadReceipts = true,
    bool TypingIndicators = true,
    bool LinkPreviews = true,
    bool SealedSenderIndicators = false,
    int UniversalExpireTimerSeconds = 0,
    bool KeepMutedChatsArchived = false);
