/*
 * Runs the Windows lifecycle commands for the print helper. These are configure, install, repair,
 * start, enable or disable startup, stop, uninstall and export diagnostics. Each returns exit code
 * 0 or 1. Install copies the published payload into a fresh release directory, then stops the
 * running helper through an authenticated pipe request. It migrates legacy state, registers,
 * starts the new helper and polls its status. A failure after staging rolls back registrations and
 * bridge files before diagnostics are written. Pipe traffic goes through QueryAsync, and StopAsync
 * treats an acquirable instance lock file as proof that no helper is running.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxnoLia.PrintService;

/// <summary>Install, repair, lifecycle, status, and support operations kept separate from service orchestration.</summary>
public static class ProductionCommands
{
    /// <summary>
    /// Returns 0 on success and 1 for any exception raised inside the try block. The platform check
    /// and the setup lines before the try are not covered, so an exception there reaches the caller
    /// instead of becoming exit code 1.
    /// </summary>
    public static async Task<int> RunAsync(string command, string[] args)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Print Helper lifecycle requires Windows.");
        var dataDirectory = HelperPaths.DataDirectory;
        // && binds tighter than ||, so this reads as devFlag || (!prodFlag && installedDev). With
        // no flags, the installed state decides. --production-host alone forces production.
        // --development-host wins even when both flags are given.
        var developmentHost = args.Contains("--development-host", StringComparer.Ordinal) || !args.Contains("--production-host", StringComparer.Ordinal)
            && NativeBridgeConfigurationStore.InstalledDevelopmentHost(dataDirectory);
        // Both identities are built even though only one is selected, because install, uninstall
        // and the legacy repair also read or change the other identity's manifest registration.
        var productionRegistration = new WindowsUserRegistration("com.ixnolia.live_v2");
        var developmentRegistration = new WindowsUserRegistration("com.ixnolia.live_v2_dev");
        var registration = developmentHost ? developmentRegistration : productionRegistration;
        var configStore = new HelperConfigurationStore(dataDirectory);
        var installationRoot = HelperPaths.InstallDirectory;
        try
        {
            switch (command)
            {
                case "configure-helper":
                {
                    // The with-expression copies the loaded record and replaces only these two
                    // fields, so every other setting is saved unchanged.
                    var configuration = configStore.Load();
                    // --allow-live-events takes precedence over --disable-live-events; if neither
                    // flag is given, the previously saved value is kept.
                    var updated = configuration with
                    {
                        TemplateId = Arg("--template", args) ?? configuration.TemplateId,
                        AllowLiveEvents = args.Contains("--allow-live-events", StringComparer.Ordinal) ||
                                          !args.Contains("--disable-live-events", StringComparer.Ordinal) && configuration.AllowLiveEvents
                    };
                    configStore.Save(updated);
                    Console.WriteLine(JsonSerializer.Serialize(updated, JsonDefaults.Options));
                    // Only the stored configuration is changed; nothing is sent to a running
                    // helper, so the change takes effect at its next start.
                    Console.WriteLine("Restart the installed helper to apply configuration changes.");
                    return 0;
                }
                case "install-helper":
                {
                    // All required arguments are checked before any state is read or changed, so a
                    // missing one fails without side effects and is classified later as
                    // installer_arguments_invalid.
                    var source = Path.GetFullPath(Arg("--source", args) ?? throw new ArgumentException("--source is required"));
                    var expectedVersion = Arg("--expected-version", args) ?? throw new ArgumentException("--expected-version is required");
                    var expectedCommit = Arg("--expected-commit", args) ?? throw new ArgumentException("--expected-commit is required");
                    var extensionId = Arg("--extension-id", args) ?? throw new ArgumentException("--extension-id is required; no production ID is assumed");
                    var approveDevelopmentOriginChange = args.Contains("--allow-development-origin-change", StringComparer.Ordinal);
                    var approveOwnedMigration = args.Contains("--migrate-owned-development-bridge", StringComparer.Ordinal);
                    var replaceOwnedInstallation = args.Contains("--replace-owned-installation", StringComparer.Ordinal);
                    // Replacing an owned installation is allowed only for the production identity
                    // with the approved extension ID constant.
                    if (replaceOwnedInstallation && (developmentHost || extensionId != OwnedHelperRuntimeInspector.ApprovedProductionExtensionId))
                        throw new InvalidOperationException("Owned installation replacement requires the approved production host and extension ID.");
                    // The source directory must contain both executables; the identity check below
                    // reads version data from each of them.
                    if (!Directory.Exists(source) || !File.Exists(Path.Combine(source, "IxnoLia.PrintHelper.exe")) || !File.Exists(Path.Combine(source, "IxnoLia.PrintService.exe")))
                        throw new InvalidDataException("A published helper and broker must both exist in --source.");
                    // The version and commit of the running installer, the publish metadata and
                    // both binaries must all agree before anything is staged.
                    try { ValidateInstallerRuntimeIdentity(source, expectedVersion, expectedCommit); }
                    catch (Exception exception) { throw InstallFailure("runtime_identity", "installer_runtime_identity_mismatch", "The executing installer runtime does not match the signed payload identity.", exception); }
                    // The startup command is captured before any change so rollback can restore
                    // it. ParseExecutable yields null when the command is missing or unquoted.
                    var priorStartup = registration.StartupCommand;
                    var priorPath = ParseExecutable(priorStartup);
                    // Inspection of the existing owned runtime runs only with the replace flag.
                    // Otherwise a plan built from fixed values and empty arrays is used, so no
                    // existing release is treated as obsolete.
                    var replacementPlan = replaceOwnedInstallation
                        ? new OwnedHelperRuntimeInspector(new WindowsAuthenticodeVerifier()).Inspect(dataDirectory, installationRoot, priorStartup, productionRegistration.NativeHostManifest, developmentRegistration.NativeHostManifest)
                        : new OwnedHelperReplacementPlan(false, true, false, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());
                    // RequireSafe throws when the inspected plan is not acceptable, which stops
                    // the install at the ownership stage before anything is copied.
                    try { replacementPlan.RequireSafe(); }
                    catch (Exception exception) { throw InstallFailure("ownership", "owned_runtime_validation_failed", "The existing Helper installation could not be verified as IxnoLia-owned.", exception); }
                    // The registered runtime is resolved against both manifests. If it is null
                    // while a helper is still running, the later StopAsync call with
                    // requireResolvedRuntime refuses to guess which capability to use.
                    var priorRuntime = NativeBridgeConfigurationStore.ResolveRegisteredRuntime(dataDirectory, priorPath, [productionRegistration.NativeHostManifest, developmentRegistration.NativeHostManifest]);
                    var migratedLegacyDevelopmentIdentity = false;
                    // bridgeExistedBefore is kept for rollback: if neither a manifest nor a bridge
                    // existed, the capability created by registration is removed again.
                    var priorBridge = new NativeBridgeConfigurationStore(dataDirectory, true, developmentHost);
                    var bridgeExistedBefore = priorBridge.Exists;
                    // Ownership means the manifest text matches the development host name, the
                    // stdio type and exactly one origin built from the stored extension ID.
                    var existingBridgeOwned = IsOwnedDevelopmentBridge(File.Exists(priorBridge.ManifestPath) ? File.ReadAllText(priorBridge.ManifestPath) : null, priorBridge.Exists ? priorBridge.Load().ExtensionId : null);
                    // A changed extension ID is blocked unless --allow-development-origin-change
                    // is given, or --migrate-owned-development-bridge is given and the bridge is
                    // owned. The inner test also lets an owned replacement through when the plan
                    // reports existing state.
                    if (priorBridge.Exists && priorBridge.Load().ExtensionId != extensionId && !approveDevelopmentOriginChange && !(approveOwnedMigration && existingBridgeOwned))
                    {
                        // Owned install/upgrade performs a rollback-capable, atomic origin replacement; unowned changes still require an explicit migration flag.
                        if (!replaceOwnedInstallation || !replacementPlan.ExistingState)
                        throw InstallFailure("identity", "extension_origin_migration_required", "The existing Native Messaging origin requires an explicit owned migration.", new InvalidOperationException("Extension ID change requires an explicit migration; upgrade preserves the existing origin allowlist."));
                    }
                    // The development registration and the short development store files are
                    // snapshotted because install may retire them. A null content means the file
                    // was absent, and RestoreFile deletes it on rollback.
                    var priorDevelopmentHost = developmentRegistration.NativeHostManifest;
                    var developmentStore = new NativeBridgeConfigurationStore(dataDirectory, false, false);
                    var priorDevelopmentManifestContents = File.Exists(developmentStore.ManifestPath) ? File.ReadAllText(developmentStore.ManifestPath) : null;
                    var priorDevelopmentBridgeContents = File.Exists(developmentStore.ConfigurationPath) ? File.ReadAllText(developmentStore.ConfigurationPath) : null;
                    // The approved production repair collapses the historical full-name development bridge into the
                    // canonical short bridge; other production installations never remove the development identity.
                    var retireDevelopmentHost = !developmentHost && (replacementPlan.RetireDevelopmentHost ||
                        existingBridgeOwned && string.Equals(priorDevelopmentHost, priorBridge.ManifestPath, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(priorDevelopmentHost, developmentStore.ManifestPath, StringComparison.OrdinalIgnoreCase) &&
                        IsOwnedDevelopmentBridge(File.Exists(developmentStore.ManifestPath) ? File.ReadAllText(developmentStore.ManifestPath) : null, developmentStore.Exists ? developmentStore.Load().ExtensionId : null));
                    var priorHost = registration.NativeHostManifest;
                    // The legacy snapshot is taken before anything is stopped so its startup and
                    // host entries can be restored if the install fails.
                    var legacySnapshot = LegacyRegistrationSnapshot.Capture(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
                    // Each detected legacy startup entry becomes a diagnostic event. The
                    // tray_powershell category gets its own event name.
                    var migrationEvents = legacySnapshot.StartupEntries.Select(entry => new LegacyMigrationEvent(
                        entry.Category == "tray_powershell" ? "LEGACY_TRAY_AUTOSTART_DETECTED" : "LEGACY_HELPER_DETECTED",
                        entry.Name, entry.Category, entry.Version, "detected")).ToList();
                    LegacyStateMigrationResult? legacyStateMigration = null;
                    // A non-null result means the prior startup command is a recognized legacy run
                    // entry. Such a path skips the release-directory check and is never restarted
                    // on rollback.
                    var legacyPath = LegacyHelperMigration.RecognizedRunEntry("IxnoLia Print Helper", priorStartup, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
                    // A current-style registration must point inside the releases directory;
                    // otherwise the install stops before staging.
                    if (priorPath != null && legacyPath == null)
                    {
                        try { ValidateInstalledPath(priorPath); }
                        catch (Exception exception) { throw InstallFailure("prior_registration", "registered_runtime_path_invalid", "The registered Helper runtime path is not an owned release path.", exception); }
                    }
                    // The selected bridge's manifest and configuration text are read now so
                    // rollback can write them back exactly.
                    var priorManifest = File.Exists(priorBridge.ManifestPath) ? File.ReadAllText(priorBridge.ManifestPath) : null;
                    var priorBridgePath = priorBridge.ConfigurationPath;
                    var priorBridgeContents = File.Exists(priorBridgePath) ? File.ReadAllText(priorBridgePath) : null;
                    var releases = Path.Combine(installationRoot, "releases");
                    // Each release gets a unique directory name: 14 UTC timestamp digits, a
                    // hyphen, then the first 8 hex characters of a new GUID, so repeated installs
                    // in the same second still differ.
                    var release = Path.Combine(releases, DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N")[..8]);
                    // A failed copy removes the partial release; errors from that cleanup are
                    // swallowed so the copy failure is the one reported.
                    try { PublishedPayload.Copy(source, release); }
                    catch (Exception exception) { try { PublishedPayload.DeleteRelease(release, releases); } catch { } throw InstallFailure("payload_copy", "payload_copy_failed", "The verified Helper payload could not be staged.", exception); }
                    var installed = new HelperInstallation(dataDirectory, release, registration, developmentHost);
                    // Every failure from here on, including diagnostics writing and
                    // obsolete-release cleanup, enters the rollback handler below.
                    try
                    {
                        // requireResolvedRuntime makes the stop fail if a helper holds the
                        // instance lock but no registered runtime was resolved. The final true
                        // marks that rollback is attempted for this failure.
                        try { await StopAsync(dataDirectory, priorRuntime?.Store, requireResolvedRuntime: true); }
                        catch (Exception exception) { throw new HelperInstallException("preinstall_shutdown", "preinstall_shutdown_failed", "The running Print Helper could not be authenticated and stopped.", exception, null, true); }
                        // The result is remembered so the legacy development repair can be
                        // completed only after the new helper is healthy.
                        if (NativeBridgeConfigurationStore.MigrateLegacyDevelopmentIdentity(dataDirectory))
                            migratedLegacyDevelopmentIdentity = true;
                        // Pair migration deliberately happens only after the old Helper has stopped and rollback state exists.
                        migrationEvents.AddRange(LegacyProcessStopper.StopOwned(legacySnapshot.StartupEntries, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));
                        // The third argument tells the migration whether any legacy startup or
                        // native-host entries were found. The returned result is kept so rollback
                        // can remove a credential it created.
                        legacyStateMigration = LegacyStateMigration.Migrate(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            dataDirectory,
                            legacySnapshot.StartupCount > 0 || legacySnapshot.NativeHostCount > 0);
                        migrationEvents.AddRange(legacyStateMigration.Events);
                        // After shutdown nothing should answer on the configured pipe; a status
                        // reply here means another process owns it, and registering would point
                        // clients at that process.
                        using (var existing = await QueryAsync(configStore.Load().PipeName, "status", new { }))
                            if (existing != null) throw new HelperInstallException("pipe_ownership", "helper_pipe_in_use", "Another service is using the Helper pipe; stop that development service before installation.", null, null, true);
                        try { installed.Register(extensionId); }
                        catch (Exception exception) { throw new HelperInstallException("registration", "registration_failed", "Native Messaging registration could not be updated.", exception, null, true); }
                        try
                        {
                            // The registration status is serialized and parsed again so its two
                            // flags can be read by JSON name. A missing property throws
                            // KeyNotFoundException and is reported as registration_health.
                            using var registrationHealth = JsonDocument.Parse(JsonSerializer.Serialize(installed.RegistrationStatus(), JsonDefaults.Options));
                            var health = registrationHealth.RootElement;
                            if (!health.GetProperty("autostartRegistered").GetBoolean() || !health.GetProperty("nativeMessagingRegistered").GetBoolean())
                                throw new InvalidDataException("required_registration_missing");
                        }
                        catch (Exception exception) when (exception is not HelperInstallException) { throw new HelperInstallException("registration_health", "registration_health_failed", "The Helper registration did not pass its local health check.", exception, null, true); }
                        try { Start(installed.ResidentPath); }
                        catch (Exception exception) { throw new HelperInstallException("startup", "startup_failed", "The updated Print Helper could not be started.", exception, null, true); }
                        JsonDocument? reply = null;
                        // Up to 20 polls with a 250 ms delay each, so at least about five seconds.
                        // Each failed connect inside QueryAsync can add up to 1.5 s more.
                        for (var attempt = 0; attempt < 20 && reply == null; attempt++)
                        {
                            await Task.Delay(250);
                            reply = await QueryAsync(configStore.Load().PipeName, "status", new { });
                        }
                        // A healthy start needs a reply with ok true and an object at
                        // payload.runtime. A reply missing either property throws from GetProperty
                        // and is rolled back as runtime_validation.
                        if (reply == null || !reply.RootElement.GetProperty("ok").GetBoolean()
                            || !reply.RootElement.GetProperty("payload").GetProperty("runtime").ValueKind.Equals(JsonValueKind.Object))
                            throw new HelperInstallException("startup_health", "startup_health_failed", "The updated Print Helper did not pass its local runtime health check.", null, null, true);

                        // Retirement happens only after the health check, so a failed install
                        // never loses the development identity. Rollback also restores it from the
                        // saved path.
                        if (retireDevelopmentHost)
                        {
                            // With the replace flag, the short development manifest and
                            // configuration are deleted, because RestoreFile with null content
                            // deletes the file.
                            developmentRegistration.NativeHostManifest = null;
                            // Only the current development scope is removed. Full legacy names are retained for operator review.
                            if (replaceOwnedInstallation) { RestoreFile(developmentStore.ManifestPath, null); RestoreFile(developmentStore.ConfigurationPath, null); }
                        }
                        // A development install finishes the legacy identity repair in the
                        // non-production mode. That mode also clears a production registration
                        // that points at the production bridge and removes the legacy identity
                        // files.
                        if (migratedLegacyDevelopmentIdentity && developmentHost) CompleteLegacyDevelopmentRepair(dataDirectory, productionRepaired: false);
                        // Legacy registrations are removed only after the new helper reported
                        // healthy; before that, rollback can still restore them.
                        migrationEvents.AddRange(legacySnapshot.RemoveAfterHealthyInstall());
                        migrationEvents.Add(new("LEGACY_MIGRATION_COMPLETE", null, "migration", null, "healthy"));
                        WriteMigrationDiagnostics(dataDirectory, migrationEvents);
                        // Cleanup skips the directory just installed. Only IO, access and
                        // invalid-data errors become warnings in the form name:ExceptionType; any
                        // other error rolls the install back.
                        var obsoleteRemovalWarnings = new List<string>();
                        // Cleanup follows the healthy install and is separately confirmed by --replace-owned-installation.
                        foreach (var obsolete in replacementPlan.ObsoleteReleaseDirectories.Where(path => !string.Equals(path, release, StringComparison.OrdinalIgnoreCase)))
                        {
                            try { PublishedPayload.DeleteRelease(obsolete, releases); }
                            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
                            { obsoleteRemovalWarnings.Add(Path.GetFileName(obsolete) + ":" + exception.GetType().Name); }
                        }
                        // The success summary goes to standard output. Migration details are
                        // limited to the first 20 events, and the health section embeds the raw
                        // status payload.
                        Console.WriteLine(JsonSerializer.Serialize(new
                        {
                            installed = release,
                            stateDirectory = dataDirectory,
                            ownedInstallationReplaced = replaceOwnedInstallation,
                            preservedExtensionIds = replacementPlan.ExistingExtensionIds,
                            retiredDevelopmentHost = retireDevelopmentHost,
                            obsoleteReleaseRemovalWarnings = obsoleteRemovalWarnings,
                            migration = new { startup = legacySnapshot.StartupCount, hosts = legacySnapshot.NativeHostCount, complete = true, details = migrationEvents.Take(20).ToArray() },
                            health = reply.RootElement
                        }, JsonDefaults.Options));
                        var payload = reply.RootElement.GetProperty("payload");
                        // "paired" requires an authorization object whose paired flag is true; a
                        // missing object or flag yields pairing_pending.
                        var pairing = payload.TryGetProperty("authorization", out var authorization)
                                      && authorization.ValueKind == JsonValueKind.Object
                                      && authorization.TryGetProperty("paired", out var paired) && paired.GetBoolean()
                            ? "paired" : "pairing_pending";
                        // "configured" requires payload.runtime.printerExists to be true; anything
                        // else is reported as printer_pending.
                        var printer = payload.TryGetProperty("runtime", out var runtimeState)
                                      && runtimeState.ValueKind == JsonValueKind.Object
                                      && runtimeState.TryGetProperty("printerExists", out var exists) && exists.GetBoolean()
                            ? "configured" : "printer_pending";
                        // Diagnostics are secondary to a factually successful installation and are not rolled back.
                        try { HelperInstallDiagnostics.WriteSuccess(dataDirectory, pairing, printer); }
                        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { Console.Error.WriteLine("Installation completed; result diagnostics could not be persisted (" + exception.GetType().Name + ")."); }
                        // The reply is disposed by hand because it is declared outside a using, so
                        // it can be reassigned in the polling loop.
                        reply.Dispose();
                        return 0;
                    }
                    catch (Exception installFailure)
                    {
                        // Roll back only this attempted installation. An install cannot leave new helper state paired with old registrations.
                        try
                        {
                            // The new helper may never have started, so a failed stop here is
                            // ignored and restoration continues.
                            try { await StopAsync(dataDirectory); } catch { }
                            // Restores the selected identity's startup command, host manifest path
                            // and manifest file from the values captured before staging.
                            InstallRollback.RestoreRegistration(
                                registration,
                                priorStartup,
                                priorHost,
                                priorBridge.ManifestPath,
                                priorManifest);
                            // This undoes the retirement above only when it was planned. The two
                            // file restores that follow run in every case, deleting files that did
                            // not exist before.
                            if (retireDevelopmentHost) developmentRegistration.NativeHostManifest = priorDevelopmentHost;
                            RestoreFile(developmentStore.ManifestPath, priorDevelopmentManifestContents);
                            RestoreFile(developmentStore.ConfigurationPath, priorDevelopmentBridgeContents);
                            // Legacy entries are put back only where they are now absent, so
                            // entries that survived are not duplicated.
                            legacySnapshot.RestoreIfAbsent();
                            // Removes a credential only if the legacy state migration got far
                            // enough to return a result.
                            if (legacyStateMigration is not null) LegacyStateMigration.RollbackCreatedCredential(dataDirectory, legacyStateMigration);
                            migrationEvents.Add(new("LEGACY_MIGRATION_ROLLED_BACK", null, "migration", null, "failed_install"));
                            // Diagnostics are best effort here; a write failure must not turn an
                            // otherwise complete rollback into rollback_failed.
                            try { WriteMigrationDiagnostics(dataDirectory, migrationEvents); }
                            catch { }
                            // Only a bridge configuration that existed before is rewritten. One
                            // created by this attempt is left in place unless the capability
                            // removal below applies.
                            if (priorBridgeContents != null) File.WriteAllText(priorBridgePath, priorBridgeContents);
                            // When neither a manifest nor a bridge existed before, the capability
                            // created by this attempt is removed.
                            if (priorManifest == null && !bridgeExistedBefore) installed.RemoveCapability();
                            // Only a prior current-style helper whose file still exists is
                            // restarted; legacy helpers are left stopped.
                            if (priorPath != null && legacyPath == null && File.Exists(priorPath)) Start(priorPath);
                            // The staged release is deleted last, after the registrations no
                            // longer point at it.
                            try { PublishedPayload.DeleteRelease(release, releases); } catch { }
                        }
                        catch (Exception rollbackFailure) { throw new HelperInstallException("rollback", "rollback_failed", "Installation failed and the previous Helper could not be fully restored.", rollbackFailure, null, true); }
                        // Unexpected exceptions are wrapped with rollbackAttempted set to true. A
                        // HelperInstallException is rethrown as is, keeping its original stage and
                        // code.
                        if (installFailure is not HelperInstallException)
                            throw InstallFailure("runtime_validation", "runtime_validation_failed", "The installed Helper encountered an unexpected local validation failure.", installFailure, true);
                        throw;
                    }
                }
                // Repair re-registers the installation that the startup command, or the host
                // manifest, already points to; it copies and starts nothing.
                case "repair-helper":
                {
                    var extensionId = Arg("--extension-id", args) ?? throw new ArgumentException("--extension-id is required");
                    // The legacy development identity is migrated before resolving the resident,
                    // so the registrations below see the migrated state.
                    var migratedLegacyDevelopmentIdentity = NativeBridgeConfigurationStore.MigrateLegacyDevelopmentIdentity(dataDirectory);
                    // The startup command is preferred. If startup is disabled, the helper path is
                    // derived from the directory of the manifest's service executable.
                    var resident = ParseExecutable(registration.StartupCommand) ?? InstalledHelperFromManifest(registration.NativeHostManifest) ??
                                   throw new InvalidOperationException("Installed helper path unavailable.");
                    ValidateInstalledPath(resident);
                    // The installation root is the resident's own release directory, so
                    // registration keeps pointing at the existing binaries.
                    var installed = new HelperInstallation(dataDirectory, Path.GetDirectoryName(resident)!, registration, developmentHost);
                    // Preserve an explicitly-selected operator origin unless the approved compatibility repair is present.
                    if (developmentHost) installed.RepairDevelopmentRegistration(extensionId);
                    else installed.Register(extensionId);
                    // For a production repair, completion only re-points the development
                    // registration at the short manifest. For a development repair, it also clears
                    // a matching production registration and removes the legacy identity files.
                    if (migratedLegacyDevelopmentIdentity) CompleteLegacyDevelopmentRepair(dataDirectory, !developmentHost);
                    Console.WriteLine("Per-user startup and Chrome Native Messaging registrations repaired.");
                    return 0;
                }
                // Start uses only the startup command; with startup disabled it fails rather than
                // falling back to the manifest.
                case "start-helper":
                {
                    var resident = ParseExecutable(registration.StartupCommand);
                    if (resident == null) throw new InvalidOperationException("Startup registration is missing.");
                    ValidateInstalledPath(resident);
                    Start(resident);
                    return 0;
                }
                // Clearing the startup command removes only autostart; the Native Messaging
                // registration and the running helper are not touched.
                case "disable-startup":
                    registration.StartupCommand = null;
                    Console.WriteLine("Per-user startup disabled; running helper is unchanged.");
                    return 0;
                case "enable-startup":
                {
                    // Path sources in order: the --helper-path argument, the current startup
                    // command, then the manifest-derived helper path.
                    var path = Arg("--helper-path", args) ?? ParseExecutable(registration.StartupCommand) ?? InstalledHelperFromManifest(registration.NativeHostManifest) ??
                               throw new ArgumentException("--helper-path is required when startup is disabled");
                    ValidateInstalledPath(path);
                    if (!File.Exists(path)) throw new FileNotFoundException("Installed helper executable missing.", path);
                    // The path is stored in quotes so ParseExecutable can read it back and paths
                    // with spaces still launch.
                    registration.StartupCommand = "\"" + Path.GetFullPath(path) + "\"";
                    Console.WriteLine("Per-user startup enabled.");
                    return 0;
                }
                case "stop-helper":
                    await StopAsync(dataDirectory);
                    return 0;
                // Uninstall first stops the helper so release directories are not in use when they
                // are deleted.
                case "uninstall-helper":
                {
                    await StopAsync(dataDirectory);
                    // The resident may be null when neither registration is present; the
                    // installation root is then used as the base for removal.
                    var resident = ParseExecutable(registration.StartupCommand) ?? InstalledHelperFromManifest(registration.NativeHostManifest);
                    if (resident != null) ValidateInstalledPath(resident);
                    var installed = new HelperInstallation(dataDirectory, resident == null ? installationRoot : Path.GetDirectoryName(resident)!, registration, developmentHost);
                    // If the other identity still has a manifest registration, the shared
                    // registrations, all release binaries and local data are kept, and the helper
                    // is restarted for that identity.
                    var otherIdentityRetained = (developmentHost ? productionRegistration : developmentRegistration).NativeHostManifest != null;
                    installed.RemoveRegistrations(removeShared: !otherIdentityRetained);
                    installed.RemoveCapability();
                    // Without a retained identity, every directory under releases is deleted, not
                    // only the one registered.
                    var releases = Path.Combine(installationRoot, "releases");
                    if (!otherIdentityRetained && Directory.Exists(releases))
                        foreach (var directory in Directory.EnumerateDirectories(releases)) PublishedPayload.DeleteRelease(directory, releases);
                    // --remove-data is ignored while the other identity is retained, because that
                    // identity still uses the same data directory.
                    var removeData = args.Contains("--remove-data", StringComparer.Ordinal);
                    if (removeData && !otherIdentityRetained) HelperDataCleanup.RemoveOwnedData(dataDirectory);
                    if (otherIdentityRetained && resident != null && File.Exists(resident)) Start(resident);
                    Console.WriteLine(otherIdentityRetained
                        ? "Selected Native Messaging identity removed. Shared Helper runtime and local data retained for the other identity."
                        : removeData ? "Helper registrations, release binaries, and local data removed." : "Helper registrations, capability, and release binaries removed. Job history and configuration retained.");
                    return 0;
                }
                case "export-helper-diagnostics":
                {
                    // An invalid configuration becomes null here, and the default pipe name is
                    // used to reach a running helper.
                    var config = TryLoad(configStore);
                    // A null status, from no helper or a failed connect, is exported as a null
                    // helperHealth instead of failing the export.
                    using var status = await QueryAsync(config?.PipeName ?? HelperConfiguration.Default.PipeName, "status", new { });
                    var release = ParseExecutable(registration.StartupCommand) ?? InstalledHelperFromManifest(registration.NativeHostManifest);
                    var registrationHealth = release == null ? null : new HelperInstallation(dataDirectory, Path.GetDirectoryName(release)!, registration, developmentHost).RegistrationStatus();
                    object? recentDiagnostics = null;
                    // The job database is read only if present; an IO or SQLite failure is
                    // recorded as database_unavailable instead of ending the export.
                    var databasePath = Path.Combine(dataDirectory, "print-service.db");
                    if (File.Exists(databasePath))
                    {
                        try { recentDiagnostics = await new JobStore(databasePath).RecentDiagnosticsAsync(); }
                        catch (Exception exception) when (exception is IOException or Microsoft.Data.Sqlite.SqliteException)
                        { recentDiagnostics = new { error = "database_unavailable" }; }
                    }
                    var legacy = LegacyRegistrationSnapshot.Capture(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
                    // Every file-based section goes through ReadBounded, so each contributes at
                    // most 2048 characters or null when the file is absent.
                    Console.WriteLine(JsonSerializer.Serialize(new
                    {
                        schemaVersion = 1,
                        createdAt = DateTimeOffset.UtcNow,
                        operatingSystem = Environment.OSVersion.VersionString,
                        architecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
                        helperPath = release,
                        helperVersion = HelperBuildMetadata.Read().Version,
                        buildCommit = HelperBuildMetadata.Read().Commit,
                        package = release == null ? null : HelperPackageMetadata.Read(Path.GetDirectoryName(release)!),
                        extensionId = TryReadExtensionId(dataDirectory),
                        legacyRegistrations = legacy.StartupEntries.Select(entry => new { entry.Name, entry.Category, entry.Version }).ToArray(),
                        startupRegistered = registration.StartupCommand != null,
                        nativeMessagingRegistered = registration.NativeHostManifest != null,
                        registrationHealth,
                        configuration = config == null ? "configuration_invalid" : "loaded",
                        configurationData = config,
                        printerConfiguration = TryLoadPrinter(dataDirectory),
                        databasePath,
                        helperHealth = status?.RootElement,
                        // Only counters and bounded enum codes belong in this exported evidence bundle.
                        recentDiagnostics,
                        lastError = ReadBounded(Path.Combine(dataDirectory, "helper-last-error.json")),
                        startupMetadata = ReadBounded(Path.Combine(dataDirectory, "helper-startup.json")),
                        heartbeatMetadata = ReadBounded(Path.Combine(dataDirectory, "helper-heartbeat-state.json")),
                        startupFallback = ReadBounded(new HelperStartupDiagnostics(dataDirectory).FallbackPath),
                        legacyMigration = ReadBounded(Path.Combine(dataDirectory, "legacy-migration-diagnostics.json"))
                    }, JsonDefaults.Options));
                    return 0;
                }
                default:
                    throw new ArgumentException($"Unknown helper command: {command}");
            }
        }
        catch (Exception exception)
        {
            // Failure diagnostics are written only for install. Failures raised before rollback
            // started, such as argument or payload errors, are classified here.
            if (command == "install-helper")
            {
                var install = exception as HelperInstallException ?? ClassifyValidationFailure(exception);
                // The fourth argument is false only for rollback_failed. Errors writing the
                // failure record are swallowed so the original error is still printed.
                try { HelperInstallDiagnostics.WriteFailure(dataDirectory, install, install.RollbackAttempted, install.Code != "rollback_failed"); }
                catch { }
            }
            Console.Error.WriteLine($"{command} failed: {exception.GetType().Name}: {exception.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Every install failure built here carries a sanitized detail code derived from the exception,
    /// never its free-text message.
    /// </summary>
    private static HelperInstallException InstallFailure(string stage, string code, string message, Exception exception, bool rollbackAttempted = false)
        => new(stage, code, message, exception, SafeInstallDetail(exception), rollbackAttempted);

    /// <summary>
    /// Maps an exception to a fixed lowercase code. An InvalidDataException message passes through
    /// only if it is itself such a code, for example executing_runtime_identity_mismatch.
    /// </summary>
    private static string SafeInstallDetail(Exception exception)
    {
        if (exception is InvalidDataException && System.Text.RegularExpressions.Regex.IsMatch(exception.Message, "^[a-z0-9_]{1,80}$")) return exception.Message;
        // Arm order matters: FileNotFoundException and DirectoryNotFoundException derive from
        // IOException, and the text-matched InvalidOperationException arms must come before the
        // generic one.
        return exception switch
        {
            KeyNotFoundException => "required_status_field_missing",
            JsonException => "json_invalid",
            UnauthorizedAccessException or System.Security.SecurityException => "access_denied",
            System.Security.Cryptography.CryptographicException => "cryptographic_validation_failed",
            FileNotFoundException => "required_file_missing",
            DirectoryNotFoundException => "required_directory_missing",
            IOException => "io_failure",
            TimeoutException => "operation_timed_out",
            InvalidOperationException operation when operation.Message.Contains("another service", StringComparison.OrdinalIgnoreCase) => "helper_pipe_in_use",
            InvalidOperationException operation when operation.Message.Contains("outside the IxnoLia", StringComparison.OrdinalIgnoreCase) => "registered_runtime_path_unowned",
            InvalidOperationException operation when operation.Message.Contains("Extension ID change", StringComparison.Ordinal) => "extension_origin_change_unapproved",
            InvalidOperationException => "local_state_invalid",
            ArgumentException => "argument_invalid",
            _ => "unexpected_local_error"
        };
    }

    /// <summary>
    /// ArgumentException is checked first, and the missing-file types before InvalidDataException,
    /// so each failure gets the most specific stage.
    /// </summary>
    private static HelperInstallException ClassifyValidationFailure(Exception exception)
        => exception is ArgumentException ? InstallFailure("arguments", "installer_arguments_invalid", "The installer command arguments are invalid.", exception)
        : exception is DirectoryNotFoundException or FileNotFoundException ? InstallFailure("source_payload", "source_payload_missing", "The installer payload is incomplete.", exception)
        : exception is InvalidDataException ? InstallFailure("source_payload", "source_payload_invalid", "The installer payload failed local validation.", exception)
        : exception is UnauthorizedAccessException or System.Security.SecurityException ? InstallFailure("filesystem_access", "filesystem_access_denied", "The installer could not access the per-user Helper location.", exception)
        : InstallFailure("validation", "validation_unexpected", "Installation validation encountered an unexpected local error.", exception);

    /// <summary>
    /// The checks run in order: argument format, the executing build, publish-metadata.json, then
    /// each binary. Each mismatch throws an InvalidDataException whose message is a reportable
    /// code.
    /// </summary>
    public static void ValidateInstallerRuntimeIdentity(string source, string expectedVersion, string expectedCommit)
    {
        // The version must have three numeric parts. The commit must be 8 to 40 lowercase hex
        // characters or the literal "unknown".
        if (!System.Text.RegularExpressions.Regex.IsMatch(expectedVersion, @"^[0-9]+\.[0-9]+\.[0-9]+$") ||
            !System.Text.RegularExpressions.Regex.IsMatch(expectedCommit, @"^(?:[0-9a-f]{8,40}|unknown)$")) throw new InvalidDataException("expected_runtime_identity_invalid");
        var build = HelperBuildMetadata.Read();
        // The payload verifier can check its metadata, but the installed lifecycle state is owned by this executable.
        if (!string.Equals(build.Version, expectedVersion, StringComparison.Ordinal) ||
            !string.Equals(build.Commit, expectedCommit, StringComparison.Ordinal)) throw new InvalidDataException("executing_runtime_identity_mismatch");
        var metadataPath = Path.Combine(source, "publish-metadata.json");
        if (!File.Exists(metadataPath)) throw new FileNotFoundException("publish_metadata_missing", metadataPath);
        using var metadata = JsonDocument.Parse(File.ReadAllText(metadataPath));
        var root = metadata.RootElement;
        
        // A missing property throws KeyNotFoundException and a non-string value throws
        // InvalidOperationException; both end up as install failures.
        if (root.GetProperty("helperVersion").GetString() != expectedVersion || root.GetProperty("buildCommit").GetString() != expectedCommit)
            throw new InvalidDataException("publish_metadata_identity_mismatch");
        foreach (var name in new[]{"IxnoLia.PrintService.exe","IxnoLia.PrintHelper.exe"})
        {
            var version = FileVersionInfo.GetVersionInfo(Path.Combine(source,name));
            var expectedPrefix = expectedVersion + "+";
            // For expected 1.2.3, a ProductVersion of "1.2.3+abc12345ff" yields commit
            // "abc12345ff". A ProductVersion without the "1.2.3+" prefix yields null and fails.
            var commit = version.ProductVersion?.StartsWith(expectedPrefix, StringComparison.Ordinal) == true
                ? version.ProductVersion[expectedPrefix.Length..] : null;
            // A prefix match accepts a full commit in the binary against an abbreviated expected
            // one. "unknown" accepts any suffix, but the "+" separator must still be present.
            var commitMatches = commit != null && (expectedCommit == "unknown" || commit.Equals(expectedCommit, StringComparison.Ordinal) || commit.StartsWith(expectedCommit, StringComparison.Ordinal));
            if (version.FileVersion != expectedVersion+".0" || !commitMatches) throw new InvalidDataException("payload_binary_identity_mismatch");
        }
    }

    /// <summary>
    /// Only InvalidDataException is treated as an invalid configuration; other load errors still
    /// propagate to the caller.
    /// </summary>
    static HelperConfiguration? TryLoad(HelperConfigurationStore store)
    {
        try { return store.Load(); }
        catch (InvalidDataException) { return null; }
    }

    /// <summary>
    /// Returns true only when the manifest names the development host, uses the stdio type and
    /// allows exactly one origin built from the given ID.
    /// </summary>
    public static bool IsOwnedDevelopmentBridge(string? manifestText, string? extensionId)
    {
        if (manifestText == null || extensionId == null) return false;
        try
        {
            using var manifest = JsonDocument.Parse(manifestText);
            var root = manifest.RootElement;
            // A non-array allowed_origins makes GetArrayLength throw InvalidOperationException,
            // and a missing property throws KeyNotFoundException; both are caught below and return
            // false.
            var origins = root.GetProperty("allowed_origins");
            return root.GetProperty("name").GetString() == "com.ixnolia.live_v2_dev" &&
                   root.GetProperty("type").GetString() == "stdio" && origins.GetArrayLength() == 1 &&
                   origins[0].GetString() == "chrome-extension://" + extensionId + "/";
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException) { return false; }
    }

    /// <summary>
    /// Reads the extension ID from the resident bridge for diagnostics; the four listed read and
    /// parse failures yield null.
    /// </summary>
    private static string? TryReadExtensionId(string dataDirectory)
    {
        try {
            return NativeBridgeConfigurationStore.ForResident(dataDirectory).Load().ExtensionId;
        }
        catch (Exception exception) when (exception is IOException or JsonException or InvalidDataException or FormatException) { return null; }
    }

    private static void CompleteLegacyDevelopmentRepair(string dataDirectory, bool productionRepaired)
    {
        // The object initializer assigns the manifest path, pointing the development registration
        // at the short store's manifest before the production check below.
        var shortManifest = new NativeBridgeConfigurationStore(dataDirectory, false, false);
        var developmentRegistration = new WindowsUserRegistration("com.ixnolia.live_v2_dev")
        { NativeHostManifest = shortManifest.ManifestPath };
        if (productionRepaired) return;
        var productionBridge = new NativeBridgeConfigurationStore(dataDirectory, true, false);
        var productionRegistration = new WindowsUserRegistration("com.ixnolia.live_v2");
        // The production registration is cleared only if it still points at the production bridge
        // manifest, so an unrelated production path is left alone.
        if (string.Equals(productionRegistration.NativeHostManifest, productionBridge.ManifestPath, StringComparison.OrdinalIgnoreCase))
            productionRegistration.NativeHostManifest = null;
        NativeBridgeConfigurationStore.RemoveLegacyDevelopmentIdentityFiles(dataDirectory);
    }

    /// <summary>
    /// Null content means the file did not exist before, so restoring deletes it; otherwise the
    /// content is written through the store's atomic writer.
    /// </summary>
    private static void RestoreFile(string path, string? contents)
    {
        if (contents == null)
        {
            if (File.Exists(path)) File.Delete(path);
            return;
        }
        NativeBridgeConfigurationStore.WriteAtomically(path, contents);
    }

    /// <summary>
    /// Overwrites the single diagnostics file on each call and keeps only the first 20 events, so
    /// the size of the file stays bounded.
    /// </summary>
    private static void WriteMigrationDiagnostics(string dataDirectory, IReadOnlyCollection<LegacyMigrationEvent> events)
    {
        Directory.CreateDirectory(dataDirectory);
        File.WriteAllText(Path.Combine(dataDirectory, "legacy-migration-diagnostics.json"), JsonSerializer.Serialize(new
        {
            recordedAt = DateTimeOffset.UtcNow,
            events = events.Take(20)
        }, JsonDefaults.Options));
    }

    static LocalPrintConfiguration? TryLoadPrinter(string dataDirectory)
    {
        try { return new LocalPrintConfigurationStore(dataDirectory).Load(); }
        catch (Exception exception) when (exception is JsonException or InvalidDataException) { return null; }
    }

    /// <summary>
    /// The whole file is read and then cut to its first 2048 UTF-16 characters.
    /// </summary>
    static string? ReadBounded(string path)
    {
        if (!File.Exists(path)) return null;
        var text = File.ReadAllText(path);
        return text[..Math.Min(2048, text.Length)];
    }

    /// <summary>
    /// Takes the first quoted segment of a command line. For "\"C:\\a b\\x.exe\" --arg" it returns
    /// C:\a b\x.exe. An unquoted command or an empty pair of quotes returns null.
    /// </summary>
    static string? ParseExecutable(string? command)
    {
        if (command == null || !command.StartsWith('"')) return null;
        var end = command.IndexOf('"', 1);
        return end > 1 ? command[1..end] : null;
    }

    static void ValidateInstalledPath(string path)
    {
        // The trailing separator keeps a sibling such as a releases2 directory from passing the
        // prefix check.
        var releases = Path.GetFullPath(Path.Combine(HelperPaths.InstallDirectory, "releases")) + Path.DirectorySeparatorChar;
        // GetFullPath resolves ".." segments before the comparison, so a path cannot climb out of
        // the releases directory through relative parts.
        var full = Path.GetFullPath(path);
        if (!full.StartsWith(releases, StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.GetFileName(full), "IxnoLia.PrintHelper.exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Registered helper path is outside the IxnoLia per-user release directory.");
    }

    /// <summary>
    /// The manifest's path names the service executable; the helper is expected in the same
    /// directory under its fixed file name.
    /// </summary>
    static string? InstalledHelperFromManifest(string? manifestPath)
    {
        if (manifestPath == null || !File.Exists(manifestPath)) return null;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(manifestPath));
            var serviceExecutable = document.RootElement.GetProperty("path").GetString();
            return serviceExecutable == null ? null : Path.Combine(Path.GetDirectoryName(serviceExecutable)!, "IxnoLia.PrintHelper.exe");
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException) { return null; }
    }

    /// <summary>
    /// The helper is launched hidden through the shell, and the method returns without waiting for
    /// it.
    /// </summary>
    static void Start(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Installed helper executable missing.", path);
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden });
    }

    /// <summary>
    /// Stopping is a request sent over the pipe, not a process kill. A successful stop ends when
    /// the instance lock becomes free.
    /// </summary>
    static async Task StopAsync(string dataDirectory, NativeBridgeConfigurationStore? resolvedStore = null, bool requireResolvedRuntime = false)
    {
        var lockPath = Path.Combine(dataDirectory, "helper-instance.lock");
        using var instance = new UserInstanceLock(lockPath);
        // Acquiring the lock means no helper instance is running, so there is nothing to stop; the
        // using declaration releases it on return.
        if (instance.Acquired) return;
        if (requireResolvedRuntime && resolvedStore == null) throw new InvalidOperationException("Running helper registration and capability could not be resolved deterministically.");
        var store = resolvedStore ?? NativeBridgeConfigurationStore.ForResident(dataDirectory);
        // Shutdown needs the capability stored with the bridge, so a running helper without one
        // cannot be stopped here.
        if (!store.Exists) throw new InvalidOperationException("Running helper cannot be stopped because its capability is missing.");
        var config = store.Load();
        // The unprotected capability is zeroed in the finally block on every exit path.
        var capability = store.UnprotectCapability(config);
        try
        {
            // Status is asked first to learn the running instance's ID, which is then sent with
            // the shutdown request.
            using var status = await QueryAsync(config.PipeName, "status", new { });
            if (status == null || !status.RootElement.GetProperty("ok").GetBoolean())
                // The singleton lock is owned by a helper, but without a valid status response we cannot prove which runtime matches its pipe.
                throw new InvalidOperationException("Helper status was unavailable before shutdown.");
            var payload = status.RootElement.GetProperty("payload");
            var instanceId = payload.TryGetProperty("instanceId", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            using var reply = await QueryAsync(config.PipeName, "shutdown", new { instanceId }, capability);
            if (reply == null || !reply.RootElement.GetProperty("ok").GetBoolean()) throw new InvalidOperationException("Helper shutdown was not acknowledged.");
            // 50 checks at 100 ms intervals give the helper about five seconds to release its lock
            // before a TimeoutException.
            for (var attempt = 0; attempt < 50; attempt++)
            {
                await Task.Delay(100);
                using var observed = new UserInstanceLock(lockPath);
                if (observed.Acquired) return;
            }
            throw new TimeoutException("Helper did not stop within five seconds.");
        }
        finally { CryptographicOperations.ZeroMemory(capability); }
    }

    /// <summary>
    /// Returns null when the pipe cannot be reached within 1.5 s, the stream fails or ends, or the
    /// capability handshake is refused. A malformed JSON reply still throws JsonException, and the
    /// caller must dispose the returned document.
    /// </summary>
    static async Task<JsonDocument?> QueryAsync(string pipeName, string type, object? payload, byte[]? capability = null)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await client.ConnectAsync(1_500);
            // With a capability, a hello frame carrying it in base64 must be acknowledged with ok
            // true before the real request is sent on the same connection.
            if (capability != null)
            {
                await NamedPipeProtocol.WriteFrameAsync(client, Envelope("hello", new { capability = Convert.ToBase64String(capability) }));
                var authReply = await NamedPipeProtocol.ReadFrameAsync(client);
                if (authReply == null) return null;
                using var auth = JsonDocument.Parse(authReply);
                if (!auth.RootElement.GetProperty("ok").GetBoolean()) return null;
            }
            await NamedPipeProtocol.WriteFrameAsync(client, Envelope(type, payload));
            var reply = await NamedPipeProtocol.ReadFrameAsync(client);
            return reply == null ? null : JsonDocument.Parse(reply);
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or OperationCanceledException) { return null; }
    }

    /// <summary>
    /// Each frame gets a new request ID and a round-trip ("O") UTC timestamp, with protocol version
    /// 1.
    /// </summary>
    static byte[] Envelope(string type, object? payload) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        protocolVersion = 1,
        requestId = Guid.NewGuid().ToString("D"),
        type,
        sentAt = DateTimeOffset.UtcNow.ToString("O"),
        payload
    }, JsonDefaults.Options);

    /// <summary>
    /// Only the first occurrence of the name counts, and its value is whatever element follows,
    /// even another flag. A name given as the last argument yields null.
    /// </summary>
    static string? Arg(string name, string[] a)
    {
        var i = Array.IndexOf(a, name);
        return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
    }
}
