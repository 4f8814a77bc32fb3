/*
 * Carries the HTTP status and the error code, set to "server_error" when the response body
 * supplied none.
 */
using System.Net;

namespace Norvaro.Shared.Networking;

public sealed class NorvaroApiException : Exception
{
    public NorvaroApiException(HttpStatusCode statusCode, string errorCode, string message)
        : base(message)
    {
        StatusCode = statusCode;
        ErrorCode = errorCode;
    }

    public HttpStatusCode StatusCode { get; }

    public string ErrorCode { get; }
}
