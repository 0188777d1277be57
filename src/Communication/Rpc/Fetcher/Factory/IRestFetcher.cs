using System;

namespace Shared.Communication.Rpc.Fetcher.Factory
{
    /// <summary>
    /// JSON requests to one server. A location is "METHOD:/path" relative to the server's URL.
    /// Error statuses throw the Http*Exception of the status (with the body), a rejected server
    /// certificate CertificateInvalidException, connection failures and timeouts IOException, an
    /// answer that is not the expected JSON FormatException.
    /// </summary>
    public interface IRestFetcher : IDisposable
    {
        /// <summary>
        /// Opens a TLS connection to check that the server is reachable and its certificate accepted.
        /// </summary>
        void Connect();

        /// <summary>
        /// Drops open connections; the next request connects anew.
        /// </summary>
        void ResetConnection();

        /// <summary>
        /// Sends data (null: no body) as JSON and reads the answer as TOut (an empty answer gives
        /// new TOut()). extraTimeout: seconds added to the usual timeout for this call.
        /// </summary>
        TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader header, int extraTimeout) where TOut : new();

        /// <summary>
        /// Posts the file as multipart/form-data (part "file"); a location without "METHOD:" is a POST.
        /// </summary>
        void Upload(string location, string filePath, AuthorizationHeader header);
    }
}
