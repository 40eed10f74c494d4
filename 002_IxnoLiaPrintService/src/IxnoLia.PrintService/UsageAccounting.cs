using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace IxnoLia.PrintService;

public sealed record UsageOutboxEvent(
    string UsageEventId,
    string EventId,
    string OperationId,
    string Source,
    string PrintType,
    string PrintedAt,
    int Quantity,
    int AttemptCount);

public sealed class UsageAccountingApiClient(HttpClient httpClient)
{
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    /// <summary>Null when the backend holds the event (new or already recorded), otherwise a safe failure code.</summary>
    public async Task<string?> SendAsync(string credential, UsageOutboxEvent usage, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "ixnolia/helper/v1/usage-events");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);
            request.Content = JsonContent.Create(new
            {
                usage_event_id = usage.UsageEventId,
                event_id = usage.EventId,
                operation_id = usage.OperationId,
                source = usage.Source,
                print_type = usage.PrintType,
                printed_at = usage.PrintedAt,
                quantity = usage.Quantity
            }, options: WebJson);
            using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode ? null : response.StatusCode switch
            {
                System.Net.HttpStatusCode.Unauthorized => "helper_credential_invalid",
                System.Net.HttpStatusCode.Forbidden => "entitlement_denied",
                (System.Net.HttpStatusCode)429 => "rate_limited",
                System.Net.HttpStatusCode.BadRequest => "usage_event_rejected",
                _ => "usage_backend_unavailable"
            };
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !cancellationToken.IsCancellationRequested)
        {
            return "usage_backend_offline";
        }
    }
}

public sealed class UsageAccountingCoordinator(
    JobStore store,
    UsageAccountingApiClient client,
    IHelperCredentialStore credentials,
    Func<TimeSpan, CancellationToken, Task>? delay = null)
{
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan MaximumBackoff = TimeSpan.FromMinutes(30);
    private readonly Func<TimeSpan, CancellationToken, Task> wait = delay ?? Task.Delay;

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var failures = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            var failed = false;
            try
            {
                var token = await credentials.LoadAsync(cancellationToken);
                if (!string.IsNullOrWhiteSpace(token))
                {
                    foreach (var usage in await store.PendingUsageAsync(cancellationToken: cancellationToken))
                    {
                        var code = await client.SendAsync(token, usage, cancellationToken);
                        if (code is null)
                        {
                            await store.AcknowledgeUsageAsync(usage.UsageEventId, cancellationToken);
                            continue;
                        }
                        await store.FailUsageAttemptAsync(usage.UsageEventId, code, cancellationToken);
                        failed = true;
                        if (code != "usage_event_rejected") break;
                    }
                }
            }
            catch (Exception error) when (error is SqliteException or IOException or CryptographicException)
            {
                failed = true;
            }
            failures = failed ? failures + 1 : 0;
            await wait(failed
                ? TimeSpan.FromTicks(Math.Min(MaximumBackoff.Ticks, PollInterval.Ticks << Math.Min(failures, 10)))
                : PollInterval, cancellationToken);
        }
    }
}
