using System.Threading.Channels;
using SignalCpf.Core.Models;
using SignalCpf.LibSignal;
using SignalCpf.Storage;

namespace SignalCpf.Client.Handlers;

/// <summary>Shared UI/sidecar state. Thread-safe snapshot of logged-in account.</summary>
internal sealed class ClientState
{
    /// <summary>
    /// Guards only Account and Protocol; the settings properties below are not locked.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Unbounded, so writes never wait for space. Events pile up if nothing drains the reader.
    /// </summary>
    public Channel<SidecarEvent> Events { get; } =
        Channel.CreateUnbounded<SidecarEvent>();

    public AccountCredentials? Account { get; private set; }
    public ISignalProtocolService? Protocol { get; private set; }
    public bool NotificationsEnabled { get; set; } = true;
    /// <summary>When true, Enter in the compose box sends the message.</summary>
    public bool EnterSendsMessage { get; set; } = true;
    /// <summary>UI zoom in percent.</summary>
    public int ZoomPercent { get; set; } = 100;
    /// <summary>Play a tone when an incoming message or call alert arrives.</summary>
    public bool NotificationSounds { get; set; } = true;
    /// <summary>UI theme selection: dark when true, light otherwise.</summary>
    public bool IsDarkTheme { get; set; }
    /// <summary>Screen-capture protection setting.</summary>
    public bool ScreenSecurityEnabled { get; set; }
    /// <summary>Notification content mode.</summary>
    public NotificationPreview NotificationPreview { get; set; }
    /// <summary>Keep UI window topmost.</summary>
    public bool AlwaysOnTop { get; set; }
    /// <summary>Include muted conversations in taskbar unread counts.</summary>
    public bool CountMutedInBadge { get; set; }
    /// <summary>Start on login.</summary>
    public bool OpenAtLogin { get; set; }
    /// <summary>Start hidden in tray next launch.</summary>
    public bool StartInTray { get; set; }
    /// <summary>Attachment preference for outgoing files.</summary>
    public bool HighQualitySentMedia { get; set; }

    public void SetAccount(AccountCredentials account)
    {
        lock (_gate)
        {
            Account = account;
        }
    }

    public void SetProtocol(ISignalProtocolService protocol)
    {
        lock (_gate)
        {
            Protocol = protocol;
        }
    }

    /// <summary>
    /// Both are set under one lock, so Snapshot never pairs a new account with the old protocol.
    /// </summary>
    public void SetAccountAndProtocol(AccountCredentials account, ISignalProtocolService? protocol)
    {
        lock (_gate)
        {
            Account = account;
            Protocol = protocol;
        }
    }

    public void ClearAccountAndProtocol()
    {
        lock (_gate)
        {
            Account = null;
            Protocol = null;
        }
    }

    /// <summary>
    /// Both values are read in one lock hold, so callers get a consistent pair.
    /// </summary>
    public (AccountCredentials? Account, ISignalProtocolService? Protocol) Snapshot()
    {
        lock (_gate)
        {
            return (Account, Protocol);
        }
    }

    /// <summary>
    /// The TryWrite result is ignored; with an unbounded channel it only fails once the writer is
    /// completed.
    /// </summary>
    public void Emit(SidecarEvent ev) => Events.Writer.TryWrite(ev);

    public ValueTask EmitAsync(SidecarEvent ev, CancellationToken ct) =>
        Events.Writer.WriteAsync(ev, ct);
}
