/*
 * Gives the same certificate rule to two client styles: a RestSharp-style callback and an
 * HttpClient-handler callback.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace TransApp.Core.Utils
{
    // 证书校验：线路服务器按地址访问，证书链必须可信，主机名也必须相符
    public static class CertUtil
    {
        public static RemoteCertificateValidationCallback CreateRestSharpValidation()
        {
            return (sender, certificate, chain, errors) => IsTrusted(errors);
        }

        public static Func<HttpRequestMessage, X509Certificate2, X509Chain, SslPolicyErrors, bool> CreateValidationCallback()
        {
            return (request, certificate, chain, errors) => IsTrusted(errors);
        }

        private static bool IsTrusted(SslPolicyErrors errors)
        {
            // Only SslPolicyErrors.None passes. There is no exception list or pinning, so any
            // error flag rejects the connection.
            return errors == SslPolicyErrors.None;
        }
    }
}
