// net48 stand-in for .NET 8's HttpRequestException.StatusCode and .HttpRequestError, and
// HttpStatusCode.TooManyRequests.
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.RegularExpressions;

namespace System.Net.Http
{
    // .NET 8's values; only the members the programs test.
    internal enum HttpRequestError { Unknown = 0, NameResolutionError = 1, SecureConnectionError = 3 }
}

namespace System
{
    internal static class HttpCompat
    {
        extension(HttpRequestException error)
        {
            // .NET 8 sets the status where EnsureSuccessStatusCode throws; net48 keeps it only in that
            // exception's message ("… 503 (Service Unavailable).").
            public HttpStatusCode? StatusCode =>
                error.InnerException is null && Regex.Match(error.Message, @"\b([1-5]\d\d) \(") is { Success: true } status
                    ? (HttpStatusCode)int.Parse(status.Groups[1].Value)
                    : null;

            // Classified from the cause, as .NET 8's handler does: a host that does not resolve, or a
            // failed TLS handshake (Mono's handler reports sockets and SslStream; .NET Framework's a
            // WebException).
            public HttpRequestError HttpRequestError => error.InnerException switch
            {
                SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.TryAgain } or
                    WebException { Status: WebExceptionStatus.NameResolutionFailure } => HttpRequestError.NameResolutionError,
                AuthenticationException or
                    WebException { Status: WebExceptionStatus.SecureChannelFailure or WebExceptionStatus.TrustFailure } => HttpRequestError.SecureConnectionError,
                _ => HttpRequestError.Unknown
            };
        }

        extension(HttpStatusCode)
        {
            public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
        }
    }
}
