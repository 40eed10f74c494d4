/*
 * Exercises the Helper's account flow end to end against a freshly started backend stub: pairing,
 * denial and expiry, offline startup, scheduled renewal, revocation, and unpairing held back
 * during a show. Each test gets its own temp data directory and stub. The helpers at the bottom
 * build new coordinators, credential stores and state stores over that directory, so what one step
 * writes to disk is what the next step reads. The refresh test swaps in a fake clock and a delay
 * callback so no real time passes.
 */
using IxnoLia.PrintService;
using Xunit;

namespace IxnoLia.Tests;

public sealed class AccountTests : IDisposable
{
    /// <summary>
    /// A unique folder per instance; xUnit makes a new instance for each test, so tests never share
    /// credential or state files.
    /// </summary>
    private readonly string dataDir = Path.Combine(Path.GetTempPath(), "ixnolia-account-" + Guid.NewGuid().ToString("N"));
    private readonly IxnoLia.BackendStub.BackendStub stub = TestSupport.StartStub();

    public AccountTests()
    {
        Directory.CreateDirectory(dataDir);
        // Entitlement is switched on before any test pairs; the sign-in test checks that status
        // reports it as active.
        stub.Entitled = true;
    }

    public void Dispose()
    {
        stub.Dispose();
        Directory.Delete(dataDir, recursive: true);
    }

    [Fact]
    public async Task SignInStoresTheDeviceCredentialAndSignOutRevokesIt()
    {
        var pairer = new ExistingHelperAccountPairer(Coordinator());

        // The with-expression blanks Authorization so record equality compares only success and
        // code, whatever authorization the stub issued.
        Assert.Equal(new HelperAccountResult(true, "paired"), (await pairer.PairAsync()) with { Authorization = null });
        var status = await Coordinator().StatusAsync();
        Assert.Equal((true, "authorized", stub.AccountId, "active"), (status.Paired, status.State, status.AccountId, status.EntitlementState));
        // Read the token before unpairing so it can still be presented to the backend afterwards.
        var token = await Credentials().LoadAsync(default);

        Assert.Equal("unpaired", (await pairer.UnpairAsync()).Code);
        Assert.False(Credentials().Exists);
        // Deleting the local file is not enough to pass: the old token must also be refused by the
        // backend, which shows that unpairing revoked it.
        var revoked = await Assert.ThrowsAsync<HelperAccountApiException>(() => Api().ValidateAsync(token!, new HelperClientIdentity(1, 0, 0, 0, "win-x64"), default));
        Assert.Equal("helper_credential_invalid", revoked.Code);
    }

    [Theory]
    [InlineData("&decision=deny", "pairing_denied")]
    [InlineData(null, "pairing_expired")]
    public async Task PairingTheUserDoesNotApproveFails(string? browserVisit, string code)
    {
        // In the null case the expected outcome is expiry, so the stub's pairing lifetime is cut
        // to 500 ms to get there quickly.
        if (browserVisit is null) stub.PairingLifetime = TimeSpan.FromMilliseconds(500);

        Assert.Equal(new HelperAccountResult(false, code), await Coordinator(new TestSupport.Browser(browserVisit)).PairAsync());
        Assert.False(Credentials().Exists);
    }

    [Fact]
    public async Task StartupAuthorizesFromTheStoredCredentialAndStaysAuthorizedOfflineWithinValidity()
    {
        await Coordinator().PairAsync();

        Assert.Equal((true, "authorized"), Result(await Coordinator().StartupAsync()));
        stub.Dispose();
        // Disposing the stub makes the backend unreachable; a new coordinator must still authorize
        // from what is stored in the data directory.
        Assert.Equal((true, "authorized_offline"), Result(await Coordinator().StartupAsync()));
        Assert.Equal("authorized_offline", (await Coordinator().StatusAsync()).State);
    }

    [Fact]
    public async Task RefreshLoopRenewsTheAuthorizationAnHourBeforeItEnds()
    {
        // With two hours of validity and renewal an hour before the end, the first wait is just
        // under one hour, as checked below.
        stub.AuthorizationLifetime = TimeSpan.FromHours(2);
        await Coordinator().PairAsync();
        var first = (await States().LoadAsync()).Authorization!;
        var clock = new Clock();
        var waits = new List<TimeSpan>();
        using var stop = new CancellationTokenSource();

        // The delay callback records each wait and advances the fake clock by it instead of
        // sleeping; cancelling on the third wait ends the loop.
        await TestSupport.Account(stub, dataDir, clock: clock, delay: (span, _) =>
        {
            waits.Add(span);
            clock.Now += span;
            if (waits.Count == 3) stop.Cancel();
            return Task.CompletedTask;
        }).RunRefreshLoopAsync(stop.Token);

        Assert.InRange(waits[0], TimeSpan.FromMinutes(59), TimeSpan.FromHours(1));
        // A changed authorization id shows that a renewal was stored, not just that a wait was
        // scheduled.
        Assert.NotEqual(first.AuthorizationId, (await States().LoadAsync()).Authorization!.AuthorizationId);
    }

    [Fact]
    public async Task RevokedCredentialEndsTheAuthorization()
    {
        await Coordinator().PairAsync();
        await Api().RevokeAsync((await Credentials().LoadAsync(default))!, default);

        // Revocation goes through the API, not the coordinator, so startup must learn of it from
        // the backend.
        Assert.Equal((false, "helper_credential_invalid"), Result(await Coordinator().StartupAsync()));
        var status = await Coordinator().StatusAsync();
        // After a failed startup, status carries the error code and no expiry.
        Assert.Equal(("helper_credential_invalid", null), (status.State, status.ValidUntil));
    }

    [Fact]
    public async Task UnpairDuringAShowIsDeferredUntilTheShowEnds()
    {
        var account = Coordinator();
        await account.PairAsync();

        // Beginning a show for session-1 protects it: other sessions are refused and unpair is
        // postponed, while session-1 stays authorized and the credential stays on disk.
        Assert.Equal((true, "authorized"), Result(await account.BeginShowAsync("session-1", "show-1", DateTimeOffset.UtcNow)));
        Assert.Equal("show_protected", (await account.StatusAsync()).State);
        Assert.Equal((false, "show_not_authorized"), Result(await account.AuthorizeEventAsync("session-2")));
        Assert.Equal((true, "unpair_deferred"), Result(await account.UnpairAsync()));
        Assert.Equal((true, "authorized"), Result(await account.AuthorizeEventAsync("session-1")));
        Assert.True(Credentials().Exists);

        // Ending the show carries out the deferred unpair, so the credential is gone and even
        // session-1 now needs pairing.
        Assert.Equal((true, "ended"), Result(await account.EndShowAsync("session-1", DateTimeOffset.UtcNow)));
        Assert.False(Credentials().Exists);
        Assert.Equal((false, "account_pairing_required"), Result(await account.AuthorizeEventAsync("session-1")));
    }

    private static (bool, string) Result(HelperAccountResult result) => (result.Ok, result.Code);

    /// <summary>
    /// A fresh client on each call, pointed at the stub's base address.
    /// </summary>
    private HelperAccountApiClient Api() => new(new HttpClient { BaseAddress = stub.BaseAddress });

    private WindowsUserCredentialStore Credentials() => TestSupport.Credentials(dataDir);

    private HelperAccountStateStore States() => new(Path.Combine(dataDir, "helper-account-state.json"));

    private HelperAccountCoordinator Coordinator(IHelperUrlLauncher? browser = null) => TestSupport.Account(stub, dataDir, browser);

    private sealed class Clock : TimeProvider
    {
        /// <summary>
        /// Starts at the real time; only the refresh test's delay callback moves it.
        /// </summary>
        public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;

        public override DateTimeOffset GetUtcNow() => Now;
    }
}
