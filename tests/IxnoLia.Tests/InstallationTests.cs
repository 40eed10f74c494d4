/*
 * Checks installation and migration of the Windows Helper against the current user's real registry
 * and a temp folder. The tests cover the native-messaging broker relaying to a running resident
 * helper, registration status and removal, release-folder deletion, and moving the legacy
 * identity, credential and registry entries into the v2 layout with rollback. The startup command
 * under the live_v2 name and the tray entry are captured when the instance is made and written
 * back in Dispose. Other host names carry a random suffix so they cannot collide with a real
 * install. RelayAsync feeds framed requests through the broker in memory and decodes its framed
 * replies.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxnoLia.PrintService;
using Microsoft.Win32;
using Xunit;

namespace IxnoLia.Tests;

public sealed class InstallationTests : IDisposable
{
    /// <summary>
    /// The per-user Run key read and written by the tray property below.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    readonly string root = Path.Combine(Path.GetTempPath(), "ixnolia-install-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured before any test changes it, so Dispose can put the user's startup command back.
    /// </summary>
    readonly string priorStartup = new WindowsUserRegistration("com.ixnolia.live_v2").StartupCommand;
    readonly string? priorTray = Tray;

    static string? Tray
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(LegacyHelperMigration.TrayRunName) as string;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // Null deletes the value; passing false keeps DeleteValue from throwing when the value
            // is already gone.
            if (value == null) key.DeleteValue(LegacyHelperMigration.TrayRunName, false);
            else key.SetValue(LegacyHelperMigration.TrayRunName, value);
        }
    }

    public void Dispose()
    {
        new WindowsUserRegistration("com.ixnolia.live_v2").StartupCommand = priorStartup;
        Tray = priorTray;
        if (Directory.Exists(root)) Directory.Delete(root, recursive: true);
    }

    [Fact]
    public async Task BrokerRelaysChromeFramesToTheResidentHelper()
    {
        var data = TestSupport.DataDirectory(Path.Combine(root, "data"));
        TestSupport.WriteBridge(data);
        var origin = "chrome-extension://" + TestSupport.ExtensionId + "/";
        // A bridge written for the test extension must refuse any other extension origin, here an
        // id of 32 c characters.
        Assert.Throws<UnauthorizedAccessException>(() => NativeBridgeConfigurationStore.ForOrigin(data, "chrome-extension://" + new string('c', 32) + "/"));

        using var lifetime = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // The resident helper runs in the background until the token is cancelled or 60 s pass.
        var resident = ResidentHelper.RunAsync(data, lifetime.Token);
        var replies = await RelayAsync(data, origin, Frame("status", new { }));
        // The resident may not answer yet, so the status request is retried while the broker
        // returns an error, up to 60 times at 250 ms, about 15 s in all.
        for (var attempt = 0; attempt < 60 && replies[0].GetProperty("type").GetString() == "error"; attempt++)
        {
            await Task.Delay(250);
            replies = await RelayAsync(data, origin, Frame("status", new { }));
        }
        Assert.Equal("status_result", replies[0].GetProperty("type").GetString());
        Assert.True(replies[0].GetProperty("ok").GetBoolean());

        // A synthetic auction event for the show session; the reply must report success.
        replies = await RelayAsync(data, origin, Frame("submit_event", new
        {
            eventId = "synthetic-broker-1", source = "whatnot", eventType = "auction_sale", showId = "show-1", eventNumber = 1,
            itemTitle = "Card", buyerUsername = "buyer", price = 5m, currency = "USD", quantity = 1, detectedAt = DateTimeOffset.UtcNow.ToString("O"),
            showSessionId = "session-1", eventRole = "auction"
        }));
        Assert.True(replies[0].GetProperty("ok").GetBoolean(), replies[0].ToString());

        lifetime.Cancel();
        await resident;
        // With the resident stopped, the broker itself answers with an unavailable error, and
        // RelayAsync still completes.
        replies = await RelayAsync(data, origin, Frame("status", new { }));
        Assert.Equal("error", replies[0].GetProperty("type").GetString());
        Assert.Equal("unavailable", replies[0].GetProperty("code").GetString());
    }

    [Fact]
    public void RegistrationStatusFollowsTheRegistryAndRemovalClearsIt()
    {
        var data = TestSupport.DataDirectory(Path.Combine(root, "data"));
        // A random host name keeps this test's registry values apart from any real registration.
        var hostName = "com.ixnolia.test_" + Guid.NewGuid().ToString("N");
        var registration = new WindowsUserRegistration(hostName);
        var installation = new HelperInstallation(data, Path.Combine(root, "releases", "r1"), registration, developmentHost: true);
        // Nothing is registered yet, so both flags are false.
        Assert.Equal("{\"autostartRegistered\":false,\"nativeMessagingRegistered\":false}", JsonSerializer.Serialize(installation.RegistrationStatus(), JsonDefaults.Options));

        TestSupport.WriteBridge(data, production: false);
        var store = new NativeBridgeConfigurationStore(data);
        // Setting the Run command to the quoted resident path and the host value to the store's
        // manifest turns both flags true.
        registration.StartupCommand = "\"" + installation.ResidentPath + "\"";
        registration.NativeHostManifest = store.ManifestPath;
        Assert.Equal("{\"autostartRegistered\":true,\"nativeMessagingRegistered\":true}", JsonSerializer.Serialize(installation.RegistrationStatus(), JsonDefaults.Options));

        // Removal must clear both registry values and delete the manifest and the stored
        // configuration.
        installation.RemoveRegistrations(removeShared: true);
        installation.RemoveCapability();
        Assert.Null(registration.StartupCommand);
        Assert.Null(registration.NativeHostManifest);
        Assert.False(File.Exists(store.ManifestPath) || store.Exists);
    }

    [Fact]
    public void OnlyChildrenOfTheReleasesFolderAreDeleted()
    {
        var source = Path.Combine(root, "publish");
        var releases = Path.Combine(root, "releases");
        // A direct child of releases, with an x64 subfolder one level deeper.
        var release = Path.Combine(releases, "20250101000000-abcdef12");
        Directory.CreateDirectory(Path.Combine(release, "x64"));
        Directory.CreateDirectory(source);

        // A grandchild of releases and a folder beside releases are both refused and left in
        // place; only the direct child is deleted.
        Assert.Throws<InvalidDataException>(() => PublishedPayload.DeleteRelease(Path.Combine(release, "x64"), releases));
        Assert.Throws<InvalidDataException>(() => PublishedPayload.DeleteRelease(source, releases));
        Assert.True(Directory.Exists(Path.Combine(release, "x64")) && Directory.Exists(source));
        PublishedPayload.DeleteRelease(release, releases);
        Assert.False(Directory.Exists(release));
    }

    [Theory]
    [InlineData("IxnoLia.Test.pipe", true)]
    [InlineData("", false)]
    public void ALegacyDevelopmentIdentityMovesToTheDevelopmentFilesOnlyWhenItIsValid(string pipeName, bool migrated)
    {
        var data = TestSupport.DataDirectory(Path.Combine(root, "data"));
        var legacy = new NativeBridgeConfigurationStore(data, production: true);
        // The legacy identity is written into the production store's files but names the
        // development host; the pipe name decides whether it counts as valid.
        File.WriteAllText(legacy.ConfigurationPath, JsonSerializer.Serialize(new NativeBridgeConfiguration(TestSupport.ExtensionId, pipeName, "AA=="), JsonDefaults.Options));
        File.WriteAllText(legacy.ManifestPath, JsonSerializer.Serialize(new
        {
            name = NativeBridgeConfigurationStore.DevelopmentHostName, allowed_origins = new[] { "chrome-extension://" + TestSupport.ExtensionId + "/" }
        }));

        // An empty pipe name is not migrated, and then no development configuration exists.
        Assert.Equal(migrated, NativeBridgeConfigurationStore.MigrateLegacyDevelopmentIdentity(data));
        Assert.Equal(migrated, new NativeBridgeConfigurationStore(data).Exists);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task LegacyCredentialMovesIntoTheV2StoreAndRollsBack(bool v2CredentialExists)
    {
        var localAppData = Path.Combine(root, "local");
        var data = Path.Combine(root, "data");
        var legacy = Path.Combine(localAppData, "IxnoLia", "PrintHelper", "device-credential.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(legacy)!);
        // The legacy credential is protected for the current user with no extra entropy; in one
        // case the v2 store already holds its own token.
        File.WriteAllBytes(legacy, ProtectedData.Protect(Encoding.UTF8.GetBytes("legacy-device-token"), null, DataProtectionScope.CurrentUser));
        var store = new WindowsUserCredentialStore(Path.Combine(data, "helper-device-credential.bin"));
        if (v2CredentialExists) await store.SaveAsync("v2-device-token", CancellationToken.None);
        // This entropy is used only by the protect delegate for the migrated copy; the unprotect
        // delegate below passes none, matching how the legacy file was written.
        var entropy = Encoding.UTF8.GetBytes("IxnoLia.Helper.DeviceCredential.v1");

        // With the third argument false, no credential may be created, and both delegates throw if
        // called.
        Assert.False(LegacyStateMigration.Migrate(localAppData, data, false, _ => throw new InvalidOperationException(), _ => throw new InvalidOperationException()).CredentialCreated);
        var result = LegacyStateMigration.Migrate(localAppData, data, true,
            bytes => ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser),
            bytes => ProtectedData.Protect(bytes, entropy, DataProtectionScope.CurrentUser));

        // An existing v2 token is kept, not overwritten, and in that case no credential counts as
        // created.
        Assert.Equal(!v2CredentialExists, result.CredentialCreated);
        Assert.Equal(v2CredentialExists ? "v2-device-token" : "legacy-device-token", await store.LoadAsync(CancellationToken.None));
        // Rollback removes only a credential this migration created, so a v2 token that was
        // already there survives.
        LegacyStateMigration.RollbackCreatedCredential(data, result);
        Assert.Equal(v2CredentialExists, store.Exists);
    }

    [Fact]
    public void LegacyRegistrationsAreRemovedAfterAHealthyInstallAndRestoredAfterRollback()
    {
        var localAppData = Path.Combine(root, "local");
        var runtime = LegacyHelperMigration.RuntimeRoot(localAppData);
        // A tray entry launching a PowerShell script and a direct node.exe command, both under the
        // legacy runtime's 1.4.0 folder.
        var tray = "powershell.exe -NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -File \"" + Path.Combine(runtime, "1.4.0", "syveto-print-helper-tray.ps1") + "\"";
        var direct = "\"" + Path.Combine(runtime, "1.4.0", "node.exe") + "\"";
        var legacyHost = new WindowsUserRegistration("com.ixnolia.legacy_test_" + Guid.NewGuid().ToString("N"));
        var v2 = new WindowsUserRegistration("com.ixnolia.live_v2");
        Tray = tray;
        v2.StartupCommand = direct;
        legacyHost.NativeHostManifest = Path.Combine(localAppData, "IxnoLia", "PrintHelper", "native-host.json");
        try
        {
            // The snapshot must hold the tray and node commands as two startup entries, in that
            // order, plus the one legacy native host.
            var snapshot = LegacyRegistrationSnapshot.Capture(localAppData);
            Assert.Equal(new[] { "tray_powershell", "node_runtime" }, snapshot.StartupEntries.Select(entry => entry.Category));
            Assert.Equal(1, snapshot.NativeHostCount);

            // Replace the legacy node command under the v2 name with a new release executable
            // before removal runs.
            v2.StartupCommand = "\"" + Path.Combine(root, "releases", "r1", "IxnoLia.PrintHelper.exe") + "\"";
            // Removal clears the tray entry and the legacy host but leaves the new v2 command,
            // which the snapshot did not record.
            Assert.Equal(new[] { "LEGACY_AUTOSTART_REMOVED", "LEGACY_NATIVE_HOST_REMOVED" }, snapshot.RemoveAfterHealthyInstall().Select(item => item.Code));
            Assert.Null(Tray);
            Assert.Null(legacyHost.NativeHostManifest);
            Assert.StartsWith("\"" + root, v2.StartupCommand);

            v2.StartupCommand = null;
            // Restore writes back only what is absent: the cleared v2 value gets the node command
            // again, and the tray and host return too.
            snapshot.RestoreIfAbsent();
            Assert.Equal(tray, Tray);
            Assert.Equal(direct, v2.StartupCommand);
            Assert.NotNull(legacyHost.NativeHostManifest);
        }
        finally { legacyHost.NativeHostManifest = null; }
    }

    /// <summary>
    /// Wraps a payload in the protocol envelope, with a fresh request id and the send time.
    /// </summary>
    static byte[] Frame(string type, object payload) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        protocolVersion = 1, requestId = Guid.NewGuid().ToString("D"), type, sentAt = DateTimeOffset.UtcNow.ToString("O"), payload
    }, JsonDefaults.Options);

    static async Task<List<JsonElement>> RelayAsync(string data, string origin, params byte[][] frames)
    {
        var input = new MemoryStream();
        // Frames are written with the pipe protocol's framing, then the stream is rewound so the
        // broker reads from the start.
        foreach (var frame in frames) await NamedPipeProtocol.WriteFrameAsync(input, frame);
        input.Position = 0;
        var output = new MemoryStream();
        var store = NativeBridgeConfigurationStore.ForOrigin(data, origin);
        var configuration = store.Load();
        // The capability is unprotected from the stored configuration first; the broker then reads
        // every input frame for the origin and writes its replies to output.
        await new NativeMessagingBroker(configuration, store.UnprotectCapability(configuration)).RunAsync(input, output, origin, CancellationToken.None);
        // Rewind and read reply frames until none remain; Clone detaches each root element from
        // its parsed document.
        output.Position = 0;
        var replies = new List<JsonElement>();
        while (await NamedPipeProtocol.ReadFrameAsync(output) is { } reply) replies.Add(JsonDocument.Parse(reply).RootElement.Clone());
        return replies;
    }
}
