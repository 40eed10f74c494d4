/*
 * Fetches the live template selection over HTTP and turns HTTP statuses, malformed bodies and
 * network errors into a LiveTemplateFetchResult of "fetched", "not_modified" or "failed" with a
 * code. The caller passes its last known selection version so the server can answer 304 Not
 * Modified. On success, the body's SelectionVersion must match the response ETag. The trailing
 * records carry template validation results and decoded assets.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace IxnoLia.PrintService;

public sealed class LiveTemplateSyncClient : ILiveTemplateSyncClient
{
    /// <summary>
    /// Web defaults match property names case-insensitively and use camelCase; both error and
    /// success bodies share these options.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);
    private readonly HttpClient http;
    /// <summary>
    /// The request path is relative, so it resolves against this client's BaseAddress.
    /// </summary>
    public LiveTemplateSyncClient(HttpClient httpClient) => http = httpClient;

    public async Task<LiveTemplateFetchResult> FetchAsync(string credential, string? selectionVersion, CancellationToken cancellationToken)
    {
        // Network errors and timeouts become "template_sync_offline", but a cancellation requested
        // through the caller's token propagates.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "ixnolia/helper/v1/live-templates");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);
            // The version is sent quoted as an entity tag; a null or blank version omits the
            // header, so the server returns the full selection.
            if (!string.IsNullOrWhiteSpace(selectionVersion))
                request.Headers.TryAddWithoutValidation("If-None-Match", $"\"{selectionVersion}\"");
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
                return new LiveTemplateFetchResult("not_modified", null, null);
            if (!response.IsSuccessStatusCode)
            {
                ErrorWire? error = null;
                // A non-JSON error body is ignored and the status mapping below supplies the code.
                try { error = await response.Content.ReadFromJsonAsync<ErrorWire>(Json, cancellationToken); } catch (System.Text.Json.JsonException) { }
                // A parsed Code wins over the status; for example, a 403 with an unparseable body
                // yields "entitlement_denied".
                var code = error?.Code ?? response.StatusCode switch
                {
                    System.Net.HttpStatusCode.Unauthorized => "helper_credential_invalid",
                    System.Net.HttpStatusCode.Forbidden => "entitlement_denied",
                    (System.Net.HttpStatusCode)429 => "rate_limited",
                    _ => "template_sync_unavailable"
                };
                TimeSpan? retryAfter = response.Headers.RetryAfter?.Delta;
                // An absolute Retry-After date becomes the time remaining from now.
                if (retryAfter is null && response.Headers.RetryAfter?.Date is { } date) retryAfter = date - DateTimeOffset.UtcNow;
                // A server validation code replaces the general code in the result's code slot and
                // is also passed separately.
                return new LiveTemplateFetchResult("failed", null, error?.ValidationCode ?? code, retryAfter, error?.FailedRole, error?.TemplateId, error?.TemplateName, error?.ValidationCode);
            }
            LiveTemplateSyncResponse? value;
            try
            {
                value = await response.Content.ReadFromJsonAsync<LiveTemplateSyncResponse>(Json, cancellationToken);
            }
            catch (System.Text.Json.JsonException)
            {
                return new LiveTemplateFetchResult("failed", null, "template_sync_response_invalid");
            }
            // For example, a SelectionVersion of v7 requires the ETag "v7" with quotes; a missing
            // ETag also fails.
            if (value is null || value.Templates is null || response.Headers.ETag?.Tag != $"\"{value.SelectionVersion}\"")
                return new LiveTemplateFetchResult("failed", null, "template_sync_response_invalid");
            return new LiveTemplateFetchResult("fetched", value, null);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !cancellationToken.IsCancellationRequested)
            { return new LiveTemplateFetchResult("failed", null, "template_sync_offline"); }
    }

    private sealed record ErrorWire(
        string Code,
        string? FailedRole = null,
        string? TemplateId = null,
        string? TemplateName = null,
        string? ValidationCode = null);
}

public sealed record ValidatedTemplateAsset(string ElementId, string ContentHash, string MimeType, byte[] Bytes, int WidthPx, int HeightPx);
public sealed record LiveTemplateValidationResult(bool Valid, string Code, System.Text.Json.JsonElement? Definition = null, IReadOnlyList<ValidatedTemplateAsset>? Assets = null)
{
    /// <summary>
    /// A failure leaves Definition and Assets null.
    /// </summary>
    public static LiveTemplateValidationResult Failure(string code) => new(false, code);
}
