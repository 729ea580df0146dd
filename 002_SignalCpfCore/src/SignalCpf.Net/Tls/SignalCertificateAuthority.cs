using System.Security.Cryptography.X509Certificates;

namespace SignalCpf.Net.Tls;

public static class SignalCertificateAuthority
{
    // Signal 服务器的 CA：环境变量 SIGNAL_CA_PEM 指向的 PEM 文件；没设置时为 null
    public static X509Certificate2? RootCertificate { get; } = Load(Environment.GetEnvironmentVariable("SIGNAL_CA_PEM"));

    private static X509Certificate2? Load(string? pemPath)
        => string.IsNullOrEmpty(pemPath) ? null : X509Certificate2.CreateFromPem(File.ReadAllText(pemPath));
}
