/*
 * Answers NSUrlSession server-trust challenges, adding a root certificate taken from
 * SignalCertificateAuthority as an extra trust anchor. Other challenge types go to default
 * handling. For server trust, CompleteChallenge adds the anchor and evaluates. A passing trust is
 * answered with a credential built from it; otherwise the challenge falls back to default
 * handling. The root certificate object is built once and reused.
 */
using Foundation;
using Security;
using SignalCpf.Net.Tls;
using System;

namespace WelvoTecApp.OSX.Helpers.Mac
{
    internal static class MacSignalTls
    {
        /// <summary>
        /// Lazy is thread-safe by default, so LoadRoot runs once, on the first server-trust
        /// challenge.
        /// </summary>
        private static readonly Lazy<SecCertificate> Root = new Lazy<SecCertificate>(LoadRoot);

        public static void CompleteChallenge(NSUrlAuthenticationChallenge challenge, Action<NSUrlSessionAuthChallengeDisposition, NSUrlCredential> completionHandler)
        {
            var space = challenge.ProtectionSpace;
            var trust = space.ServerSecTrust;
            if (space.AuthenticationMethod != NSUrlProtectionSpace.AuthenticationMethodServerTrust || trust == null)
            {
                completionHandler(NSUrlSessionAuthChallengeDisposition.PerformDefaultHandling, null);
                return;
            }

            PinSignalAnchor(trust);

            if (EvaluateAfterPin(trust))
            {
                completionHandler(NSUrlSessionAuthChallengeDisposition.UseCredential, NSUrlCredential.FromTrust(trust));
                return;
            }

            // The system then decides the challenge with its own default rules.
            completionHandler(NSUrlSessionAuthChallengeDisposition.PerformDefaultHandling, null);
        }

        private static void PinSignalAnchor(SecTrust trust)
        {
            // With anchors-only false the system roots stay trusted alongside this one, so a chain
            // ending at either passes.
            trust.SetAnchorCertificates(new[] { Root.Value });
            trust.SetAnchorCertificatesOnly(false);
        }

        private static bool EvaluateAfterPin(SecTrust trust)
        {
            try
            {
                // A false result or a thrown exception here falls through to the older
                // result-based Evaluate, where only Unspecified or Proceed count as trusted.
                if (trust.Evaluate(out var err) && err == null)
                {
                    return true;
                }
            }
            catch
            {
            }

            var result = trust.Evaluate();

            return result == SecTrustResult.Unspecified
                || result == SecTrustResult.Proceed;
        }

        private static bool IsSignalHost(string? host)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            return host.Equals("signal.org", StringComparison.OrdinalIgnoreCase)
                || host.EndsWith(".signal.org", StringComparison.OrdinalIgnoreCase);
        }

        private static SecCertificate LoadRoot()
        {
            // Wraps the managed certificate's raw bytes in an NSData to build the native
            // SecCertificate.
            return new SecCertificate(NSData.FromArray(SignalCertificateAuthority.RootCertificate.RawData));
        }
    }
}
