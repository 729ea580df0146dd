/*
 * Keeps one account's credentials encrypted on disk. SaveAsync serializes them to JSON and seals
 * them with AES-GCM under a key file that it creates on first use. LoadAsync reverses that, and
 * ClearAsync removes both files. All three methods wait on one semaphore, so within one instance
 * loads, saves and clears run one at a time. The blob layout is nonce at bytes 0–11, tag at 12–27
 * and ciphertext from 28, and both methods hard-code these offsets, so changing one side means
 * changing the other.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SignalCpf.Core.Models;

namespace SignalCpf.Storage
{
    /// <summary>
    /// 账号凭据存于数据目录的 <c>credentials.bin</c>：AccountCredentials 的 JSON，
    /// 用 <c>credentials.key</c> 里的 32 字节密钥做 AES-256-GCM（nonce 12 ‖ tag 16 ‖ 密文）。
    /// 密钥文件在第一次保存时生成；换了密钥文件就解不开（抛 <see cref="CryptographicException"/>）。
    /// </summary>
    public sealed class EncryptedCredentialStore : ICredentialStore
    {
        private readonly string _dataPath;
        private readonly string _keyPath;
        private readonly SemaphoreSlim _gate = new(1, 1);

        public EncryptedCredentialStore(string dataDirectory)
        {
            Directory.CreateDirectory(dataDirectory);
            _dataPath = Path.Combine(dataDirectory, "credentials.bin");
            _keyPath = Path.Combine(dataDirectory, "credentials.key");
        }

        public async Task<AccountCredentials?> LoadAsync(CancellationToken ct = default)
        {
            await _gate.WaitAsync(ct);
            try
            {
                // A missing file of either kind reads as "no account" rather than an error,
                // because a data file without its key can never be decrypted.
                if (!File.Exists(_dataPath) || !File.Exists(_keyPath)) return null;
                var key = await File.ReadAllBytesAsync(_keyPath, ct);
                var blob = await File.ReadAllBytesAsync(_dataPath, ct);
                // 28 is the 12-byte nonce plus the 16-byte tag; a shorter blob cannot hold them
                // and is treated as absent.
                if (blob.Length < 28) return null;
                var plain = new byte[blob.Length - 28];
                // The tag size must match the one SaveAsync used. A wrong key or an altered blob
                // makes Decrypt throw CryptographicException instead of returning null.
                using (var aes = new AesGcm(key, 16))
                    aes.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(28), blob.AsSpan(12, 16), plain);
                return JsonSerializer.Deserialize<AccountCredentials>(plain);
            }
            finally
            {
                _gate.Release();
            }
        }

        public async Task SaveAsync(AccountCredentials credentials, CancellationToken ct = default)
        {
            await _gate.WaitAsync(ct);
            try
            {
                byte[] key;
                if (File.Exists(_keyPath))
                {
                    key = await File.ReadAllBytesAsync(_keyPath, ct);
                }
                else
                {
                    // A key is generated only when no key file exists. Writing a different key
                    // later leaves any existing credentials.bin undecryptable.
                    key = RandomNumberGenerator.GetBytes(32);
                    await File.WriteAllBytesAsync(_keyPath, key, ct);
                }

                var plain = JsonSerializer.SerializeToUtf8Bytes(credentials);
                var blob = new byte[28 + plain.Length];
                // A fresh random nonce is drawn on every save, so repeated saves under the same
                // key do not share a nonce.
                RandomNumberGenerator.Fill(blob.AsSpan(0, 12));
                using (var aes = new AesGcm(key, 16))
                    aes.Encrypt(blob.AsSpan(0, 12), plain, blob.AsSpan(28), blob.AsSpan(12, 16));
                // The blob is written to a side file and then moved over the target, so an
                // interrupted write leaves the previous credentials.bin intact.
                var tmp = _dataPath + ".tmp";
                await File.WriteAllBytesAsync(tmp, blob, ct);
                File.Move(tmp, _dataPath, overwrite: true);
            }
            finally
            {
                _gate.Release();
            }
        }

        public async Task ClearAsync(CancellationToken ct = default)
        {
            await _gate.WaitAsync(ct);
            try
            {
                // File.Delete does not throw for a missing file, so clearing an already empty
                // store succeeds.
                File.Delete(_dataPath);
                File.Delete(_keyPath);
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// The logged-in flag is derived only from a non-blank Aci; the other fields are copied
        /// through unchanged.
        /// </summary>
        public AccountStatus ToAccountStatus(AccountCredentials credentials) =>
            new(!string.IsNullOrWhiteSpace(credentials.Aci),
                credentials.Aci,
                credentials.Pni,
                credentials.DeviceId,
                credentials.DeviceName,
                credentials.Number);
    }
}
