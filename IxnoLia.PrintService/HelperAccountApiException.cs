/*
 * Wraps a failed helper account API call as an exception whose message is its error code, keeping
 * the HTTP status, an optional entitlement state and a retry delay for callers.
 */
using System.Net;

namespace IxnoLia.PrintService;

public sealed class HelperAccountApiException : Exception
{
    public HelperAccountApiException(string code, HttpStatusCode statusCode, string? entitlementState = null, TimeSpan? retryAfter = null)
        : base(code)
    {
        Code = code;
        StatusCode = statusCode;
        EntitlementState = entitlementState;
        RetryAfter = retryAfter;
    }

    public string Code { get; }
    public HttpStatusCode StatusCode { get; }
    public string? EntitlementState { get; }
    public TimeSpan? RetryAfter { get; }
    /// <summary>
    /// True only for 401, 403, 429 and 503, so a 500, for example, gives false.
    /// </summary>
    public bool NeedsReauthentication => StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or (HttpStatusCode)429 or HttpStatusCode.ServiceUnavailable;
}
