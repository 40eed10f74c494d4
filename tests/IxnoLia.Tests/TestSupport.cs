using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using IxnoLia.PrintService;

// One test class at a time. Mono's runtime has first-use races that parallel test classes hit: ProtectedData makes the
// user's key on first use without a lock (parallel first calls each make their own, and all but one can never be
// unprotected), and concurrent first loads of BouncyCastle types failed with "Method has zero rva" for the whole run.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace IxnoLia.Tests;

/// <summary>What the tests share: the backend stand-in, pairing through it, the installer's bridge files, a reachable resident.</summary>
internal static class TestSupport
{
    public const string ExtensionId = "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb";

    /// <summary>The backend stand-in on a port that is free now; its account is unpaid until the test entitles it.</summary>
    public static IxnoLia.BackendStub.BackendStub StartStub()
    {
        // Binding to port 0 makes the OS choose a free loopback port; the probe is stopped so the
        // stub can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var stub = new IxnoLia.BackendStub.BackendStub(port);
        stub.Start();
        return stub;
    }

    public static WindowsUserCredentialStore Credentials(string dataDir) => new(Path.Combine(dataDir, "helper-device-credential.bin"));

    /// <summary>The account coordinator the Helper builds, pointed at the stand-in; the browser approves unless told otherwise.</summary>
    public static HelperAccountCoordinator Account(IxnoLia.BackendStub.BackendStub stub, string dataDir, IHelperUrlLauncher? browser = null,
        TimeProvider? clock = null, Func<TimeSpan, CancellationToken, Task>? delay = null) => new(
        new HelperAccountApiClient(new HttpClient { BaseAddress = stub.BaseAddress }),
        Credentials(dataDir),
        new HelperAccountStateStore(Path.Combine(dataDir, "helper-account-state.json")),
        browser ?? new Browser(""),
        clock,
        delay ?? ((_, token) => Task.Delay(50, token)));

    /// <summary>A data directory with its own pipe name.</summary>
    public static string DataDirectory(string? path = null)
    {
        var directory = path ?? Path.Combine(Path.GetTempPath(), "ixnolia-test-" + Guid.NewGuid().ToString("N"));
        // A unique pipe name keeps residents from different tests off each other's pipe.
        new HelperConfigurationStore(directory).Save(
            HelperConfiguration.Default with { PipeName = "IxnoLia.Test." + Guid.NewGuid().ToString("N") });
        return directory;
    }

    /// <summary>What the Windows installer writes: the protected bridge capability and the Chrome host manifest.</summary>
    public static byte[] WriteBridge(string dataDir, bool production = true)
    {
        var store = new NativeBridgeConfigurationStore(dataDir, production);
        // 32 random bytes are stored only in DPAPI-protected, base64 form; the raw bytes are
        // returned so tests can present the same capability.
        var capability = RandomNumberGenerator.GetBytes(32);
        File.WriteAllText(store.ConfigurationPath, JsonSerializer.Serialize(new NativeBridgeConfiguration(ExtensionId,
            new HelperConfigurationStore(dataDir).Load().PipeName,
            Convert.ToBase64String(ProtectedData.Protect(capability, null, DataProtectionScope.CurrentUser))), JsonDefaults.Options));
        File.WriteAllText(store.ManifestPath, JsonSerializer.Serialize(new
        {
            name = store.HostName, type = "stdio", path = Path.Combine(dataDir, "IxnoLia.PrintService.exe"),
            allowed_origins = new[] { "chrome-extension://" + ExtensionId + "/" }
        }));
        return capability;
    }

    public static async Task<HelperTrayStatus> ReachableStatusAsync(IHelperTrayLocalClient client)
    {
        // 120 attempts 250 ms apart give the resident about 30 seconds to answer before the
        // timeout.
        for (var attempt = 0; attempt < 120; attempt++)
        {
            var status = await client.GetStatusAsync();
            if (status.State != HelperTrayState.Offline) return status;
            await Task.Delay(250);
        }
        throw new TimeoutException("resident_not_reachable");
    }

    /// <summary>The user in the browser: visits the verification URL (with a suffix such as "&amp;decision=deny"), or, with null, never does.</summary>
    public sealed class Browser(string? visit) : IHelperUrlLauncher
    {
        public void Open(string uri)
        {
            if (visit is null) return;
            using var http = new HttpClient();
            // Open is synchronous, so the visit blocks until the response arrives, and the
            // response is then disposed.
            http.GetAsync(uri + visit).GetAwaiter().GetResult().Dispose();
        }
    }
}
