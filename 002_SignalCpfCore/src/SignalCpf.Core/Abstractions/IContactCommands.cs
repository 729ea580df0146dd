/*
 * Contact operations: listing, upserting and syncing contacts, directory lookup by username or
 * phone number, and per-conversation nickname, note, about and username. It also covers safety
 * numbers and identity verification.
 */
using SignalCpf.Core.Models;
namespace SignalCpf.Core.Abstractions;

public interface IContactCommands
{
    Task<IReadOnlyList<ContactInfo>>
        ListContactsAsync(CancellationToken cancellationToken = default);

    Task UpsertContactAsync(ContactInfo contact, CancellationToken cancellationToken = default);

    /// <summary>从本地存储重新同步联系人。</summary>
    Task SyncContactsFromStorageAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Both lookups return a DirectoryLookup value: one by username, the other by an e164 phone
    /// string.
    /// </summary>
    Task<DirectoryLookup> LookupUsernameAsync(string username,
        CancellationToken cancellationToken = default);

    /// <summary>按手机号查找。</summary>
    Task<DirectoryLookup> LookupPhoneAsync(string e164,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// nickname is nullable, so null can be passed as well as text. The same applies to note in
    /// SetContactNoteAsync.
    /// </summary>
    Task SetContactNicknameAsync(string conversationId,
        string? nickname,
        CancellationToken cancellationToken = default);

    Task<string?> GetContactNicknameAsync(string conversationId,
        CancellationToken cancellationToken = default);

    Task SetContactNoteAsync(string conversationId,
        string? note,
        CancellationToken cancellationToken = default);

    Task<string?> GetContactNoteAsync(string conversationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Like the nickname, note and username getters, this returns a nullable string, so callers
    /// must handle null.
    /// </summary>
    Task<string?> GetContactAboutAsync(string conversationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 查联系人的用户名。
    /// 没有返回 null。
    /// </summary>
    Task<string?> GetContactUsernameAsync(string conversationId,
        CancellationToken cancellationToken = default);

    Task<SafetyNumber> GetSafetyNumberAsync(string conversationId,
        CancellationToken cancellationToken = default);

    Task<IdentityTrust> GetIdentityTrustAsync(string conversationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// verified defaults to true, so passing false is the only way to ask for the verified mark to
    /// be removed.
    /// </summary>
    Task MarkIdentityVerifiedAsync(string conversationId,
        bool verified = true,
        CancellationToken cancellationToken = default);
}
