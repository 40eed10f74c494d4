/*
 * Tests the station's background loops against a local backend: heartbeats with backoff, usage
 * reporting through a database outbox, and signed update checks with install deferred during a
 * protected show. Each coordinator takes a delay callback in place of waiting. The tests use it to
 * record each delay, inspect persisted state, change the backend and cancel after a set number of
 * cycles. PairAsync pairs the account first, and the resulting credential store feeds every
 * coordinator. HTTP handlers here fail the first request or flip a bit in downloads to force the
 * failure paths.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using IxnoLia.PrintService;
using Microsoft.Data.Sqlite;
using Xunit;

namespace IxnoLia.Tests;

public sealed class StationTests : IDisposable
{
    /// <summary>
    /// A fresh temp directory per test instance, deleted in Dispose.
    /// </summary>
    private readonly string dataDir = Path.Combine(Path.GetTempPath(), "ixnolia-station-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(dataDir)) Directory.Delete(dataDir, recursive: true);
    }

    [Fact]
    public async Task HeartbeatPostsPrinterAndVersionRecordsItsResultAndBacksOffWhileTheBackendIsDown()
    {
        using var stub = TestSupport.StartStub();
        var (credentials, _) = await PairAsync(stub);
        var statePath = Path.Combine(dataDir, "helper-heartbeat-state.json");
        var delays = new List<TimeSpan>();
        var states = new List<JsonNode>();
        using var run = new CancellationTokenSource();
        await new HelperStationHeartbeatCoordinator(
            new HelperStationHeartbeatApiClient(new HttpClient { BaseAddress = stub.BaseAddress }),
            credentials, new WinSpoolPrinterProvider(), (_, _, _) => { }, statePath,
            (delay, _) =>
            {
                delays.Add(delay);
                states.Add(JsonNode.Parse(File.ReadAllText(statePath))!);
                stub.Dispose();
                if (delays.Count == 2) run.Cancel();
                return Task.CompletedTask;
            }).RunAsync(run.Token);

        var heartbeat = Assert.Single(stub.Heartbeats).Value;
        Assert.Equal(HelperBuildMetadata.Read().Version, (string?)heartbeat.Body["helper_version"]);
        Assert.Contains(heartbeat.Body["printers"]!.AsArray(), printer => (string?)printer!["queue_name"] == "IxnoLia_Test" && (bool)printer["available"]!);
        // A successful heartbeat waits the normal interval, and a failure backs off to 30 s.
        Assert.Equal(new[] { HelperStationHeartbeatCoordinator.Interval, TimeSpan.FromSeconds(30) }, delays);
        // The state file records ok with zero failures, then offline with one consecutive failure.
        Assert.Equal(("ok", 0, "station_heartbeat_offline", 1), ((string?)states[0]["lastResult"], (int)states[0]["consecutiveFailures"]!,
            (string?)states[1]["lastResult"], (int)states[1]["consecutiveFailures"]!));
    }

    [Fact]
    public async Task LiveUsageReachesTheBackendOnceAfterAFailedAttemptIsRetriedWithItsSafeError()
    {
        using var stub = TestSupport.StartStub();
        var (credentials, _) = await PairAsync(stub);
        var store = new JobStore(Path.Combine(dataDir, "print-service.db"));
        await store.InitializeAsync();
        var geometry = new PrintGeometry(50.8m, 25.4m, 203, false);
        var resolver = new SystemTemplateResolver(geometry, "system-basic-2x1-v1");
        var sale = new CanonicalEvent("wn-usage-" + Guid.NewGuid().ToString("N"), "whatnot", "auction_sale", "show-1", 7, "Vintage mug",
            "alice", 12.5m, "USD", 1, DateTimeOffset.UtcNow.ToString("O"));
        var printed = await new PrintPipeline(store, resolver, new WindowsLabelRenderer(),
            new WindowsPrinterResolver(new LocalPrintConfiguration("IxnoLia_Test", "queue-test", null, null, geometry), new WinSpoolPrinterProvider()),
            new WindowsPrintSpooler(), modeLabel: "physical", allowLiveEvents: true, templateRuntimeSlot: null)
            .IngestAsync(sale, "live", CancellationToken.None);
        // Polls up to 30 s (300 x 100 ms) until the printed job has queued a pending usage event.
        for (var attempt = 0; attempt < 300 && (await store.PendingUsageAsync()).Count == 0; attempt++) await Task.Delay(100);

        var delays = new List<TimeSpan>();
        var outbox = new List<string>();
        using var run = new CancellationTokenSource();
        // The first HTTP request fails, the retry succeeds, and the run stops on the third delay.
        await new UsageAccountingCoordinator(store,
            new UsageAccountingApiClient(new HttpClient(new FailingOnce()) { BaseAddress = stub.BaseAddress }), credentials,
            async (delay, _) =>
            {
                delays.Add(delay);
                outbox.Add(await OutboxAsync());
                if (delays.Count == 3) run.Cancel();
            }).RunAsync(run.Token);

        var usage = Assert.Single(stub.UsageEvents);
        // The usage id is built as source:eventId:role, and operation_id carries the job id.
        Assert.Equal(($"live_selling:{sale.EventId}:auction", sale.EventId, printed.JobId, "live_selling", 1),
            ((string?)usage["usage_event_id"], (string?)usage["event_id"], (string?)usage["operation_id"], (string?)usage["source"], (int)usage["quantity"]!));
        // The failure leaves the row pending with one attempt and a safe error. After the retry it
        // is acknowledged, the error cleared and the attempt count still 1, and it is not sent
        // again.
        Assert.Equal(new[] { "pending|1|usage_backend_offline", "acknowledged|1|", "acknowledged|1|" }, outbox);
        // A failure is retried after 30 s, then the loop settles to its normal poll interval.
        Assert.Equal(new[] { TimeSpan.FromSeconds(30), UsageAccountingCoordinator.PollInterval, UsageAccountingCoordinator.PollInterval }, delays);
    }

    [Fact]
    public async Task VerifiedUpdateIsReadyAndItsInstallWaitsUntilTheProtectedShowEnds()
    {
        using var stub = TestSupport.StartStub();
        stub.Entitled = true;
        var (credentials, account) = await PairAsync(stub);
        var update = await CheckedUpdateAsync(stub, credentials, account, new(stub.UpdatePublicKey), new TrustedPublisher(), new HttpClientHandler());
        // The signed manifest verifies with the backend's key and the trusted publisher passes
        // Authenticode, so version 2.1.0 is ready to install.
        Assert.Equal(new HelperUpdateSafeStatus("ready", "2.1.0", null), update.Status());

        Assert.True((await account.BeginShowAsync("session-1", "show-1", DateTimeOffset.UtcNow)).Ok);
        // During a protected show the install is deferred, not refused, and the pending flag is
        // persisted in the update state file.
        Assert.Equal((true, "update_deferred"), Result(await update.InstallAsync(CancellationToken.None)));
        Assert.True(new HelperUpdateStateStore(Path.Combine(dataDir, "helper-update-state.json")).Load().InstallPending);
        // A later check that cannot reach the backend keeps the verified installer and its deferred install.
        update = await CheckedUpdateAsync(stub, credentials, account, new(stub.UpdatePublicKey), new TrustedPublisher(), new HttpClientHandler(), new FailingOnce());
        Assert.Equal(new HelperUpdateSafeStatus("ready", "2.1.0", null), update.Status());
        Assert.True((await account.EndShowAsync("session-1", DateTimeOffset.UtcNow)).Ok);
        // After the show the install goes ahead; the stand-in payload is no program, so starting it fails with its code.
        Assert.Equal((false, "update_launch_failed"), Result(await update.InstallAsync(CancellationToken.None)));
    }

    [Theory]
    [InlineData(false, "2.1.0", false, "failed", null, "update_signature_invalid")]
    [InlineData(true, "2.1.0", false, "failed", "2.1.0", "update_authenticode_invalid")]
    [InlineData(true, "2.1.0", true, "failed", "2.1.0", "update_hash_mismatch")]
    [InlineData(true, "2.0.0", false, "current", null, null)]
    public async Task UpdateCheckKeepsNothingItCannotVerifyAndIgnoresVersionsNotNewer(
        bool stubKey, string offered, bool tamper, string state, string? version, string? code)
    {
        using var stub = TestSupport.StartStub();
        stub.UpdateVersion = offered;
        var (credentials, account) = await PairAsync(stub);
        var update = await CheckedUpdateAsync(stub, credentials, account,
            stubKey ? new(stub.UpdatePublicKey) : new(), new WindowsAuthenticodeVerifier(), tamper ? new Tamper() : new HttpClientHandler());
        Assert.Equal(new HelperUpdateSafeStatus(state, version, code), update.Status());
        var updates = Path.Combine(dataDir, "Updates");
        // In every case the Updates directory ends empty: nothing unverified stays on disk and an
        // update that is not newer is never downloaded.
        Assert.Empty(Directory.Exists(updates) ? Directory.GetFiles(updates) : Array.Empty<string>());
    }

    private async Task<(WindowsUserCredentialStore, HelperAccountCoordinator)> PairAsync(IxnoLia.BackendStub.BackendStub stub)
    {
        var account = TestSupport.Account(stub, dataDir);
        await account.PairAsync();
        var credentials = TestSupport.Credentials(dataDir);
        // Pairing must have saved a credential, which every coordinator here reads.
        Assert.True(credentials.Exists);
        return (credentials, account);
    }

    private async Task<HelperUpdateCoordinator> CheckedUpdateAsync(IxnoLia.BackendStub.BackendStub stub, IHelperCredentialStore credentials,
        HelperAccountCoordinator account, Ed25519ManifestSignatureVerifier signatures, IAuthenticodeVerifier authenticode, HttpMessageHandler download,
        HttpMessageHandler? api = null)
    {
        using var run = new CancellationTokenSource();
        // The delay callback cancels the run after the first cycle, so RunAsync performs exactly
        // one check. Whether a protected show is active is read from the account status on each
        // check.
        var update = new HelperUpdateCoordinator(
            new HelperUpdateHttpSource(new HttpClient(api ?? new HttpClientHandler()) { BaseAddress = stub.BaseAddress }, new HttpClient(download)),
            signatures, authenticode, new HelperUpdateLauncher(), credentials,
            new HelperUpdateStateStore(Path.Combine(dataDir, "helper-update-state.json")), Path.Combine(dataDir, "Updates"),
            HelperBuildMetadata.Read().Version, async token => (await account.StatusAsync(token)).ActiveProtectedShow, (_, _, _) => { },
            (_, _) => { run.Cancel(); return Task.CompletedTask; });
        await update.RunAsync(run.Token);
        return update;
    }

    private async Task<string> OutboxAsync()
    {
        using var connection = new SqliteConnection($"Data Source={Path.Combine(dataDir, "print-service.db")};Pooling=False");
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        // Folds the first row into status|attempts|error, with a null error shown as empty. The
        // tests expect a single outbox row.
        command.CommandText = "SELECT status || '|' || attempt_count || '|' || COALESCE(last_error, '') FROM usage_outbox";
        return (string)(await command.ExecuteScalarAsync())!;
    }

    private static (bool, string) Result(HelperAccountResult result) => (result.Ok, result.Code);

    private sealed class TrustedPublisher : IAuthenticodeVerifier
    {
        /// <summary>
        /// Accepts every file as signed, so only signature and hash checks can fail.
        /// </summary>
        public AuthenticodeVerification Verify(string path) => new(true, "Example Signing Publisher, Inc.");
    }

    private sealed class FailingOnce() : DelegatingHandler(new HttpClientHandler())
    {
        private int calls;

        /// <summary>
        /// Only the first request through a given instance throws. Later ones go to a real
        /// HttpClientHandler.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            ++calls == 1 ? throw new HttpRequestException("connection refused") : base.SendAsync(request, cancellationToken);
    }

    private sealed class Tamper() : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            var bytes = await response.Content.ReadAsByteArrayAsync();
            // Flips the lowest bit of the first byte of every response body, so the payload no
            // longer matches its expected hash.
            bytes[0] ^= 1;
            response.Content = new ByteArrayContent(bytes);
            return response;
        }
    }
}
