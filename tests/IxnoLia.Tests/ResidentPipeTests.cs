/*
 * Exercises the resident helper over its named pipe, both in process and as a separate headless
 * process. The tests cover single-instance startup, capability authentication, shutdown by
 * instance id, and tray-driven printer setup through to live printing once the account is
 * entitled. They also cover the length-prefixed frame format, startup retry rules and cleanup when
 * startup fails partway. Every test gets its own data directory, whose bridge file supplies the
 * capability key used in hello. Dispose stops any spawned helper before deleting that directory,
 * since the helper holds files in it. The startup diagnostics log helper-startup.json is read back
 * to check what the helper recorded.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxnoLia.PrintService;
using Xunit;

namespace IxnoLia.Tests;

public sealed class ResidentPipeTests : IDisposable
{
    /// <summary>
    /// The test print is counted by new PDF files in the user's PDF folder, where the test
    /// printer's output is expected to appear.
    /// </summary>
    private static readonly string PdfDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
    private readonly string dataDir = TestSupport.DataDirectory();
    /// <summary>
    /// Bytes returned when the bridge is written. Presenting them base64-encoded in hello
    /// authenticates a pipe client.
    /// </summary>
    private readonly byte[] capability;
    /// <summary>
    /// Set only by the tray test. The other tests either run the resident in process or wait for
    /// their child process to exit.
    /// </summary>
    private Process? helper;

    public ResidentPipeTests() => capability = TestSupport.WriteBridge(dataDir);

    public void Dispose()
    {
        if (helper is { HasExited: false }) helper.Kill();
        // Waits even after Kill so the child has released its files before deletion starts.
        helper?.WaitForExit();
        // The print worker may still be finishing the last job when the resident has stopped.
        for (var attempt = 0; Directory.Exists(dataDir); attempt++)
        {
            // Retries on IOException for up to 50 attempts, 100 ms apart. After that the exception
            // is allowed to fail the test.
            try { Directory.Delete(dataDir, recursive: true); }
            catch (IOException) when (attempt < 50) { Thread.Sleep(100); }
        }
    }

    [Fact]
    public async Task ResidentAnswersStatusKeepsASecondProcessOutAndStopsOnAuthenticatedShutdown()
    {
        using var lifetime = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        // Runs the resident in this process under a two-minute limit, so a failed shutdown cannot
        // hang the run.
        var resident = ResidentHelper.RunAsync(dataDir, lifetime.Token);
        var status = await TestSupport.ReachableStatusAsync(new NamedPipeHelperTrayClient(dataDir));
        Assert.Equal((true, false, "2.0.0"), (status.HelperAuthorized, status.PrinterConfigured, status.Version));

        // A second helper on the same data directory must exit with 0 and log that one is already
        // running under another process id.
        Assert.Equal(0, await RunSecondHelperProcessAsync());
        Assert.Contains(Startup(), entry => entry.Stage == "HELPER_ALREADY_RUNNING" && entry.ProcessId != Environment.ProcessId);

        using var client = await ConnectAsync();
        // Before hello, every request except hello is refused with authentication_required.
        Assert.Equal("authentication_required", Code(await ExchangeAsync(client, "shutdown", new { })));
        // A random 32-byte key fails authentication but leaves the connection open, as the next
        // request on it still gets authentication_required.
        Assert.Equal("authentication_failed", Code(await HelloAsync(client, RandomNumberGenerator.GetBytes(32))));
        Assert.Equal("authentication_required", Code(await ExchangeAsync(client, "recent_jobs", new { })));
        Assert.True(Ok(await HelloAsync(client, capability)));
        var instanceId = (await ExchangeAsync(client, "status", new { })).GetProperty("payload").GetProperty("instanceId").GetString();
        // Shutdown needs the instance id reported by status, so a client cannot stop a different
        // instance of the resident.
        Assert.Equal("instance_mismatch", Code(await ExchangeAsync(client, "shutdown", new { instanceId = "another" })));
        Assert.True(Ok(await ExchangeAsync(client, "shutdown", new { instanceId })));

        Assert.Equal(0, await resident);
        // The resident's last startup log entry records why it stopped and that its service loop
        // finished normally.
        var exit = Startup().Last();
        Assert.Equal(("HELPER_PROCESS_EXITING", "authenticated_shutdown", true), (exit.Stage, exit.Reason, exit.ServiceCompletedNormally));
    }

    [Fact]
    public async Task TraySetsUpPrintingThenExtensionEventsPrintOnlyForAnEntitledAccountAndReprintLastRepeatsTheLiveJob()
    {
        // The headless Helper as its own process, pointed at this test's backend stand-in (whose account starts unpaid).
        using var stub = TestSupport.StartStub();
        helper = StartHelperProcess(stub.BaseAddress);
        var tray = new NamedPipeHelperTrayClient(dataDir);
        await TestSupport.ReachableStatusAsync(tray);

        Assert.Contains((await tray.ListPrintersAsync()).Printers, printer => printer is { Name: "IxnoLia_Test", Availability: "available" });
        // A printer not in the list is refused by code. The 2 x 1 inch geometry then works for the
        // test queue and matches the template chosen next.
        Assert.Equal("printer_unavailable", (await tray.ConfigurePrinterAsync("IxnoLia_Missing", new PrintGeometry(50.8m, 25.4m, 203, false))).Code);
        Assert.True((await tray.ConfigurePrinterAsync("IxnoLia_Test", new PrintGeometry(50.8m, 25.4m, 203, false))).Ok);
        Assert.True((await tray.ConfigureTemplateAsync("system-basic-2x1-v1")).Ok);
        using var extension = await ConnectAsync();
        Assert.True(Ok(await HelloAsync(extension, capability)));
        // The printer and template are set, but live printing stays off until a test print has
        // been made and live printing enabled.
        Assert.Equal("live_printing_disabled", Code(await ExchangeAsync(extension, "submit_event", Sale("wn-1"))));
        var pdfs = PdfCount();
        var test = await tray.PrintTestAsync();
        Assert.True(test.Ok, test.Code);
        // Waits up to 120 x 250 ms (30 s) until the single test job is submitted and a new PDF has
        // appeared.
        for (var attempt = 0; attempt < 120 && ((await tray.RecentJobsAsync()).Single().State != "submitted" || PdfCount() == pdfs); attempt++)
            await Task.Delay(250);
        Assert.True(PdfCount() > pdfs);
        Assert.False((await tray.GetStatusAsync()).LivePrintingEnabled);
        // Enabling live printing is tied to the test print's job id.
        Assert.True((await tray.EnableLivePrintingAsync(test.JobId)).Ok);
        Assert.True((await tray.GetStatusAsync()).LivePrintingEnabled);
        // With live printing on, the sale is still refused until the account is paired.
        Assert.Equal("account_pairing_required", Code(await ExchangeAsync(extension, "submit_event", Sale("wn-1"))));

        // Unpaid, the backend refuses live authorization with 403 entitlement_denied.
        Assert.Equal(new HelperAccountResult(false, "helper_credential_invalid"), await TestSupport.Account(stub, dataDir).PairAsync());
        // The failed pairing leaves the tray showing needs-attention with entitlement_denied,
        // while still reporting the account as signed in.
        Assert.Equal("helper_credential_invalid", Code(await ExchangeAsync(extension, "submit_event", Sale("wn-1"))));
        var unpaid = await tray.GetStatusAsync();
        Assert.Equal((HelperTrayState.NeedsAttention, "entitlement_denied", true, false),
            (unpaid.State, unpaid.SafeReason, unpaid.AccountSignedIn, unpaid.EntitlementValid));

        // Once the backend reports the account as entitled, the sale is accepted, but only after
        // show_started has opened the session that the sale's showSessionId names.
        stub.Entitled = true;
        Assert.True(Ok(await ExchangeAsync(extension, "show_started",
            new { showSessionId = "session-1", showId = "show-1", startedAt = DateTimeOffset.UtcNow.ToString("O") })));
        var live = await ExchangeAsync(extension, "submit_event", Sale("wn-1"));
        Assert.True(Ok(live), live.ToString());
        // Reprint-last repeats the live job, giving a second job for the same event.
        Assert.True((await tray.ReprintLastAsync()).Ok);
        Assert.True(Ok(await ExchangeAsync(extension, "show_ended",
            new { showSessionId = "session-1", endedAt = DateTimeOffset.UtcNow.ToString("O") })));

        HelperTrayRecentJob[] jobs;
        // Polls up to 30 seconds until every job for wn-1 is submitted.
        for (var attempt = 0; (jobs = (await tray.RecentJobsAsync()).Where(job => job.EventId == "wn-1").ToArray())
            .Any(job => job.State != "submitted") && attempt < 120; attempt++)
            await Task.Delay(250);
        // Purpose carries a prefix before ':'. One live job and one reprint are expected, sorted
        // so their order does not matter.
        Assert.Equal(new[] { "live", "reprint" }, jobs.Select(job => job.Purpose.Split(':')[0]).OrderBy(purpose => purpose));
        // A missing event number is compared as 0, so each job must carry the sale's number 7 as
        // well as its buyer.
        Assert.All(jobs, job => Assert.Equal(("alice", 7L, "submitted"), (job.BuyerUsername, job.EventNumber ?? 0, job.State)));
        var status = await tray.GetStatusAsync();
        Assert.Equal((true, true, SystemTemplateCatalog.Find("system-basic-2x1-v1")!.DisplayName), (status.ReadyForLiveEvents, status.EntitlementValid, status.Template));
    }

    [Fact]
    public async Task FramesAreLittleEndianLengthPrefixedAndEndCleanlyOnlyBeforeAHeader()
    {
        var stream = new MemoryStream();
        await NamedPipeProtocol.WriteFrameAsync(stream, Encoding.UTF8.GetBytes("{\"a\":1}"));
        // A 7-byte JSON body gets a 4-byte little-endian length prefix of 7.
        Assert.Equal(new byte[] { 7, 0, 0, 0 }, stream.ToArray().Take(4));
        stream.Position = 0;
        Assert.Equal("{\"a\":1}", Encoding.UTF8.GetString((await NamedPipeProtocol.ReadFrameAsync(stream))!));
        // At end of stream before any header, the read returns null as a clean close.
        Assert.Null(await NamedPipeProtocol.ReadFrameAsync(stream));
        // A header promising 7 bytes followed by only 1 is a truncated frame and throws.
        await Assert.ThrowsAsync<EndOfStreamException>(() => NamedPipeProtocol.ReadFrameAsync(new MemoryStream(new byte[] { 7, 0, 0, 0, 1 })));
        // A payload one byte over 1 MiB is refused on write.
        await Assert.ThrowsAsync<InvalidDataException>(() => NamedPipeProtocol.WriteFrameAsync(new MemoryStream(), new byte[1024 * 1024 + 1]));
    }

    [Fact]
    public async Task StartupStepsRetryTransientFailuresOnly()
    {
        var diagnostics = new HelperStartupDiagnostics(dataDir);
        var calls = 0;
        // The first two calls throw IOException and are retried, each logged under the given
        // reason, and the third returns.
        Assert.Equal("ready", await HelperStartupRetry.RunAsync(
            _ => ++calls < 3 ? throw new IOException("busy") : Task.FromResult("ready"), "database_retrying", diagnostics, default));
        Assert.Equal(2, Startup().Count(entry => entry is { Stage: "HELPER_STARTUP_RETRY", Reason: "database_retrying" }));
        // InvalidDataException is not transient: the step runs once, bringing calls from 3 to 4,
        // and the exception propagates.
        await Assert.ThrowsAsync<InvalidDataException>(() => HelperStartupRetry.RunAsync<string>(
            _ => { calls++; throw new InvalidDataException("helper_configuration_invalid"); }, "configuration_file_unavailable", diagnostics, default));
        Assert.Equal(4, calls);
    }

    [Fact]
    public async Task AStartupStepThatFailsAfterTheStationLoopsStartedStopsThem()
    {
        // A template cache whose current.json lacks its selection version fails startup after the account, heartbeat and usage loops started.
        var cache = new TemplateCacheStore(dataDir);
        Directory.CreateDirectory(cache.RootPath);
        File.WriteAllText(cache.CurrentPath, "{\"schemaVersion\":1,\"roles\":[{\"role\":\"auction\"},{\"role\":\"followers_giveaway\"},{\"role\":\"buyers_giveaway\"}]}");
        await TestSupport.Credentials(dataDir).SaveAsync("device-token", CancellationToken.None);
        // Saved credentials let the station loops start before the broken cache fails startup.
        // RunAsync then reports the failure by returning 1.
        Assert.Equal(1, await ResidentHelper.RunAsync(dataDir));

        // A usage event queued after the failed start is never attempted: no usage loop is left polling.
        using var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={Path.Combine(dataDir, "print-service.db")};Pooling=False");
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO usage_outbox(usage_event_id,job_id,event_id,operation_id,source,print_type,printed_at,quantity,status) " +
            "VALUES('usage-1','job-1','wn-1','job-1','live_selling','auction','2026-01-01T00:00:00Z',1,'pending')";
        await command.ExecuteNonQueryAsync();
        // Waits one full usage poll interval plus 3 s of margin. A running usage loop would have
        // attempted the pending row by then.
        await Task.Delay(UsageAccountingCoordinator.PollInterval + TimeSpan.FromSeconds(3));
        command.CommandText = "SELECT attempt_count FROM usage_outbox";
        Assert.Equal(0L, await command.ExecuteScalarAsync());
    }

    /// <summary>
    /// An extension-side sale payload for session-1, serialized with the protocol's JSON options
    /// inside the request envelope.
    /// </summary>
    private static object Sale(string eventId) => new
    {
        eventId, source = "whatnot", eventType = "auction_sale", showId = "show-1", eventNumber = 7, itemTitle = "Vintage mug",
        buyerUsername = "alice", price = 12.5m, currency = "USD", quantity = 1, detectedAt = DateTimeOffset.UtcNow.ToString("O"),
        showSessionId = "session-1", eventRole = "auction"
    };

    private async Task<int> RunSecondHelperProcessAsync()
    {
        using var process = StartHelperProcess(null);
        // WaitForExit blocks, so it runs on the thread pool. After 60 s the process is killed and
        // -1 is returned.
        if (await Task.Run(() => process.WaitForExit(60_000))) return process.ExitCode;
        process.Kill();
        return -1;
    }

    /// <summary>The headless resident as README starts it; IXNOLIA_HELPER_API points it at a backend.</summary>
    private Process StartHelperProcess(Uri? backend)
    {
        var program = Path.Combine(AppContext.BaseDirectory, "IxnoLia.PrintHelper.exe");
        // Under the Mono runtime the executable is started through mono, with its path as the
        // first argument.
        var mono = Type.GetType("Mono.Runtime") is not null;
        var start = new ProcessStartInfo(mono ? "mono" : program,
            (mono ? "\"" + program + "\" " : "") + "--test-data-dir \"" + dataDir + "\"") { UseShellExecute = false };
        // Without a backend address, the variable is not set and the helper uses its default.
        if (backend is not null) start.EnvironmentVariables["IXNOLIA_HELPER_API"] = backend.ToString();
        return Process.Start(start)!;
    }

    private List<HelperStartupEntry> Startup() => JsonSerializer.Deserialize<List<HelperStartupEntry>>(
        File.ReadAllText(Path.Combine(dataDir, "helper-startup.json")), JsonDefaults.Options)!;

    private static int PdfCount() => Directory.Exists(PdfDirectory) ? Directory.GetFiles(PdfDirectory, "*.pdf").Length : 0;

    private async Task<NamedPipeClientStream> ConnectAsync()
    {
        // The pipe name comes from the helper configuration in this test's data directory, and
        // connecting gives up after 2 s.
        var client = new NamedPipeClientStream(".", new HelperConfigurationStore(dataDir).Load().PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await client.ConnectAsync(2_000);
        return client;
    }

    private static Task<JsonElement> HelloAsync(Stream stream, byte[] key) =>
        ExchangeAsync(stream, "hello", new { capability = Convert.ToBase64String(key) });

    private static async Task<JsonElement> ExchangeAsync(Stream stream, string type, object payload)
    {
        // Wraps the payload in the protocol envelope: version 1, a fresh request id, the message
        // type and the send time. It then reads exactly one reply frame.
        await NamedPipeProtocol.WriteFrameAsync(stream, JsonSerializer.SerializeToUtf8Bytes(new
        {
            protocolVersion = 1, requestId = Guid.NewGuid().ToString("N"), type, sentAt = DateTimeOffset.UtcNow.ToString("O"), payload
        }, JsonDefaults.Options));
        using var document = JsonDocument.Parse((await NamedPipeProtocol.ReadFrameAsync(stream))!);
        // Clone copies the reply out of the document, which is disposed when the method returns.
        return document.RootElement.Clone();
    }

    private static bool Ok(JsonElement reply) => reply.GetProperty("ok").GetBoolean();

    private static string? Code(JsonElement reply) => reply.GetProperty("code").GetString();
}
