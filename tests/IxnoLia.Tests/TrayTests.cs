using System.Security.Cryptography;
using System.Text.Json;
using IxnoLia.PrintService;
using Xunit;

namespace IxnoLia.Tests;

public sealed class TrayTests
{
    private static readonly HelperTrayStatus ReadyStatus = new(
        HelperTrayState.Ready, "2.0.0", "Signed in", "IxnoLia_Test", "2 x 1", false, true, null);

    [Fact(Timeout = 60000)]
    public async Task ExitStopsTheResidentReturnsItsExitCodeAndRestartStartsAgain()
    {
        var directory = DataDirectory();
        using var host = new HelperTrayRuntimeHost(token => ResidentHelper.RunAsync(directory, token));
        var client = new NamedPipeHelperTrayClient(directory);
        var status = await ReachableStatusAsync(client);

        Assert.True(host.RequestStop(status, restart: true).Allowed);
        var restarted = false;
        Assert.Equal(0, await host.CompleteAsync(() => { restarted = true; return Task.CompletedTask; }));
        Assert.True(restarted);
        Assert.Equal(HelperTrayState.Offline, (await client.GetStatusAsync()).State);
    }

    [Theory]
    [InlineData(true, "active_show_protected")]
    [InlineData(false, "helper_status_unverified")]
    public async Task StopIsRefusedDuringAProtectedShowOrWithoutAVerifiedStatus(bool protectedShow, string code)
    {
        using var host = new HelperTrayRuntimeHost(async token =>
        {
            await Task.Delay(Timeout.Infinite, token);
            return 0;
        });
        var decision = host.RequestStop(
            protectedShow ? ReadyStatus with { ActiveProtectedShow = true } : HelperTrayStatus.Offline(), restart: false);

        Assert.Equal((false, code), (decision.Allowed, decision.Code));
        await Task.Delay(200);
        Assert.False(host.ResidentTask.IsCompleted);
    }

    [Fact(Timeout = 60000)]
    public async Task TrayActionsPrintTestSignInAndGiveSafeDiagnostics()
    {
        var directory = DataDirectory();
        WriteInstalledBridge(directory);
        using var stub = new IxnoLia.BackendStub.BackendStub(5172);
        stub.Start();
        using var host = new HelperTrayRuntimeHost(token => ResidentHelper.RunAsync(directory, token));
        var client = new NamedPipeHelperTrayClient(directory);
        await ReachableStatusAsync(client);
        var account = new HelperAccountCoordinator(
            new HelperAccountApiClient(new HttpClient { BaseAddress = stub.BaseAddress }),
            new WindowsUserCredentialStore(Path.Combine(directory, "helper-device-credential.bin")),
            new HelperAccountStateStore(Path.Combine(directory, "helper-account-state.json")),
            new VisitingBrowser(),
            delay: (_, token) => Task.Delay(50, token));
        var actions = new HelperTrayActions(client, new ExistingHelperAccountPairer(account));

        Assert.True((await client.ConfigurePrinterAsync("IxnoLia_Test", new PrintGeometry(50.8m, 25.4m, 203, false))).Ok);
        Assert.True((await client.ConfigureTemplateAsync("system-basic-2x1-v1")).Ok);
        var test = await actions.PrintTestAsync();
        Assert.True(test.Ok, test.Code);
        Assert.NotNull(test.JobId);

        var pairing = await actions.PairAccountAsync();
        Assert.Equal("paired", pairing.Result.Code);
        Assert.True(pairing.RefreshedStatus.AccountSignedIn);
        var accountId = pairing.Result.Authorization!.AccountId;
        Assert.Contains(accountId, pairing.RefreshedStatus.Account);
        var diagnostics = (await actions.DiagnosticsAsync()).ToString();
        Assert.Contains("Account signed in: True", diagnostics);
        Assert.DoesNotContain(accountId, diagnostics);

        host.RequestStop(await client.GetStatusAsync(), restart: false);
        Assert.Equal(0, await host.CompleteAsync(() => Task.CompletedTask));
    }

    [Theory]
    [InlineData("pairing_required", true)]
    [InlineData("helper_credential_invalid", true)]
    [InlineData("printer_unavailable", false)]
    public void SignInIsOfferedOnlyWhenTheAccountNeedsIt(string reason, bool offered) =>
        Assert.Equal(offered, HelperTrayPairingUx.ShowPairingAction(ReadyStatus with { State = HelperTrayState.NeedsAttention, SafeReason = reason }));

    [Fact]
    public void OnlyNetworkFailuresAreRecoverableDuringSignIn()
    {
        Assert.True(HelperTrayPairingUx.IsRecoverableFailure(new HttpRequestException("helper_account_backend_unavailable")));
        Assert.True(HelperTrayPairingUx.IsRecoverableFailure(new TaskCanceledException()));
        Assert.False(HelperTrayPairingUx.IsRecoverableFailure(new InvalidOperationException()));
    }

    private static string DataDirectory()
    {
        var directory = Path.Combine(Path.GetTempPath(), "ixnolia-tray-" + Guid.NewGuid().ToString("N"));
        new HelperConfigurationStore(directory).Save(
            HelperConfiguration.Default with { PipeName = "IxnoLia.Tray.Test." + Guid.NewGuid().ToString("N") });
        return directory;
    }

    private static async Task<HelperTrayStatus> ReachableStatusAsync(IHelperTrayLocalClient client)
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            var status = await client.GetStatusAsync();
            if (status.State != HelperTrayState.Offline) return status;
            await Task.Delay(100);
        }
        throw new TimeoutException("resident_not_reachable");
    }

    // What the Windows installer writes: the protected bridge capability and the Chrome host manifest.
    private static void WriteInstalledBridge(string directory)
    {
        var store = new NativeBridgeConfigurationStore(directory, true);
        var extensionId = OwnedHelperRuntimeInspector.ApprovedProductionExtensionId;
        var capability = ProtectedData.Protect(RandomNumberGenerator.GetBytes(32), null, DataProtectionScope.CurrentUser);
        File.WriteAllText(store.ConfigurationPath, JsonSerializer.Serialize(new NativeBridgeConfiguration(
            extensionId, new HelperConfigurationStore(directory).Load().PipeName, Convert.ToBase64String(capability)), JsonDefaults.Options));
        File.WriteAllText(store.ManifestPath, JsonSerializer.Serialize(new
        {
            name = store.HostName,
            type = "stdio",
            path = Path.Combine(directory, "IxnoLia.PrintService.exe"),
            allowed_origins = new[] { "chrome-extension://" + extensionId + "/" },
        }, JsonDefaults.Options));
    }

    private sealed class VisitingBrowser : IHelperUrlLauncher
    {
        public void Open(string uri)
        {
            using var http = new HttpClient();
            http.GetAsync(uri).GetAwaiter().GetResult().Dispose();
        }
    }
}
