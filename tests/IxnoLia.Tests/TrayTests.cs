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
        var directory = TestSupport.DataDirectory();
        // The host runs a real resident on this directory's pipe.
        using var host = new HelperTrayRuntimeHost(token => ResidentHelper.RunAsync(directory, token));
        var client = new NamedPipeHelperTrayClient(directory);
        var status = await TestSupport.ReachableStatusAsync(client);

        // With restart set, CompleteAsync runs the restart callback once the resident has exited.
        Assert.True(host.RequestStop(status, restart: true).Allowed);
        var restarted = false;
        Assert.Equal(0, await host.CompleteAsync(() => { restarted = true; return Task.CompletedTask; }));
        Assert.True(restarted);
        // Once the resident has stopped, its pipe no longer answers, so the client reports
        // Offline.
        Assert.Equal(HelperTrayState.Offline, (await client.GetStatusAsync()).State);
    }

    [Theory]
    [InlineData(true, "active_show_protected")]
    [InlineData(false, "helper_status_unverified")]
    public async Task StopIsRefusedDuringAProtectedShowOrWithoutAVerifiedStatus(bool protectedShow, string code)
    {
        // This resident never finishes on its own, so a refused stop must leave it running.
        using var host = new HelperTrayRuntimeHost(async token =>
        {
            await Task.Delay(Timeout.Infinite, token);
            return 0;
        });
        var decision = host.RequestStop(
            protectedShow ? ReadyStatus with { ActiveProtectedShow = true } : HelperTrayStatus.Offline(), restart: false);

        Assert.Equal((false, code), (decision.Allowed, decision.Code));
        // The wait gives a stop time to take effect if one had been started.
        await Task.Delay(200);
        Assert.False(host.ResidentTask.IsCompleted);
    }

    [Fact(Timeout = 60000)]
    public async Task TraySignInShowsTheAccountAndItsDiagnosticsStaySafe()
    {
        var directory = TestSupport.DataDirectory();
        using var stub = TestSupport.StartStub();
        stub.Entitled = true;
        using var host = new HelperTrayRuntimeHost(token => ResidentHelper.RunAsync(directory, token));
        var client = new NamedPipeHelperTrayClient(directory);
        await TestSupport.ReachableStatusAsync(client);
        var actions = new HelperTrayActions(client, new ExistingHelperAccountPairer(TestSupport.Account(stub, directory)));

        var pairing = await actions.PairAccountAsync();
        Assert.Equal("paired", pairing.Result.Code);
        Assert.True(pairing.RefreshedStatus.AccountSignedIn);
        var accountId = pairing.Result.Authorization!.AccountId;
        Assert.Contains(accountId, pairing.RefreshedStatus.Account);
        var diagnostics = (await actions.DiagnosticsAsync()).ToString();
        Assert.Contains("Account signed in: True", diagnostics);
        // The tray status shows the account id, but the diagnostics text must not include it.
        Assert.DoesNotContain(accountId, diagnostics);

        // The stop decision is not checked here; CompleteAsync waits for the resident's exit code.
        host.RequestStop(await client.GetStatusAsync(), restart: false);
        Assert.Equal(0, await host.CompleteAsync(() => Task.CompletedTask));
    }
}
