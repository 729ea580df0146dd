using SignalCpf.Core.Models;

namespace SignalCpf.Storage
{
    /// <summary>
    /// Credential persistence abstraction.
    /// </summary>
    public interface ICredentialStore
    {
        /// <summary>Loads the stored credentials, or <c>null</c> if none are stored.</summary>
        Task<AccountCredentials?> LoadAsync(CancellationToken ct = default);

        /// <summary>Persists the credentials.</summary>
        Task SaveAsync(AccountCredentials credentials, CancellationToken ct = default);

        /// <summary>Removes stored credentials.</summary>
        Task ClearAsync(CancellationToken ct = default);

        /// <summary>Maps stored credentials to an <see cref="AccountStatus"/>.</summary>
        AccountStatus ToAccountStatus(AccountCredentials credentials);
    }
}
