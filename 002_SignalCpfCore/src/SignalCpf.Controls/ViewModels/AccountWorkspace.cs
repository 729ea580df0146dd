/*
 * Keeps three things in step: the saved account catalog, the open per-account sessions and the
 * observable slot list shown on the account rail. Each public operation (open, add, switch,
 * delete, close, focus, mark registered) follows the same order. It first updates the catalog's
 * active name or account list and saves it with AccountCatalog.Save. It then opens or closes
 * sessions through GetOrCreateOpen or CloseSessionAsync. Last, it calls RebuildSlots so Accounts
 * mirrors the catalog. RebuildSlots also prunes accounts that are not active, not open and have no
 * credentials. Window actions go through a bridge attached after construction, and each open view
 * model's property changes refresh its slot label.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SignalCpf.Core.Options;
using SignalCpf.Core.Util;

namespace SignalCpf.Controls.ViewModels;

public sealed class AccountWorkspace : IAsyncDisposable
{
    /// <summary>
    /// Used for catalog load and save, credential checks and opening apps; its DataDirectory is
    /// also the root for storage deletion.
    /// </summary>
    private readonly SignalServerOptions _rootOptions;
    /// <summary>
    /// Loaded once in the constructor and changed in place; each change here is followed by
    /// AccountCatalog.Save.
    /// </summary>
    private readonly AccountCatalogState _catalog;
    /// <summary>
    /// Open sessions keyed by instance name with AccountCatalog.InstanceNameComparer, the same
    /// comparer used for the explicit name comparisons in this class.
    /// </summary>
    private readonly Dictionary<string, AccountSession> _open;
    /// <summary>
    /// Shared by every slot that RebuildSlots creates; the string parameter is routed to
    /// SwitchToAsync or DeleteAccountAsync.
    /// </summary>
    private readonly AsyncRelayCommand<string> _switchCommand;
    private readonly AsyncRelayCommand<string> _deleteCommand;
    /// <summary>
    /// Null until AttachWindows runs; every window call uses ?. so present, activate and close are
    /// skipped before then.
    /// </summary>
    private IAccountWindowBridge? _windows;
    /// <summary>
    /// 0 until DisposeAsync swaps in 1 atomically, so a second dispose returns at once.
    /// </summary>
    private int _disposed;

    public AccountWorkspace(SignalServerOptions options)
    {
        _rootOptions = options ?? throw new ArgumentNullException(nameof(options));
        _catalog = AccountCatalog.LoadOrCreate(options);
        _open = new Dictionary<string, AccountSession>(AccountCatalog.InstanceNameComparer);
        Accounts = [];
        _switchCommand = new AsyncRelayCommand<string>(SwitchToAsync);
        _deleteCommand = new AsyncRelayCommand<string>(DeleteAccountAsync);
        // With no sessions open yet, this first rebuild also prunes every non-active catalog entry
        // that has no credentials.
        RebuildSlots();
    }

    public ObservableCollection<AccountSlotViewModel> Accounts { get; }

    /// <summary>Current account instance.</summary>
    public string CurrentInstanceName => _catalog.ActiveInstanceName;

    public bool HasOpenWindows => _open.Count > 0;

    public bool IsAccountRailOpen { get; private set; }

    /// <summary>Raised when the account rail opens or closes.</summary>
    public event EventHandler? AccountRailOpenChanged;

    public void ToggleAccountRail() => SetAccountRailOpen(!IsAccountRailOpen);

    public void SetAccountRailOpen(bool open)
    {
        // Setting the same value again raises no event.
        if (IsAccountRailOpen == open)
            return;

        IsAccountRailOpen = open;
        AccountRailOpenChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ShowAccountList() => _windows?.ShowAccountList();

    public void AttachWindows(IAccountWindowBridge windows) =>
        _windows = windows ?? throw new ArgumentNullException(nameof(windows));

    /// <summary>
    /// Opens or reuses a session for each credentialed entry, in catalog order. The array snapshot
    /// is needed because GetOrCreateOpen calls SyncLabel, which calls RebuildSlots, and its pruning
    /// can remove entries from the catalog list during the loop.
    /// </summary>
    public IReadOnlyList<AccountSession> OpenCredentialedSessions()
    {
        var opened = new List<AccountSession>();
        foreach (var entry in _catalog.Accounts.ToArray())
        {
            if (!AccountCatalog.HasCredentials(entry, _rootOptions))
                continue;

            opened.Add(GetOrCreateOpen(entry));
        }

        RebuildSlots();
        return opened;
    }

    public AccountSession? FindSession(MainViewModel viewModel) => FindOpen(viewModel);

    public AccountSession? FindSession(string instanceName)
    {
        // Only looks in the open sessions, not the catalog, so a known but closed account also
        // yields null.
        if (string.IsNullOrWhiteSpace(instanceName))
            return null;

        return _open.TryGetValue(instanceName, out var session) ? session : null;
    }

    /// <summary>Open the active account, or the first signed-in one if the active one has no credentials.</summary>
    public AccountSession OpenPrimary()
    {
        // Falls back to the first entry when the active name is not found; this needs a non-empty
        // list, which PruneUnsignedAccounts restores with the legacy entry whenever the catalog
        // empties.
        var entry = AccountCatalog.Find(_catalog, _catalog.ActiveInstanceName) ?? _catalog.Accounts[0];
        // If no account has credentials, the first choice is kept and opened anyway.
        if (!AccountCatalog.HasCredentials(entry, _rootOptions))
        {
            var signedIn = _catalog.Accounts.FirstOrDefault(item => AccountCatalog.HasCredentials(item, _rootOptions));
            if (signedIn is not null)
                entry = signedIn;
        }

        _catalog.ActiveInstanceName = entry.InstanceName;
        AccountCatalog.Save(_rootOptions, _catalog);
        var session = GetOrCreateOpen(entry);
        RebuildSlots();
        return session;
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. The new entry gets the next name from
    /// NextInstanceName over the existing names, a non-legacy root and the not-signed-in display
    /// name.
    /// </summary>
    public Task AddAccountAsync()
    {
        var instanceName = AccountCatalog.NextInstanceName(_catalog.Accounts.Select(a => a.InstanceName));
        var entry = new AccountCatalogEntry
        {
            InstanceName = instanceName,
            UseLegacyRoot = false,
            DisplayName = "未登录",
        };

        _catalog.Accounts.Add(entry);
        // Making the new entry active keeps PruneUnsignedAccounts from dropping it while it has no
        // credentials; once another account is switched to, DiscardUnregisteredExcept can close it
        // and CloseSessionAsync removes it from the catalog.
        _catalog.ActiveInstanceName = instanceName;
        AccountCatalog.Save(_rootOptions, _catalog);

        var session = GetOrCreateOpen(entry);
        RebuildSlots();
        session.ViewModel.PrepareAccountSwitch();
        _windows?.Present(session.ViewModel);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Blank or unknown names are ignored. An open account has its existing window activated;
    /// otherwise a session is opened and its window presented. Both paths save the new active name,
    /// close the rail and discard other throwaway sessions.
    /// </summary>
    public Task SwitchToAsync(string? instanceName)
    {
        if (string.IsNullOrWhiteSpace(instanceName))
            return Task.CompletedTask;

        var entry = AccountCatalog.Find(_catalog, instanceName);
        if (entry is null)
            return Task.CompletedTask;

        if (_open.TryGetValue(entry.InstanceName, out var existing))
        {
            _catalog.ActiveInstanceName = entry.InstanceName;
            AccountCatalog.Save(_rootOptions, _catalog);
            existing.ViewModel.PrepareAccountSwitch();
            RebuildSlots();
            SetAccountRailOpen(false);
            _windows?.Activate(existing.ViewModel);
            // Runs after the switch so the target is excluded, while other open sessions that
            // ShouldKeep rejects are closed and dropped from the catalog.
            DiscardUnregisteredExcept(entry.InstanceName);
            return Task.CompletedTask;
        }

        _catalog.ActiveInstanceName = entry.InstanceName;
        AccountCatalog.Save(_rootOptions, _catalog);
        var session = GetOrCreateOpen(entry);
        session.ViewModel.PrepareAccountSwitch();
        RebuildSlots();
        SetAccountRailOpen(false);
        _windows?.Present(session.ViewModel);
        DiscardUnregisteredExcept(entry.InstanceName);
        return Task.CompletedTask;
    }

    public async Task DeleteAccountAsync(string? instanceName)
    {
        if (string.IsNullOrWhiteSpace(instanceName))
            return;

        var entry = AccountCatalog.Find(_catalog, instanceName);
        if (entry is null)
            return;

        // When no other account exists, the only account is wiped and reopened rather than
        // removed, so the catalog never ends up empty through this path.
        var fallback = _catalog.Accounts.FirstOrDefault(
            item => !AccountCatalog.InstanceNameComparer.Equals(item.InstanceName, entry.InstanceName));
        if (fallback is null)
        {
            await ResetOnlyAccountAsync(entry).ConfigureAwait(true);
            return;
        }

        // The switch runs first so the deleted account is not active when removed. Its
        // DiscardUnregisteredExcept may already close the deleted session if it has no
        // credentials, and then the lookup below finds nothing.
        if (AccountCatalog.InstanceNameComparer.Equals(_catalog.ActiveInstanceName, entry.InstanceName))
            await SwitchToAsync(fallback.InstanceName).ConfigureAwait(true);

        if (_open.TryGetValue(entry.InstanceName, out var session))
        {
            var viewModel = session.ViewModel;
            await CloseSessionAsync(viewModel).ConfigureAwait(true);
            _windows?.Close(viewModel);
        }

        // CloseSessionAsync may already have removed the entry for a throwaway session; RemoveAll
        // then matches nothing.
        _catalog.Accounts.RemoveAll(item => AccountCatalog.InstanceNameComparer.Equals(item.InstanceName, entry.InstanceName));
        if (!AccountCatalog.Contains(_catalog, _catalog.ActiveInstanceName))
            _catalog.ActiveInstanceName = _catalog.Accounts[0].InstanceName;

        AccountCatalog.Save(_rootOptions, _catalog);
        // Files are deleted only after the catalog without this account has been saved.
        DeleteAccountStorage(entry);
        RebuildSlots();
    }

    /// <summary>
    /// CloseSessionAsync removes a throwaway entry and then rebuilds slots. With the catalog empty,
    /// pruning adds the legacy entry, so the check below finds the account missing, clears that
    /// legacy entry and puts this one back as the only account. A legacy account is never removed,
    /// because ShouldKeep keeps it.
    /// </summary>
    private async Task ResetOnlyAccountAsync(AccountCatalogEntry entry)
    {
        if (_open.TryGetValue(entry.InstanceName, out var session))
        {
            var viewModel = session.ViewModel;
            await CloseSessionAsync(viewModel).ConfigureAwait(true);
            _windows?.Close(viewModel);
        }

        if (!AccountCatalog.Contains(_catalog, entry.InstanceName))
        {
            _catalog.Accounts.Clear();
            _catalog.Accounts.Add(entry);
        }

        // The storage is wiped and a fresh session is opened under the same instance name.
        DeleteAccountStorage(entry);
        _catalog.ActiveInstanceName = entry.InstanceName;
        AccountCatalog.Save(_rootOptions, _catalog);

        var reopened = GetOrCreateOpen(entry);
        reopened.ViewModel.PrepareAccountSwitch();
        RebuildSlots();
        _windows?.Present(reopened.ViewModel);
    }

    private void DeleteAccountStorage(AccountCatalogEntry entry)
    {
        // A non-legacy account owns the folder DataDirectory/instances/<name>, which is removed
        // whole. The legacy slot shares DataDirectory itself, so only the listed credential and
        // database files are deleted there.
        if (!entry.UseLegacyRoot)
        {
            var folder = Path.Combine(_rootOptions.DataDirectory, "instances", entry.InstanceName);
            try
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, recursive: true);
            }
            catch
            {
                // Best-effort delete of the instance folder.
            }
            return;
        }

        foreach (var file in new[] { "credentials.bin", "credentials.key", "signalcpf.db", "signalcpf.db-wal", "signalcpf.db-shm" })
        {
            // Errors are caught per file, so one locked file does not stop the rest from being
            // removed.
            try
            {
                var path = Path.Combine(_rootOptions.DataDirectory, file);
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // Best-effort wipe for the legacy default slot.
            }
        }
    }

    /// <summary>
    /// Does nothing for a view model that is not open; otherwise it makes the account active,
    /// closes the rail and activates its window.
    /// </summary>
    public void MarkRegistered(MainViewModel viewModel)
    {
        var session = FindOpen(viewModel);
        if (session is null)
            return;

        _catalog.ActiveInstanceName = session.InstanceName;
        AccountCatalog.Save(_rootOptions, _catalog);
        RebuildSlots();
        SetAccountRailOpen(false);
        _windows?.Activate(viewModel);
    }

    /// <summary>
    /// A session is kept if it uses the legacy root, is registered or has stored credentials. A
    /// session failing all three is treated as throwaway, and closing it also removes its catalog
    /// entry.
    /// </summary>
    private bool ShouldKeep(AccountSession session)
    {
        return session.Entry.UseLegacyRoot
            || session.ViewModel.IsRegistered
            || AccountCatalog.HasCredentials(session.Entry, _rootOptions);
    }

    private void DiscardUnregisteredExcept(string keepInstanceName)
    {
        // Snapshot, because CloseSessionAsync removes from _open. The close is started without
        // awaiting, but the removal from _open and the catalog happens before its first await.
        foreach (var session in _open.Values.ToArray())
        {
            if (AccountCatalog.InstanceNameComparer.Equals(session.InstanceName, keepInstanceName))
                continue;

            if (!ShouldKeep(session))
                _ = CloseSessionAsync(session.ViewModel);
        }
    }

    public void NotifyReady(MainViewModel viewModel)
    {
        SyncLabel(FindOpen(viewModel));
    }

    /// <summary>
    /// Focus makes the account active, with two exceptions: an unregistered window does not take
    /// over while any registered session is open, and nothing is saved when the account is already
    /// active.
    /// </summary>
    public void NotifyFocused(MainViewModel viewModel)
    {
        var session = FindOpen(viewModel);
        if (session is null)
            return;

        if (!session.ViewModel.IsRegistered && _open.Values.Any(other => other.ViewModel.IsRegistered))
            return;

        if (AccountCatalog.InstanceNameComparer.Equals(_catalog.ActiveInstanceName, session.InstanceName))
            return;

        _catalog.ActiveInstanceName = session.InstanceName;
        AccountCatalog.Save(_rootOptions, _catalog);
        RebuildSlots();
    }

    public async Task CloseSessionAsync(MainViewModel viewModel)
    {
        var session = FindOpen(viewModel);
        if (session is null)
            return;

        // Removal and unsubscribing happen before any await, so lookups stop finding the session
        // immediately.
        _open.Remove(session.InstanceName);
        session.ViewModel.PropertyChanged -= OnViewModelChanged;

        if (!ShouldKeep(session))
        {
            _catalog.Accounts.RemoveAll(item => AccountCatalog.InstanceNameComparer.Equals(item.InstanceName, session.InstanceName));
            AccountCatalog.Save(_rootOptions, _catalog);
            _windows?.Close(session.ViewModel);
        }

        // Slots are rebuilt even if shutdown or disposal throws; the exception still reaches the
        // caller.
        try
        {
            await session.ViewModel.ShutdownAsync().ConfigureAwait(true);
            await session.App.DisposeAsync().ConfigureAwait(true);
        }
        finally
        {
            RebuildSlots();
        }
    }

    /// <summary>
    /// Does not save the catalog or rebuild slots. Errors are swallowed per session so each session
    /// still gets a shutdown attempt.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        foreach (var session in _open.Values.ToArray())
        {
            session.ViewModel.PropertyChanged -= OnViewModelChanged;
            try
            {
                await session.ViewModel.ShutdownAsync().ConfigureAwait(false);
                await session.App.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                // Best-effort shutdown during app exit.
            }
        }

        _open.Clear();
    }

    /// <summary>
    /// Returns the open session if there is one. Otherwise it opens the app, builds a view model on
    /// app.Client tied to this workspace, subscribes and registers the session. Registering in
    /// _open before SyncLabel matters: SyncLabel's RebuildSlots prunes entries that are not open,
    /// so a new unsigned account would otherwise be dropped.
    /// </summary>
    private AccountSession GetOrCreateOpen(AccountCatalogEntry entry)
    {
        if (_open.TryGetValue(entry.InstanceName, out var existing))
            return existing;

        var app = AccountCatalog.OpenApp(entry, _rootOptions);
        var viewModel = new MainViewModel(app.Client);
        viewModel.AttachAccountWorkspace(this);
        var session = new AccountSession(entry, app, viewModel);
        viewModel.PropertyChanged += OnViewModelChanged;
        _open[entry.InstanceName] = session;
        SyncLabel(session);
        return session;
    }

    private AccountSession? FindOpen(MainViewModel viewModel) =>
        _open.Values.FirstOrDefault(session => ReferenceEquals(session.ViewModel, viewModel));

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not MainViewModel viewModel)
            return;

        // Only properties that feed the title, subtitle, unread count or online flag trigger a
        // refresh.
        if (e.PropertyName is
            nameof(MainViewModel.IsRegistered)
            or nameof(MainViewModel.OwnPhoneNumber)
            or nameof(MainViewModel.OwnProfileName)
            or nameof(MainViewModel.DeviceName)
            or nameof(MainViewModel.UnreadBadgeCount))
        {
            SyncLabel(FindOpen(viewModel));
        }
    }

    /// <summary>
    /// Title is the first non-blank of profile name, phone number, device name (only when
    /// registered), stored display name, then the legacy label or instance name. For example, an
    /// unregistered account with no profile or phone and the stored not-signed-in name gets that
    /// name as its title.
    /// </summary>
    private void SyncLabel(AccountSession? session)
    {
        if (session is null)
            return;

        var viewModel = session.ViewModel;
        var title = FirstNonEmpty(
            viewModel.OwnProfileName,
            viewModel.OwnPhoneNumber,
            viewModel.IsRegistered ? viewModel.DeviceName : null,
            session.Entry.DisplayName,
            session.Entry.UseLegacyRoot ? "默认账号" : session.InstanceName);
        var subtitle = FirstNonEmpty(
            viewModel.OwnPhoneNumber,
            viewModel.IsRegistered ? "已登录" : "未登录",
            session.InstanceName);

        // The title is saved back to the entry so a closed slot, rebuilt from the catalog, still
        // shows it.
        if (!string.Equals(session.Entry.DisplayName, title, StringComparison.Ordinal))
        {
            session.Entry.DisplayName = title;
            AccountCatalog.Save(_rootOptions, _catalog);
        }

        // Rebuilding first ensures the slot for this session exists before it is updated.
        RebuildSlots();

        var slot = Accounts.FirstOrDefault(item =>
            AccountCatalog.InstanceNameComparer.Equals(item.InstanceName, session.InstanceName));
        if (slot is null)
            return;

        slot.Title = title;
        slot.Subtitle = subtitle;
        slot.UnreadCount = viewModel.UnreadBadgeCount;
        slot.IsOnline = viewModel.IsRegistered;
        // The unread count is saved so RebuildSlots can show it on the slot while the session is
        // closed.
        if (session.Entry.LastUnread != viewModel.UnreadBadgeCount)
        {
            session.Entry.LastUnread = viewModel.UnreadBadgeCount;
            AccountCatalog.Save(_rootOptions, _catalog);
        }
    }

    /// <summary>
    /// Existing slots keep their position, slots whose account left the catalog are removed and new
    /// accounts are appended in catalog order. The removal loop runs backwards so RemoveAt does not
    /// shift indices still to be visited.
    /// </summary>
    private void RebuildSlots()
    {
        PruneUnsignedAccounts();

        for (var i = Accounts.Count - 1; i >= 0; i--)
        {
            if (AccountCatalog.Find(_catalog, Accounts[i].InstanceName) is null)
                Accounts.RemoveAt(i);
        }

        foreach (var entry in _catalog.Accounts)
        {
            var slot = Accounts.FirstOrDefault(item =>
                AccountCatalog.InstanceNameComparer.Equals(item.InstanceName, entry.InstanceName));
            if (slot is null)
            {
                slot = new AccountSlotViewModel(
                    entry.InstanceName,
                    entry.UseLegacyRoot,
                    _switchCommand,
                    _deleteCommand)
                {
                    Title = entry.DisplayName ?? (entry.UseLegacyRoot ? "默认账号" : entry.InstanceName),
                    Subtitle = entry.UseLegacyRoot ? "本机默认数据目录" : entry.InstanceName,
                };
                Accounts.Add(slot);
            }

            slot.IsCurrent = AccountCatalog.InstanceNameComparer.Equals(entry.InstanceName, _catalog.ActiveInstanceName);
            slot.IsOpen = _open.ContainsKey(entry.InstanceName);
            // A closed account is shown offline with the unread count last saved by SyncLabel.
            if (!slot.IsOpen)
            {
                slot.IsOnline = false;
                slot.UnreadCount = entry.LastUnread;
            }

            if (string.IsNullOrWhiteSpace(slot.Title))
                slot.Title = entry.DisplayName ?? entry.InstanceName;
        }
    }

    /// <summary>
    /// Drops entries that are not active, not open and have no credentials, walking backwards to
    /// keep indices valid. If that empties the catalog, a legacy-root entry is added and made
    /// active. The catalog is saved only when something changed.
    /// </summary>
    private void PruneUnsignedAccounts()
    {
        var changed = false;
        for (var i = _catalog.Accounts.Count - 1; i >= 0; i--)
        {
            var entry = _catalog.Accounts[i];
            var isActive = AccountCatalog.InstanceNameComparer.Equals(entry.InstanceName, _catalog.ActiveInstanceName);
            if (isActive || _open.ContainsKey(entry.InstanceName))
                continue;

            if (AccountCatalog.HasCredentials(entry, _rootOptions))
                continue;

            _catalog.Accounts.RemoveAt(i);
            changed = true;
        }

        if (_catalog.Accounts.Count == 0)
        {
            _catalog.Accounts.Add(new AccountCatalogEntry { InstanceName = AccountCatalog.LegacyInstanceName, UseLegacyRoot = true });
            _catalog.ActiveInstanceName = AccountCatalog.LegacyInstanceName;
            changed = true;
        }

        if (changed)
            AccountCatalog.Save(_rootOptions, _catalog);
    }

    /// <summary>
    /// Returns the first non-blank value trimmed; if all values are blank or null, it returns a
    /// fixed fallback label.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return "账号";
    }
}
