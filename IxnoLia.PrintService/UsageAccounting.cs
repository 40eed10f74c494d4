/*
 * Drains the pending usage outbox to the backend in a loop until cancelled: an accepted event is
 * acknowledged, and a failure records an attempt. Passes repeat every 15 seconds; after failing
 * passes the wait doubles with each consecutive failure, up to 30 minutes.
 */
using System.Security.Cryptography;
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
    /// <summary>Null when the backend holds the event (new or already recorded), otherwise a safe failure code.</summary>
    public Task<string?> SendAsync(string credential, UsageOutboxEvent usage, CancellationToken cancellationToken) =>
        HelperBackendPost.SendAsync(httpClient, "ixnolia/helper/v1/usage-events", credential, new
        {
            usage_event_id = usage.UsageEventId,
            event_id = usage.EventId,
            operation_id = usage.OperationId,
            source = usage.Source,
            print_type = usage.PrintType,
            printed_at = usage.PrintedAt,
            quantity = usage.Quantity
        }, "usage_event_rejected", "usage_backend_unavailable", "usage_backend_offline", cancellationToken);
}

public sealed class UsageAccountingCoordinator(
    JobStore store,
    UsageAccountingApiClient client,
    IHelperCredentialStore credentials,
    Func<TimeSpan, CancellationToken, Task>? delay = null)
{
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan MaximumBackoff = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Defaults to Task.Delay; a supplied function replaces every wait in RunAsync.
    /// </summary>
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
                // With no stored credential nothing is sent and the pass counts as a success,
                // keeping the normal interval.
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
                        // A usage_event_rejected event is marked and the next one is tried; any
                        // other code ends the pass, leaving the remaining events for the next
                        // pass.
                        if (code != "usage_event_rejected") break;
                    }
                }
            }
            catch (Exception error) when (error is SqliteException or IOException or CryptographicException)
            {
                // Database, I/O and cryptographic errors count as a failed pass; other exceptions,
                // cancellation included, end RunAsync.
                failed = true;
            }
            failures = failed ? failures + 1 : 0;
            // The wait is 15 s shifted left by the failure count: 1 gives 30 s, 6 gives 960 s, and
            // 7 gives 1920 s, which is capped to 1800 s. The shift stops at 10, so the tick count
            // stays far from overflow.
            await wait(failed
                ? TimeSpan.FromTicks(Math.Min(MaximumBackoff.Ticks, PollInterval.Ticks << Math.Min(failures, 10)))
                : PollInterval, cancellationToken);
        }
    }
}
