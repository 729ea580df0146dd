/*
 * Checks, at most once per process, whether NSec can create an X25519 key. The first call runs the
 * probe through Lazy. The caught exception, or null on success, is cached and returned to every
 * later caller.
 */
using NSec.Cryptography;

namespace SignalCpf.Protocol.Crypto;

/// <summary>NSec（libsodium）能否在本机用；不能时调用方回落到 BouncyCastle。</summary>
public static class NSecAvailability
{
    private static readonly Lazy<Exception?> Probe = new(() =>
    {
        try
        {
            using var key = Key.Create(KeyAgreementAlgorithm.X25519);
            return null;
        }
        catch (Exception ex)
        {
            return ex;
        }
    });

    public static bool TryX25519(out Exception? error)
    {
        error = Probe.Value;
        return error is null;
    }
}
