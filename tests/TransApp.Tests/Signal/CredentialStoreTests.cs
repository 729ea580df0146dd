/*
 * Tests that EncryptedCredentialStore writes account credentials encrypted under a key file in its
 * directory, and that a second instance on the same directory reads them back. It also checks that
 * replacing the key file makes loading fail and that clearing leaves nothing to load. The test
 * uses its own temporary directory, which Dispose deletes.
 */
using System.Security.Cryptography;
using SignalCpf.Storage;
using Xunit;

namespace TransApp.Tests.Signal;

public class CredentialStoreTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "signal-cred-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Any cleanup error is swallowed, so a missing or locked directory does not fail the test.
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public async Task Saved_Credentials_AreReadBackByAnotherInstance_ButNotWithAnotherKeyFile()
    {
        var saved = new AccountCredentials
        {
            Aci = "5b0a2e4c-1d2f-4a57-9c3e-2f6a7b8c9d01",
            Pni = "PNI:0f1e2d3c-4b5a-4968-8776-a5b4c3d2e1f0",
            Number = "+15550100",
            DeviceId = 2,
            Password = "secret-password",
            ProfileKey = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray(),
        };
        await new EncryptedCredentialStore(_dir).SaveAsync(saved);
        Assert.DoesNotContain("secret-password", File.ReadAllText(Path.Combine(_dir, "credentials.bin")));

        var other = new EncryptedCredentialStore(_dir);
        var loaded = await other.LoadAsync();
        Assert.NotNull(loaded);
        Assert.Equal(saved.Password, loaded!.Password);
        Assert.Equal(saved.ProfileKey, loaded.ProfileKey);
        var status = other.ToAccountStatus(loaded);
        Assert.True(status.IsRegistered);
        Assert.Equal((saved.Aci, saved.DeviceId, saved.Number), (status.ServiceId, status.DeviceId, status.Number));

        // Overwriting credentials.key with 32 random bytes leaves the stored data undecryptable,
        // so loading must throw a CryptographicException or a subtype of it.
        File.WriteAllBytes(Path.Combine(_dir, "credentials.key"), RandomNumberGenerator.GetBytes(32));
        await Assert.ThrowsAnyAsync<CryptographicException>(() => new EncryptedCredentialStore(_dir).LoadAsync());

        await other.ClearAsync();
        // After ClearAsync, a new instance is expected to return null rather than throw.
        Assert.Null(await new EncryptedCredentialStore(_dir).LoadAsync());
    }
}
