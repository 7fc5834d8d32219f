/*
 * Builds HttpWebRequest objects that carry the shared credentials and a fixed api-version header,
 * so callers supply only the address and HTTP method.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;

namespace AzureHpcWebApi
{
    /// <summary>
    /// Utility class for creating HttpWebRequest objects
    /// </summary>
    public static class RequestFactory
    {
        /// <summary>
        /// Static, so every request built afterwards shares it; Scheduler.Connect replaces it with
        /// a NetworkCredential.
        /// </summary>
        static ICredentials _credentials = null;

        /// <summary>
        /// Credentials to set on each HttpWebRequest
        /// </summary>
        public static ICredentials Credentials
        {
            get { return _credentials; }
            set { _credentials = value; }
        }

        /// <summary>
        /// Fits the certificate validation callback signature and accepts a certificate only when
        /// no SSL policy errors were reported.
        /// </summary>
        public static bool DisableTrustChainEnforecment(Object obj, X509Certificate cert, X509Chain chain, SslPolicyErrors err)
        {
            return err == SslPolicyErrors.None;
        }

        public static HttpWebRequest CreateRequest(string uri, string method)
        {
            HttpWebRequest request = WebRequest.Create(uri) as HttpWebRequest;
            // Credentials are copied onto the request when it is built, so later changes apply
            // only to new requests.
            request.Credentials = Credentials;
            request.Headers["api-version"] = "2011-11-01";
            request.Method = method;
            return request;
        }
    }
}
