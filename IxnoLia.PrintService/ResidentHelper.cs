/*
 * Runs a per-user resident print helper from start to exit and returns its process exit code.
 * RunAsync settles the data directory and catches every failure, maps it to a short reason code
 * and records it, and writes it to a JSON file. RunCoreAsync does the real work in a fixed order:
 * it takes a single-instance lock, then loads configuration, printer settings, an optional
 * capability and the job database. It then builds a swappable print pipeline, starts the account,
 * heartbeat, usage and update loops, and serves a named pipe until a linked lifetime token is
 * cancelled. A shared HelperLifetimeState and the diagnostics recorder carry exit reasons and
 * flags between the callbacks and the final exit record.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace IxnoLia.PrintService;

public static class ResidentHelper
{
    /// <summary>
    /// Returns 0 when the core run finishes or when the caller's token cancels it, and 1 for any
    /// other failure. Passing a test directory skips the profile retry and uses that directory's
    /// full path.
    /// </summary>
    public static async Task<int> RunAsync(
        string? testDataDirectory = null,
        CancellationToken cancellationToken = default)
    {
        // An initial path is needed so diagnostics can exist before the profile check. For the
        // normal path it is replaced once the retry below confirms a fully qualified directory.
        var dataDirectory = testDataDirectory is null
            ? HelperPaths.DataDirectory
            : Path.GetFullPath(testDataDirectory);
        var diagnostics = new HelperStartupDiagnostics(dataDirectory);
        var lifecycle = new HelperLifetimeState();
        var exitCode = 1;
        diagnostics.Record("HELPER_PROCESS_STARTED");
        try
        {
            if (testDataDirectory is null)
            {
                dataDirectory = await HelperStartupRetry.RunAsync<string>(
                    _ =>
                    {
                        var resolvedDataDirectory = HelperPaths.DataDirectory;
                        if (!Path.IsPathFullyQualified(resolvedDataDirectory))
                        {
                            throw new IOException("profile_unavailable");
                        }
                        return Task.FromResult(resolvedDataDirectory);
                    },
                    "profile_unavailable",
                    diagnostics,
                    cancellationToken);
                // The recorder is rebuilt because the first one was bound to a path that had not
                // yet been checked. Later records go to the verified directory.
                diagnostics = new HelperStartupDiagnostics(dataDirectory);
                diagnostics.Record("HELPER_PROFILE_READY");
            }
            exitCode = await RunCoreAsync(dataDirectory, diagnostics, lifecycle, cancellationToken);
            return exitCode;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            exitCode = 0;
            return exitCode;
        }
        catch (Exception exception)
        {
            // ServiceLoopStarted is set only when the pipe service reports its loop start. This
            // lets a crash while serving be told apart from a failure during startup.
            lifecycle.ExitReason = lifecycle.ServiceLoopStarted
                ? "service_loop_exception"
                : "startup_failed";
            // Arms are tested top-down, so a HelperStartupFailure keeps its own code. For example,
            // the "capability_invalid" wrapper thrown during capability loading is reported as is,
            // and an unwrapped SqliteException becomes "database_unrecoverable".
            var code = exception switch
            {
                HelperStartupFailure failure => failure.Code,
                InvalidDataException or JsonException => "configuration_invalid",
                FormatException or CryptographicException => "capability_invalid",
                SqliteException => "database_unrecoverable",
                _ => "startup_unavailable"
            };
            diagnostics.Record(
                "HELPER_FATAL_STARTUP_ERROR",
                reason: code,
                error: exception);
            // Writing the error file is best effort. Only IO and access errors are swallowed here,
            // so a missing or read-only directory still leaves the exit code at 1.
            try
            {
                await WriteFatalAsync(dataDirectory, code, exception);
            }
            catch (Exception writeError) when (
                writeError is IOException or UnauthorizedAccessException)
            {
            }
            return 1;
        }
        finally
        {
            // Runs on every exit path. The cancellation flag also counts the lifetime flag set by
            // the registration callback, so an internal shutdown is reported as a cancellation
            // even when the caller's token never fired.
            diagnostics.Record(
                "HELPER_PROCESS_EXITING",
                reason: lifecycle.ExitReason,
                exitCode: exitCode,
                cancellationRequested: cancellationToken.IsCancellationRequested || lifecycle.LifetimeCancelled,
                shutdownRequested: lifecycle.ShutdownRequested,
                completedNormally: lifecycle.ServiceCompletedNormally);
        }
    }

    /// <summary>
    /// Returns 0 when another healthy instance already serves the pipe or when the service stops
    /// through cancellation. Every other outcome leaves as an exception for RunAsync to classify.
    /// </summary>
    private static async Task<int> RunCoreAsync(
        string dataDirectory,
        HelperStartupDiagnostics diagnostics,
        HelperLifetimeState lifecycle,
        CancellationToken cancellationToken)
    {
        // Directory creation goes through the retry helper so that profile errors are retried and
        // reported under "profile_unavailable".
        _ = await HelperStartupRetry.RunAsync<object?>(
            _ =>
            {
                Directory.CreateDirectory(dataDirectory);
                return Task.FromResult<object?>(null);
            },
            "profile_unavailable",
            diagnostics,
            cancellationToken);
        // The lock loop has no attempt limit. It ends only by acquiring the lock, finding a
        // healthy holder, or by cancellation, which makes Task.Delay throw.
        var lockPath = Path.Combine(dataDirectory, "helper-instance.lock");
        UserInstanceLock? heldLock = null;
        var attempt = 0;
        for (; ; )
        {
            var candidate = await HelperStartupRetry.RunAsync<UserInstanceLock>(
                _ => Task.FromResult(new UserInstanceLock(lockPath)),
                "instance_lock_unavailable",
                diagnostics,
                cancellationToken);
            if (candidate.Acquired)
            {
                heldLock = candidate;
                break;
            }
            // A lock that was not acquired is disposed before the next attempt, so each pass holds
            // at most one candidate.
            candidate.Dispose();
            string pipeName;
            try
            {
                // The holder's pipe name comes from the stored configuration. When that file is
                // unreadable or invalid, the default name is probed instead.
                pipeName = new HelperConfigurationStore(dataDirectory).Load().PipeName;
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                pipeName = HelperConfiguration.Default.PipeName;
            }
            if (await HelperStartupRetry.IsHealthyInstanceAsync(pipeName, cancellationToken))
            {
                diagnostics.Record(
                    "HELPER_ALREADY_RUNNING",
                    retryAttempt: attempt,
                    reason: "healthy_instance");
                lifecycle.ExitReason = "healthy_instance_already_running";
                return 0;
            }
            // The pre-increment makes the first recorded retry 1, and Backoff receives that same
            // value.
            diagnostics.Record(
                "HELPER_STARTUP_RETRY",
                retryAttempt: ++attempt,
                reason: "instance_lock_held_no_healthy_listener");
            await Task.Delay(HelperStartupRetry.Backoff(attempt), cancellationToken);
        }
        // The using declaration keeps the lock until RunCoreAsync returns, which includes the wait
        // for the background loops during shutdown.
        using var instanceLock = heldLock;
        diagnostics.Record("HELPER_INSTANCE_LOCK_ACQUIRED", retryAttempt: attempt);
        // The linked source is cancelled by the caller's token, by the shutdown callback, or by
        // the finally block. Every background loop and retry below uses its token.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // ShutdownRequested is set before the shutdown path cancels, so the callback can label the
        // cause "explicit_shutdown" rather than "external_cancellation".
        var lifetimeRegistration = lifetime.Token.Register(() =>
        {
            lifecycle.MarkCancelled();
            diagnostics.Record(
                "HELPER_LIFETIME_CANCELLED",
                reason: lifecycle.ShutdownRequested
                    ? "explicit_shutdown"
                    : "external_cancellation",
                cancellationRequested: true,
                shutdownRequested: lifecycle.ShutdownRequested);
        });
        HelperConfiguration? config = null;
        LocalPrintConfiguration? printer = null;
        byte[]? capability = null;
        // The first problem found wins, because each later check runs only while the value is
        // still "ready". With no printer and no bridge file, the result is
        // "configuration_required", not "capability_missing".
        var configurationHealth = "ready";
        try
        {
            config = await HelperStartupRetry.RunAsync<HelperConfiguration>(
                _ => Task.FromResult(new HelperConfigurationStore(dataDirectory).Load()),
                "configuration_file_unavailable",
                diagnostics,
                lifetime.Token);
            diagnostics.Record("HELPER_CONFIG_LOADED");
            printer = await HelperStartupRetry.RunAsync<LocalPrintConfiguration?>(
                _ => Task.FromResult(new LocalPrintConfigurationStore(dataDirectory).Load()),
                "printer_configuration_file_unavailable",
                diagnostics,
                lifetime.Token);
            if (printer is null && configurationHealth == "ready")
            {
                configurationHealth = "configuration_required";
            }

            var bridgeStore = NativeBridgeConfigurationStore.ForResident(dataDirectory);
            // A bridge file written for a different pipe name is rejected before its capability is
            // unprotected. The comparison uses the configuration loaded just above.
            Func<byte[]> readCapability = () =>
            {
                var bridgeConfiguration = bridgeStore.Load();
                if (bridgeConfiguration.PipeName != config.PipeName)
                {
                    throw new InvalidDataException("bridge_pipe_mismatch");
                }
                return bridgeStore.UnprotectCapability(bridgeConfiguration);
            };
            if (bridgeStore.Exists)
            {
                // Cancellation and errors that HelperStartupRetry.IsTransient classifies as
                // transient pass through unchanged. Any other error while reading the capability
                // is rewrapped so it is reported as "capability_invalid".
                try
                {
                    capability = await HelperStartupRetry.RunAsync<byte[]>(
                        _ => Task.FromResult(readCapability()),
                        "capability_file_unavailable",
                        diagnostics,
                        lifetime.Token);
                }
                catch (Exception exception) when (
                    exception is not OperationCanceledException &&
                    !HelperStartupRetry.IsTransient(exception))
                {
                    throw new HelperStartupFailure("capability_invalid", exception);
                }
            }
            else if (configurationHealth == "ready")
            {
                configurationHealth = "capability_missing";
            }
            diagnostics.Record(
                "HELPER_CAPABILITY_LOADED",
                reason: capability is null ? "capability_missing" : null);
            var databasePath = Path.Combine(dataDirectory, "print-service.db");
            var store = new JobStore(databasePath);
            diagnostics.Record("HELPER_DATABASE_INITIALIZING");
            // Initialization and recovery form one retry unit, so a failure during recovery runs
            // initialization again on the next attempt.
            _ = await HelperStartupRetry.RunAsync<object?>(
                async token =>
                {
                    await store.InitializeAsync(token);
                    await store.RecoverAsync(token);
                    return null;
                },
                "database_retrying",
                diagnostics,
                lifetime.Token);
            diagnostics.Record("HELPER_DATABASE_READY");
            var accountStates = new HelperAccountStateStore(
                Path.Combine(dataDirectory, "helper-account-state.json"));
            var credentialStore = new WindowsUserCredentialStore(
                Path.Combine(dataDirectory, "helper-device-credential.bin"));
            var templateCache = new TemplateCacheStore(dataDirectory);
            var templateRuntimeSlot = new ShowTemplateRuntimeSlot();

            // With a printer, the pipeline uses the real resolver, renderer, printer resolver and
            // spooler, and publishes a new ShowTemplateRuntime into the shared slot. Without one,
            // a single DeterministicDevelopmentAdapter fills all four roles and the template slot
            // is left as it was. Live events need a printer, a capability and the configuration
            // flag together.
            PrintPipeline BuildPipeline(
                HelperConfiguration selectedConfig,
                LocalPrintConfiguration? selectedPrinter)
            {
                var hasPrinter = selectedPrinter is not null;
                var development = new DeterministicDevelopmentAdapter();
                var resolver = hasPrinter
                    ? new SystemTemplateResolver(
                        selectedPrinter!.Geometry,
                        selectedConfig.TemplateId)
                    : null;
                var renderer = hasPrinter
                    ? new WindowsLabelRenderer(selectedConfig.LogoDataUrl)
                    : null;
                ShowTemplateRuntime? showTemplateRuntime = null;
                if (hasPrinter)
                {
                    showTemplateRuntime = new ShowTemplateRuntime(
                        templateCache,
                        accountStates,
                        resolver!,
                        renderer!,
                        () => (
                            selectedPrinter!.Geometry.WidthMm,
                            selectedPrinter.Geometry.HeightMm,
                            selectedPrinter.Geometry.Dpi));
                    templateRuntimeSlot.Replace(showTemplateRuntime);
                }
                return new PrintPipeline(
                    store,
                    hasPrinter ? resolver! : development,
                    hasPrinter ? renderer! : development,
                    hasPrinter
                        ? new WindowsPrinterResolver(
                            selectedPrinter!,
                            new WinSpoolPrinterProvider())
                        : development,
                    hasPrinter ? new WindowsPrintSpooler() : development,
                    modeLabel: hasPrinter ? "physical" : "unconfigured",
                    allowLiveEvents: hasPrinter && capability is not null && selectedConfig.AllowLiveEvents,
                    templateRuntimeSlot: hasPrinter ? templateRuntimeSlot : null);
            }

            var pipeline = BuildPipeline(config, printer);
            // The slot holds the current pipeline, so components that are given it see
            // replacements made later by setup.
            var pipelineSlot = new PrintPipelineSlot(pipeline);

            // Setup invokes this to switch printers or configuration. The pipeline is swapped
            // first, then the captured locals are reassigned, so RuntimeStatus and the template
            // geometry delegate read the new values. Health is recomputed from the printer alone,
            // so after a replacement it is only "ready" or "configuration_required".
            void ReplaceActiveRuntime(
                HelperConfiguration selectedConfig,
                LocalPrintConfiguration? selectedPrinter)
            {
                pipelineSlot.Replace(BuildPipeline(selectedConfig, selectedPrinter));
                config = selectedConfig;
                printer = selectedPrinter;
                configurationHealth = selectedPrinter is null
                    ? "configuration_required"
                    : "ready";
            }

            // Setup receives only whether a capability exists, never the bytes themselves.
            var setup = new HelperSetupCoordinator(
                dataDirectory,
                store,
                new WinSpoolPrinterProvider(),
                capability is not null,
                config,
                printer,
                pipelineSlot,
                ReplaceActiveRuntime);
            var (buildVersion, buildCommit) = HelperBuildMetadata.Read();
            var developmentInstallation = NativeBridgeConfigurationStore
                .InstalledDevelopmentHost(dataDirectory);
            // A development host installation selects the development native messaging name for
            // registration.
            var installation = new HelperInstallation(
                dataDirectory,
                Path.GetDirectoryName(Environment.ProcessPath) ?? HelperPaths.InstallDirectory,
                new WindowsUserRegistration(
                    developmentInstallation
                        ? "com.ixnolia.live_v2_dev"
                        : "com.ixnolia.live_v2"),
                developmentInstallation);

            // Computed on each call: the printer is probed live and the registration state is read
            // fresh. Status prefers the printer's own status and falls back to the configuration
            // health. When the registration probe fails with IO, access or security errors, the
            // failure is recorded and both flags stay false.
            HelperRuntimeStatus RuntimeStatus()
            {
                var (exists, status) = HelperPrinterHealth.Probe(printer, new WinSpoolPrinterProvider());
                var autostartRegistered = false;
                var nativeRegistered = false;
                try
                {
                    // The registration result is serialized with the shared JSON options and
                    // parsed back, so the two flags are read by the property names those options
                    // produce.
                    using var registration = JsonDocument.Parse(
                        JsonSerializer.Serialize<object>(installation.RegistrationStatus(), JsonDefaults.Options));
                    var root = registration.RootElement;
                    autostartRegistered = root.GetProperty("autostartRegistered").GetBoolean();
                    nativeRegistered = root.GetProperty("nativeMessagingRegistered").GetBoolean();
                }
                catch (Exception exception) when (
                    exception is IOException or UnauthorizedAccessException or SecurityException)
                {
                    diagnostics.Record(
                        "HELPER_STARTUP_RETRY",
                        reason: "registration_probe_unavailable",
                        error: exception);
                }
                return new HelperRuntimeStatus(
                    status ?? configurationHealth,
                    capability is not null,
                    exists,
                    status,
                    dataDirectory,
                    databasePath,
                    config.PipeName,
                    setup.LiveEnabled,
                    printer?.Geometry.WidthMm,
                    printer?.Geometry.HeightMm,
                    printer?.Geometry.Dpi,
                    autostartRegistered,
                    nativeRegistered,
                    "listening");
            }

            diagnostics.Record("HELPER_PRINTER_PROBE_PENDING");
            // Mode, queue and template are captured at startup, while runtime status stays live
            // through the delegate. The instance id is a fresh GUID in the 32-hex-digit "N" form
            // for each process.
            var metadata = new ServiceMetadata(
                buildVersion,
                buildCommit,
                DateTimeOffset.UtcNow,
                printer is null ? "unconfigured" : "physical",
                printer?.QueueName,
                config.TemplateId,
                RuntimeStatus,
                Guid.NewGuid().ToString("N"));
            // Each API client gets its own HttpClient with the production base address and a
            // 15-second timeout.
            var accountClient = new HelperAccountApiClient(new HttpClient
            {
                BaseAddress = HelperAccountContract.ProductionApi,
                Timeout = TimeSpan.FromSeconds(15)
            });
            var account = new HelperAccountCoordinator(
                accountClient,
                credentialStore,
                accountStates,
                templateRuntime: templateRuntimeSlot);
            // Account startup is awaited before any loop starts, and its result code is recorded.
            var startupAccount = await account.StartupAsync(lifetime.Token);
            diagnostics.Record(
                "HELPER_ACCOUNT_AUTHORIZATION",
                reason: startupAccount.Code);
            // The loops are started here and awaited only during shutdown. Until then they run
            // concurrently with the rest of startup and with the pipe service.
            var accountLoop = account.RunRefreshLoopAsync(lifetime.Token);
            var heartbeatClient = new HelperStationHeartbeatApiClient(
                new HttpClient
                {
                    BaseAddress = HelperAccountContract.ProductionApi,
                    Timeout = TimeSpan.FromSeconds(15)
                });
            var heartbeat = new HelperStationHeartbeatCoordinator(
                heartbeatClient,
                credentialStore,
                new WinSpoolPrinterProvider(),
                (stage, reason, error) => diagnostics.Record(stage, reason: reason, error: error),
                statePath: Path.Combine(dataDirectory, "helper-heartbeat-state.json"));
            var heartbeatLoop = heartbeat.RunAsync(lifetime.Token);
            var usageClient = new UsageAccountingApiClient(
                new HttpClient
                {
                    BaseAddress = HelperAccountContract.ProductionApi,
                    Timeout = TimeSpan.FromSeconds(15)
                });
            var usage = new UsageAccountingCoordinator(store, usageClient, credentialStore);
            var usageLoop = usage.RunAsync(lifetime.Token);
            var templateClient = new LiveTemplateSyncClient(
                new HttpClient
                {
                    BaseAddress = HelperAccountContract.ProductionApi,
                    Timeout = TimeSpan.FromSeconds(15)
                });
            // The delegates read the current printer geometry, collect cache pins from account
            // states and the job store, and fetch the current account id on demand.
            var templateSync = new TemplateSyncCoordinator(
                templateClient,
                credentialStore,
                templateCache,
                new LiveTemplateContractValidator(),
                () => (
                    printer?.Geometry.WidthMm,
                    printer?.Geometry.HeightMm),
                token => TemplateCachePins.AllAsync(accountStates, store, token),
                async token => (await account.StatusAsync(token)).AccountId);
            // One full template sync completes before the pipe service starts.
            await templateSync.InitializeAsync(lifetime.Token);
            var templateResult = await templateSync.SyncAsync(lifetime.Token);
            diagnostics.Record(
                "HELPER_TEMPLATE_SYNC",
                reason: templateResult.Code ?? templateResult.State);
            // Update checks use the 15-second API client, and a second client with no base address
            // gets a 5-minute timeout.
            var updateSource = new HelperUpdateHttpSource(
                new HttpClient
                {
                    BaseAddress = HelperAccountContract.ProductionApi,
                    Timeout = TimeSpan.FromSeconds(15)
                },
                new HttpClient { Timeout = TimeSpan.FromMinutes(5) });
            var updateCoordinator = new HelperUpdateCoordinator(
                updateSource,
                new Ed25519ManifestSignatureVerifier(),
                new WindowsAuthenticodeVerifier(),
                new HelperUpdateLauncher(),
                credentialStore,
                new HelperUpdateStateStore(
                    Path.Combine(dataDirectory, "helper-update-state.json")),
                Path.Combine(dataDirectory, "Updates"),
                buildVersion,
                async token => (await account.StatusAsync(token)).ActiveProtectedShow,
                (stage, reason, error) => diagnostics.Record(stage, reason: reason, error: error));
            var protocol = new NamedPipeProtocol(
                pipeline,
                store,
                metadata,
                () =>
                {
                    // RequestShutdown returning false means a shutdown is already under way, so
                    // repeated requests schedule nothing more.
                    if (!lifecycle.RequestShutdown())
                    {
                        return;
                    }
                    diagnostics.Record(
                        "HELPER_SHUTDOWN_REQUEST_RECEIVED",
                        reason: "authenticated_shutdown",
                        shutdownRequested: true);
                    // Cancellation is pushed onto a separate task and delayed 150 ms so the
                    // callback returns at once and the requester can be acknowledged before the
                    // lifetime token fires.
                    _ = Task.Run(async () =>
                    {
                        diagnostics.Record(
                            "HELPER_SHUTDOWN_SCHEDULED",
                            reason: "acknowledgement_delay",
                            shutdownRequested: true);
                        await Task.Delay(150);
                        await lifetime.CancelAsync();
                    });
                },
                pipelineSlot,
                setup,
                account,
                templateSync,
                templateRuntimeSlot,
                updateCoordinator);
            // The update loop starts only after the pipe is confirmed listening.
            Task? updateLoop = null;

            Exception? serviceFault = null;
            try
            {
                // Each attempt builds a fresh NamedPipeService. If the service returns while the
                // lifetime is still active, it is turned into an IOException so the retry helper
                // handles it under "pipe_retrying".
                await HelperStartupRetry.RunAsync<object?>(
                    async token =>
                    {
                        var service = new NamedPipeService(
                            config.PipeName,
                            protocol,
                            pipeline,
                            config.AllowLiveEvents,
                            capability,
                            () => setup.LiveEnabled && RuntimeStatus().PrinterExists,
                            (stage, reason, error) =>
                            {
                                // The stage name is the only signal that the service loop began.
                                // RunAsync uses it to choose its exit reason.
                                if (stage == "HELPER_SERVICE_LOOP_STARTED")
                                {
                                    lifecycle.ServiceLoopStarted = true;
                                }
                                diagnostics.Record(
                                    stage,
                                    reason: reason,
                                    error: error,
                                    cancellationRequested: lifetime.IsCancellationRequested,
                                    shutdownRequested: lifecycle.ShutdownRequested);
                            },
                            pipelineSlot);
                        var serviceTask = service.RunAsync(token);
                        // Yielding lets the service run to its first await. If it has not already
                        // completed, the pipe is treated as listening and readiness is announced.
                        await Task.Yield();
                        if (!serviceTask.IsCompleted)
                        {
                            diagnostics.Record("HELPER_PIPE_LISTENING");
                            diagnostics.Record("HELPER_READY", reason: configurationHealth);
                            // The null-coalescing assignment keeps a retried pipe attempt from
                            // starting a second update loop.
                            updateLoop ??= updateCoordinator.RunAsync(lifetime.Token);
                        }
                        await serviceTask;
                        if (!lifetime.IsCancellationRequested)
                        {
                            throw new IOException("service_loop_returned_without_cancellation");
                        }
                        lifecycle.ServiceCompletedNormally = true;
                        return null;
                    },
                    "pipe_retrying",
                    diagnostics,
                    lifetime.Token);
                // The exit reason is set only after a normal return, when the service stopped
                // because the lifetime was cancelled.
                lifecycle.ExitReason = lifecycle.ShutdownRequested
                    ? "authenticated_shutdown"
                    : "external_cancellation";
            }
            catch (Exception exception)
            {
                // The fault is held so the loops are still cancelled, awaited and the capability
                // zeroed before it is rethrown.
                serviceFault = exception;
            }
            // After a fault the lifetime may still be active, and cancelling it here stops the
            // background loops.
            if (!lifetime.IsCancellationRequested)
            {
                await lifetime.CancelAsync();
            }
            // Each loop's cancellation is swallowed only because the lifetime is cancelled by now.
            // Any other exception from a loop propagates and skips the remaining awaits.
            try
            {
                await accountLoop;
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
            }
            try
            {
                await heartbeatLoop;
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
            }
            try
            {
                await usageLoop;
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
            }
            if (updateLoop is not null)
            {
                try
                {
                    await updateLoop;
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
                {
                }
            }
            // The capability bytes are cleared here before any rethrow. The finally block clears
            // them again for paths that leave earlier.
            if (capability is not null)
            {
                CryptographicOperations.ZeroMemory(capability);
            }
            if (serviceFault is not null)
            {
                // Rethrowing through ExceptionDispatchInfo keeps the original stack trace while
                // RunAsync maps the exception to a reason code.
                ExceptionDispatchInfo.Capture(serviceFault).Throw();
            }
            return 0;
        }
        finally
        {
            // The registration is disposed first, so the cancellation below does not mark the
            // lifecycle cancelled or record a lifetime-cancelled event.
            lifetimeRegistration.Dispose();
            // A startup step that throws after the loops started stops them too.
            lifetime.Cancel();
            if (capability is not null)
            {
                CryptographicOperations.ZeroMemory(capability);
            }
        }
    }

    /// <summary>
    /// Overwrites helper-last-error.json with the serialized diagnostic for the latest failure. It
    /// does not create the directory, so the write fails with an IOException when the directory is
    /// absent.
    /// </summary>
    private static Task WriteFatalAsync(
        string dataDirectory,
        string code,
        Exception exception)
    {
        var path = Path.Combine(dataDirectory, "helper-last-error.json");
        var content = JsonSerializer.Serialize(
            HelperFatalDiagnostic.From(code, exception),
            JsonDefaults.Options);
        return File.WriteAllTextAsync(path, content);
    }
}
