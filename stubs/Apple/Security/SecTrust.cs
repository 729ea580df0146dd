// 替身（stand-in）：苹果 Security 框架（macOS）的证书信任评估；用 .NET 的 X509Chain 真的校验证书链。只有 004_evmetia 调用的成员。
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Foundation;

namespace Security
{
    public enum SecTrustResult { Proceed = 1, Unspecified = 4, RecoverableTrustFailure = 5 }

    public class SecCertificate : NSObject
    {
        internal readonly X509Certificate2 Certificate;

        public SecCertificate(NSData data) => Certificate = X509CertificateLoader.LoadCertificate(data.ToArray());
    }

    // 一次 TLS 握手里服务器给出的证书链，和系统（.NET）校验的结论
    public class SecTrust : NSObject
    {
        private readonly X509Certificate2 leaf;
        private readonly X509Certificate2[] intermediates;
        private readonly SslPolicyErrors errors;
        private SecCertificate[] anchors = [];
        private bool anchorsOnly;

        internal SecTrust(X509Certificate2 leaf, X509Chain? chain, SslPolicyErrors errors)
        {
            this.leaf = leaf;
            this.errors = errors;
            intermediates = chain?.ChainElements.Select(e => e.Certificate).ToArray() ?? [];
        }

        // 和苹果一样：设了锚点后只信锚点，除非再 SetAnchorCertificatesOnly(false)
        public void SetAnchorCertificates(SecCertificate[] certificates)
        {
            anchors = certificates;
            anchorsOnly = true;
        }

        public void SetAnchorCertificatesOnly(bool anchorCertificatesOnly) => anchorsOnly = anchorCertificatesOnly;

        /// <summary>
        /// Success is only ever Unspecified and failure only RecoverableTrustFailure here; Apple's
        /// evaluation can also give Proceed, FatalTrustFailure and other results.
        /// </summary>
        public SecTrustResult Evaluate() => IsTrusted() ? SecTrustResult.Unspecified : SecTrustResult.RecoverableTrustFailure;

        public bool Evaluate(out NSError? error)
        {
            var trusted = IsTrusted();
            error = trusted ? null : new NSError("NSOSStatusErrorDomain", -67843, "The certificate was not trusted.");
            return trusted;
        }

        private bool IsTrusted()
        {
            if ((errors & (SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateNotAvailable)) != 0)
            {
                return false;
            }
            if (errors == SslPolicyErrors.None && !anchorsOnly)
            {
                return true;
            }
            if (anchors.Length == 0)
            {
                return false;
            }
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.CustomTrustStore.AddRange(anchors.Select(a => a.Certificate).ToArray());
            chain.ChainPolicy.ExtraStore.AddRange(intermediates);
            return chain.Build(leaf);
        }
    }
}
