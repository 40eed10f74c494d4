/*
 * Talks to the helper account backend over HTTP through one shared HttpClient, whose base address
 * must resolve the relative paths, and one set of web-default JSON options. StartPairingAsync
 * returns a pairing id and poll token, which are what PollPairingAsync takes; a poll result can
 * carry a device token. ValidateAsync sends such a credential as a bearer token to obtain a
 * checked live authorization, and RevokeAsync deletes the device. Statuses a method does not
 * handle itself go through EnsureSuccessAsync, while ValidateAsync turns 401, 403 and 429 into
 * HelperAccountApiException.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace IxnoLia.PrintService;

public sealed class HelperAccountApiClient(HttpClient httpClient) : IHelperAccountApi
{
    /// <summary>
    /// Web defaults match property names case-insensitively with camelCase naming, so wire members
    /// without JsonPropertyName bind to keys such as "status" or "code", while snake_case keys need
    /// explicit attributes.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions WebJson = new(System.Text.Json.JsonSerializerDefaults.Web);

    public async Task<PairingStartResult> StartPairingAsync(
        string machineFingerprint,
        CancellationToken cancellationToken)
    {
        // Only the version part of the build metadata is sent; the second value is discarded.
        var (version, _) = HelperBuildMetadata.Read();
        // The anonymous members are already snake_case, and camelCase naming leaves a name like
        // machine_name unchanged, so they go out as written.
        using var response = await httpClient.PostAsJsonAsync(
            "ixnolia/helper/v1/pairing/start",
            new
            {
                machine_name = Environment.MachineName,
                helper_version = version,
                platform = "windows",
                machine_fingerprint = machineFingerprint,
                requested_capabilities = new[] { "live_authorization_v1", "show_lifecycle_v1" },
                environment = "production"
            },
            WebJson,
            cancellationToken).ConfigureAwait(false);
        // The status is checked before reading, so an error body is never parsed as a pairing
        // response.
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // Only a JSON null body is rejected here; the fields are not checked and pass through as
        // received.
        var wire = await response.Content.ReadFromJsonAsync<PairingStartWire>(WebJson, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new HttpRequestException("pairing_response_invalid");
        // ExpiresAt stays an unparsed string, and the fifth argument is the fixed value 5 from
        // this client, not from the response.
        return new PairingStartResult(
            wire.PairingId,
            wire.UserCode,
            wire.VerificationUrl,
            wire.ExpiresAt,
            5,
            wire.PollToken);
    }

    public async Task<PairingPollResult> PollPairingAsync(
        string pairingId,
        string pollToken,
        CancellationToken cancellationToken)
    {
        // The pairing id is escaped for the path and also sent unescaped in the body, together
        // with the poll token.
        using var response = await httpClient.PostAsJsonAsync(
            "ixnolia/helper/v1/pairing/" + Uri.EscapeDataString(pairingId) + "/poll",
            new { pairing_id = pairingId, poll_token = pollToken },
            WebJson,
            cancellationToken).ConfigureAwait(false);
        // A 409 counts as a result, not an error: the body's status is returned, or "pending" if
        // the body is JSON null, with no token or ids.
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            var conflict = await response.Content.ReadFromJsonAsync<PairingPollWire>(
                WebJson,
                cancellationToken).ConfigureAwait(false);
            return new PairingPollResult(conflict?.Status ?? "pending", null, null, null);
        }
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        var wire = await response.Content.ReadFromJsonAsync<PairingPollWire>(WebJson, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new HttpRequestException("pairing_response_invalid");
        // The token and ids are nullable and are returned as received, whatever the status.
        return new PairingPollResult(wire.Status, wire.DeviceToken, wire.DeviceId, wire.AccountId);
    }

    public async Task<CachedLiveAuthorization> ValidateAsync(
        string credential,
        HelperClientIdentity client,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            "ixnolia/helper/v1/live-authorization");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);
        request.Content = JsonContent.Create(new
        {
            helper_version = HelperBuildMetadata.Read().Version
        }, options: WebJson);
        using var response = await httpClient.SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        // On 401 or 403 the body is read for a code and entitlement state; if it is not valid
        // JSON, failure stays null and the fallback applies, so a 401 gives
        // "helper_credential_invalid" and a 403 gives "entitlement_denied".
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            ErrorWire? failure = null;
            try
            {
                failure = await response.Content.ReadFromJsonAsync<ErrorWire>(
                    WebJson,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (System.Text.Json.JsonException)
            {
                // Fail closed if the backend returns malformed content.
            }
            var code = failure?.Code ?? (response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                ? "helper_credential_invalid"
                : "entitlement_denied");
            throw new HelperAccountApiException(code, response.StatusCode, failure?.EntitlementState);
        }
        // Retry-After may come as seconds or as a date; a date is turned into a delay from the
        // current UTC time, so a date 30 seconds ahead gives about 30 seconds, and with no header
        // the delay stays null.
        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            var delay = response.Headers.RetryAfter?.Delta;
            if (!delay.HasValue && response.Headers.RetryAfter?.Date is { } retryDate)
            {
                delay = retryDate - DateTimeOffset.UtcNow;
            }
            throw new HelperAccountApiException("rate_limited", response.StatusCode, null, delay);
        }
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        var cached = await response.Content.ReadFromJsonAsync<CachedLiveAuthorization>(
            WebJson,
            cancellationToken).ConfigureAwait(false)
            ?? throw new HttpRequestException("authorization_response_invalid");
        // The response is rejected unless it has an account id, an allowed state, a Guid
        // authorization id, a UTC offset on both timestamps and ValidUntil later than ValidatedAt;
        // equal timestamps fail.
        if (string.IsNullOrWhiteSpace(cached.AccountId)
            || !HelperAccountContract.AllowedStates.Contains(cached.EntitlementState)
            || !Guid.TryParse(cached.AuthorizationId, out _)
            || cached.ValidUntil <= cached.ValidatedAt
            || cached.ValidatedAt.Offset != TimeSpan.Zero
            || cached.ValidUntil.Offset != TimeSpan.Zero)
        {
            throw new HttpRequestException("authorization_response_invalid");
        }
        return cached;
    }

    public async Task RevokeAsync(string credential, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Delete,
            "ixnolia/helper/v1/device");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);
        using var response = await httpClient.SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        // A 401 returns quietly like a 204, so revoking a credential the backend no longer accepts
        // does not throw; other 2xx statuses pass, and other errors throw.
        if (response.StatusCode is
            System.Net.HttpStatusCode.NoContent or
            System.Net.HttpStatusCode.Unauthorized)
        {
            return;
        }
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Any non-2xx status gives the same HttpRequestException message, so callers cannot tell
    /// statuses apart from it.
    /// </summary>
    private static async Task EnsureSuccessAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        _ = body;
        throw new HttpRequestException(
            "helper_account_backend_unavailable");
    }

    private sealed record PairingStartWire(
        [property: JsonPropertyName("pairing_id")] string PairingId,
        [property: JsonPropertyName("user_code")] string UserCode,
        [property: JsonPropertyName("verification_url")] string VerificationUrl,
        [property: JsonPropertyName("expires_at")] string ExpiresAt,
        [property: JsonPropertyName("poll_token")] string PollToken);

    private sealed record PairingPollWire(
        string Status,
        [property: JsonPropertyName("device_token")] string? DeviceToken,
        [property: JsonPropertyName("device_id")] string? DeviceId,
        [property: JsonPropertyName("account_id")] string? AccountId);

    /// <summary>
    /// These members have no JsonPropertyName, so EntitlementState binds to "entitlementState" and
    /// not to a snake_case key.
    /// </summary>
    private sealed record ErrorWire(
        string Code,
        string? EntitlementState);
}
