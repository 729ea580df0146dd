/*
 * Validates an account entropy pool string and derives a 32-byte master key from it with
 * HKDF-SHA256, an empty salt and a fixed info label. ResolveMasterKey prefers an existing 32-byte
 * key and otherwise derives one.
 */
using System.Security.Cryptography;
using System.Text;

namespace SignalCpf.Protocol.Crypto;

/// <summary>Account Entropy Pool：64 个 [a-z0-9] 字符；主密钥 = HKDF(AEP, "20240801_SIGNAL_SVR_MASTER_KEY", 32)。</summary>
public static class AccountEntropyPool
{
    public const int Length = 64;

    /// <summary>
    /// Uppercase letters fail, as does any length other than 64.
    /// </summary>
    public static bool IsValid(string? aep) =>
        aep is { Length: Length } && aep.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9');

    /// <summary>
    /// Does not validate its input, so ResolveMasterKey checks IsValid first.
    /// </summary>
    public static byte[] DeriveMasterKey(string aep) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.ASCII.GetBytes(aep), 32, Array.Empty<byte>(),
            Encoding.ASCII.GetBytes("20240801_SIGNAL_SVR_MASTER_KEY"));

    /// <summary>有 32 字节主密钥就用它，否则由 AEP 派生；都没有时返回 null。</summary>
    public static byte[]? ResolveMasterKey(byte[]? masterKey, string? aep) =>
        masterKey is { Length: 32 } ? masterKey : IsValid(aep) ? DeriveMasterKey(aep!) : null;
}
