/*
 * Lets TLS accept server certificates that chain to an extra root CA loaded from a PEM file. The
 * root is read once, when the class is first used. ShouldUseSignalCa requires both that root and
 * an official or staging profile. CreateCallback accepts certificates the system already trusts
 * and otherwise rebuilds the chain with the loaded root as the only anchor.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using SignalCpf.Core.Options;

namespace SignalCpf.Net.Tls;

public static class SignalCertificateAuthority
{
    // Signal 服务器的 CA：环境变量 SIGNAL_CA_PEM 指向的 PEM 文件；没设置时为 null
    public static X509Certificate2? RootCertificate { get; } = Load(Environment.GetEnvironmentVariable("SIGNAL_CA_PEM"));

    /// <summary>设了 CA、又连官方或 staging 时，用它来验证服务器证书。</summary>
    public static bool ShouldUseSignalCa(SignalServerOptions options) => RootCertificate is not null && options.IsOfficialLike;

    /// <summary>系统信任链不过时，再以 <see cref="RootCertificate"/> 为唯一根验证一次。</summary>
    public static RemoteCertificateValidationCallback CreateCallback() => (_, certificate, _, errors) =>
    {
        if (errors == SslPolicyErrors.None) return true;
        // Only a pure chain error is retried. A name mismatch, an unavailable certificate, or
        // chain errors combined with another flag make errors unequal, so the callback returns
        // false.
        if (certificate is null || RootCertificate is null || errors != SslPolicyErrors.RemoteCertificateChainErrors) return false;
        using var chain = new X509Chain();
        // CustomRootTrust ignores the system store, so RootCertificate is the only root that can
        // complete the chain.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(RootCertificate);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(new X509Certificate2(certificate));
    };

    /// <summary>
    /// A null or empty path leaves RootCertificate null, which turns off the custom check
    /// everywhere.
    /// </summary>
    private static X509Certificate2? Load(string? pemPath)
        => string.IsNullOrEmpty(pemPath) ? null : X509Certificate2.CreateFromPem(File.ReadAllText(pemPath));
}
