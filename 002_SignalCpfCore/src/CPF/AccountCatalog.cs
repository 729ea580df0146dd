/*
 * Keeps a JSON catalog of account instances in the data directory and reconciles it with the
 * folders and credential files on disk. LoadOrCreate reads accounts.json, cleans the entries with
 * Normalize, adds on-disk accounts with MergeDiscovered, then repairs the active name so it points
 * at a listed entry. Save normalizes again before writing, so the file never holds invalid or
 * duplicate names. An entry lives either in the root data directory (legacy) or in
 * "instances/<name>", and HasCredentials and OpenApp both pick the directory the same way.
 */
using System.Text.Json;
using SignalCpf.Core.Options;

namespace SignalCpf;

public sealed class AccountCatalogState
{
    public string ActiveInstanceName { get; set; } = "default";
    public List<AccountCatalogEntry> Accounts { get; set; } = new();
}

public sealed class AccountCatalogEntry
{
    public bool UseLegacyRoot { get; set; }
    public string? DisplayName { get; set; }
    public int LastUnread { get; set; }
    public string InstanceName { get; set; } = "";
}

public static class AccountCatalog
{
    public const string LegacyInstanceName = "default";
    public const string CatalogFileName = "accounts.json";

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Where '\\' is the path separator, names that differ only in case count as one instance;
    /// elsewhere the comparison is exact. Find, NextInstanceName, Normalize and the discovery sort
    /// all use this comparer.
    /// </summary>
    public static StringComparer InstanceNameComparer { get; } =
        Path.DirectorySeparatorChar == '\\' ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    public static string CatalogPath(SignalServerOptions options)
        => Path.Combine(options.DataDirectory, CatalogFileName);

    public static bool HasLegacyCredentials(SignalServerOptions options)
        => File.Exists(Path.Combine(options.DataDirectory, "credentials.bin"));

    public static bool HasCredentials(AccountCatalogEntry entry, SignalServerOptions rootOptions)
    {
        // The legacy entry checks the root directory and ignores its InstanceName; any other entry
        // checks its own folder under "instances".
        var directory = entry.UseLegacyRoot
            ? rootOptions.DataDirectory
            : Path.Combine(rootOptions.DataDirectory, "instances", entry.InstanceName);
        return File.Exists(Path.Combine(directory, "credentials.bin"));
    }

    public static IReadOnlyList<string> DiscoverIsolatedInstanceNames(SignalServerOptions options)
    {
        var instancesDirectory = Path.Combine(options.DataDirectory, "instances");
        if (!Directory.Exists(instancesDirectory))
        {
            return Array.Empty<string>();
        }

        var names = new List<string>();
        foreach (var directory in Directory.GetDirectories(instancesDirectory))
        {
            // Folders whose names fail normalization are skipped. The rest are sorted so that new
            // entries are appended in a stable order.
            if (SignalCpfApp.TryNormalizeInstanceName(Path.GetFileName(directory), out var name))
            {
                names.Add(name);
            }
        }
        names.Sort(InstanceNameComparer);
        return names;
    }

    public static AccountCatalogState LoadOrCreate(SignalServerOptions options)
    {
        Directory.CreateDirectory(options.DataDirectory);
        var path = CatalogPath(options);
        AccountCatalogState state;
        if (File.Exists(path))
        {
            try
            {
                // A JSON literal null yields null and malformed JSON throws JsonException; both
                // fall back to an empty state. Read errors from the file system are not caught.
                state = JsonSerializer.Deserialize<AccountCatalogState>(File.ReadAllText(path), JsonOpts)
                        ?? new AccountCatalogState();
            }
            catch (JsonException)
            {
                state = new AccountCatalogState();
            }
        }
        else
        {
            state = new AccountCatalogState();
        }

        // Normalize runs first so that the Contains checks inside MergeDiscovered compare
        // normalized names.
        Normalize(state);
        MergeDiscovered(state, options);
        if (state.Accounts.Count == 0)
        {
            state.Accounts.Add(new AccountCatalogEntry { InstanceName = LegacyInstanceName, UseLegacyRoot = true });
        }
        // An active name can be valid yet missing from the list. For example, "account-5" when
        // only "default" and "account-2" exist falls back to "default".
        if (!Contains(state, state.ActiveInstanceName))
        {
            state.ActiveInstanceName = state.Accounts[0].InstanceName;
        }
        return state;
    }

    public static void Save(SignalServerOptions options, AccountCatalogState state)
    {
        Normalize(state);
        Directory.CreateDirectory(options.DataDirectory);
        var json = JsonSerializer.Serialize(state, JsonOpts);
        File.WriteAllText(CatalogPath(options), json);
    }

    public static AccountCatalogEntry? Find(AccountCatalogState state, string instanceName)
        => state.Accounts.FirstOrDefault(entry => InstanceNameComparer.Equals(entry.InstanceName, instanceName));

    public static bool Contains(AccountCatalogState state, string instanceName)
        => Find(state, instanceName) is not null;

    public static string NextInstanceName(IEnumerable<string> existing)
    {
        var taken = new HashSet<string>(existing, InstanceNameComparer);
        // Numbering starts at 2. With existing names {"default", "account-2", "Account-3"}, a
        // case-insensitive comparer returns "account-4" and an ordinal comparer returns
        // "account-3". After 9,998 taken candidates, an 8-hex-digit GUID suffix is used instead.
        for (int i = 2; i < 10000; i++)
        {
            var candidate = "account-" + i;
            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }
        return "account-" + Guid.NewGuid().ToString("N").Substring(0, 8);
    }

    public static SignalCpfApp OpenApp(AccountCatalogEntry entry, SignalServerOptions rootOptions)
    {
        if (entry.UseLegacyRoot)
        {
            return SignalCpfApp.Create(rootOptions);
        }
        return SignalCpfApp.CreateIsolated(entry.InstanceName, rootOptions);
    }

    private static void MergeDiscovered(AccountCatalogState state, SignalServerOptions options)
    {
        // The legacy entry is inserted at the front only when the root holds credentials.bin or
        // the list is empty.
        if (!Contains(state, LegacyInstanceName) &&
            (HasLegacyCredentials(options) || state.Accounts.Count == 0))
        {
            state.Accounts.Insert(0, new AccountCatalogEntry { InstanceName = LegacyInstanceName, UseLegacyRoot = true });
        }

        foreach (var name in DiscoverIsolatedInstanceNames(options))
        {
            if (!Contains(state, name))
            {
                state.Accounts.Add(new AccountCatalogEntry { InstanceName = name, UseLegacyRoot = false });
            }
        }
    }

    private static void Normalize(AccountCatalogState state)
    {
        var accounts = new List<AccountCatalogEntry>();
        foreach (var entry in state.Accounts)
        {
            // When names collide under the comparer, the first entry wins. A kept entry's name is
            // rewritten to its normalized form.
            if (SignalCpfApp.TryNormalizeInstanceName(entry.InstanceName, out var name) &&
                !accounts.Any(existing => InstanceNameComparer.Equals(existing.InstanceName, name)))
            {
                entry.InstanceName = name;
                accounts.Add(entry);
            }
        }
        state.Accounts = accounts;

        // An active name that fails normalization becomes the first kept entry's name, or
        // LegacyInstanceName when none are left.
        if (!SignalCpfApp.TryNormalizeInstanceName(state.ActiveInstanceName, out var active))
        {
            active = accounts.Count > 0 ? accounts[0].InstanceName : LegacyInstanceName;
        }
        state.ActiveInstanceName = active;
    }
}
