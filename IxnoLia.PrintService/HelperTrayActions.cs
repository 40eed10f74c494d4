/*
 * Hosts the resident Helper for the tray, decides whether a tray stop is allowed, and routes the
 * tray menu's commands to a local client or an account pairer. HelperTrayRuntimeHost starts the
 * resident delegate when it is constructed and gives it a token that the host owns. RequestStop
 * cancels that token only when the given status allows it, and records whether a restart should
 * follow. CompleteAsync then awaits the resident exit code and runs the restart callback if a
 * restart was recorded. Pairing and label sync are each followed by a fresh status read so the
 * tray can redraw, and the diagnostics text is built from one status snapshot.
 */
namespace IxnoLia.PrintService;

/// <summary>Runs the resident Helper beside the tray and decides whether the tray may stop it.</summary>
public sealed class HelperTrayRuntimeHost : IDisposable
{
    /// <summary>
    /// Owned by this host. Its token goes to the resident task and is cancelled only by
    /// RequestStop, and Dispose releases it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Written by an allowed RequestStop before the cancel and read by CompleteAsync after the
    /// resident task ends, so the last allowed stop decides whether a restart runs.
    /// </summary>
    private bool restartRequested;

    public HelperTrayRuntimeHost(Func<CancellationToken, Task<int>> resident)
    {
        // The resident delegate starts at once on the thread pool, and its result becomes the exit
        // code that CompleteAsync returns.
        ResidentTask = Task.Run(() => resident(lifetime.Token));
    }

    public Task<int> ResidentTask { get; }

    /// <summary>
    /// The checks run in order. A protected show refuses first, and an Offline status, whose flags
    /// can't be verified, refuses next. Only when both pass is the restart flag stored and the
    /// lifetime cancelled. For example, a Ready status with restart true returns (true,
    /// "restart_requested").
    /// </summary>
    public HelperTrayStopDecision RequestStop(HelperTrayStatus status, bool restart)
    {
        if (status.ActiveProtectedShow) return new(false, "active_show_protected");
        if (status.State == HelperTrayState.Offline) return new(false, "helper_status_unverified");
        restartRequested = restart;
        lifetime.Cancel();
        return new(true, restart ? "restart_requested" : "exit_requested");
    }

    /// <summary>
    /// Call this after an allowed RequestStop. If the resident task faults, awaiting it throws here
    /// and no restart runs. Otherwise the restart callback runs after the resident task exits, and
    /// the resident's own exit code is returned even when a restart followed.
    /// </summary>
    public async Task<int> CompleteAsync(Func<Task> restart)
    {
        var exitCode = await ResidentTask.ConfigureAwait(false);
        if (restartRequested) await restart().ConfigureAwait(false);
        return exitCode;
    }

    public void Dispose() => lifetime.Dispose();
}

public sealed record HelperTrayStopDecision(bool Allowed, string Code);
/// <summary>
/// Pairs the account result with a status read after the attempt, so the tray shows the
/// post-pairing state.
/// </summary>
public sealed record HelperTrayPairingOutcome(HelperAccountResult Result, HelperTrayStatus RefreshedStatus);
public sealed record HelperTrayLabelSyncOutcome(HelperTrayCommandResult Result, HelperTrayStatus RefreshedStatus);

/// <summary>The tray menu's commands: each goes through the local command channel or the account pairer.</summary>
public sealed class HelperTrayActions(IHelperTrayLocalClient client, IHelperTrayAccountPairer pairer)
{
    public Task<HelperTrayCommandResult> PrintTestAsync() => client.PrintTestAsync();

    public async Task<HelperTrayPairingOutcome> PairAccountAsync()
    {
        // The status is read only after pairing completes. If pairing throws, no status is read.
        var result = await pairer.PairAsync();
        return new(result, await client.GetStatusAsync());
    }

    public async Task<HelperTrayLabelSyncOutcome> SyncLabelsAsync()
    {
        var result = await client.SyncLabelsAsync();
        return new(result, await client.GetStatusAsync());
    }

    public Task<HelperTrayCommandResult> InstallUpdateAsync() => client.InstallUpdateAsync();

    /// <summary>
    /// Each call takes a new status snapshot and a new generation time.
    /// </summary>
    public async Task<HelperTrayDiagnostics> DiagnosticsAsync() =>
        HelperTrayDiagnostics.From(await client.GetStatusAsync());
}

public static class HelperTrayPairingUx
{
    /// <summary>
    /// The sign-in action also shows when the Helper reports its credential invalid, even if
    /// PairingRequired is false.
    /// </summary>
    public static bool ShowPairingAction(HelperTrayStatus status)
        => status.PairingRequired || status.SafeReason == "helper_credential_invalid";

    /// <summary>
    /// Any Ok result maps to the signed-in text whatever its code, because that guard is tested
    /// first. An unknown failure code falls through to the generic text with the raw code, e.g.
    /// "Sign in could not be completed (xyz)."
    /// </summary>
    public static string SafeMessage(HelperAccountResult result) => result.Code switch
    {
        _ when result.Ok => "Signed in. This Helper is connected to your IxnoLia account.",
        "pairing_denied" => "Sign in was not approved. Try again from the Helper.",
        "pairing_expired" => "The sign-in request expired. Try again from the Helper.",
        "entitlement_denied" => "The signed-in account is not entitled to live printing.",
        "helper_credential_invalid" => "The account did not accept this Helper. Sign in again.",
        "rate_limited" => "Too many sign-in attempts. Wait a few minutes and try again.",
        "backend_unavailable" or "authorization_expired_offline" =>
            "IxnoLia could not be reached. Check your internet connection and try again.",
        _ => "Sign in could not be completed (" + result.Code + ").",
    };

    /// <summary>
    /// Network failures, timeouts or cancellations, and IO errors count as recoverable. Every other
    /// exception type does not.
    /// </summary>
    public static bool IsRecoverableFailure(Exception exception)
        => exception is HttpRequestException or TaskCanceledException or IOException;
}

/// <summary>Support text safe to share: states and codes only, no credentials, account ids or buyer data.</summary>
public sealed class HelperTrayDiagnostics
{
    private readonly string text;

    private HelperTrayDiagnostics(string text) => this.text = text;

    /// <summary>
    /// The report is built once. ToString then returns identical text each time, including the same
    /// Generated time. A null reason or template prints as "none" or "not configured". Label sync
    /// prefers the validation code over the error code.
    /// </summary>
    public static HelperTrayDiagnostics From(HelperTrayStatus status) => new(string.Join(Environment.NewLine,
        "IxnoLia Print Helper diagnostics",
        "Generated: " + DateTimeOffset.UtcNow.ToString("O"),
        "Helper version: " + status.Version,
        "State: " + status.StateLabel,
        "Reason: " + (status.SafeReason ?? "none"),
        "Helper reachable: " + status.HelperReachable,
        "Helper authorized: " + status.HelperAuthorized,
        "Account signed in: " + status.AccountSignedIn,
        "Entitlement valid: " + status.EntitlementValid,
        "Printer configured: " + status.PrinterConfigured,
        "Printer available: " + status.PrinterAvailable,
        "Label: " + (status.Template ?? "not configured"),
        "Live printing enabled: " + status.LivePrintingEnabled,
        "Ready for live events: " + status.ReadyForLiveEvents,
        "Protected show active: " + status.ActiveProtectedShow,
        "Label sync: " + status.LabelSyncState + Detail(status.LabelSyncFailedRole, status.LabelSyncValidationCode ?? status.LabelSyncErrorCode),
        "Helper update: " + status.HelperUpdateState + Detail(status.HelperUpdateVersion, status.HelperUpdateErrorCode),
        "OS: " + Environment.OSVersion.VersionString));

    public override string ToString() => text;

    /// <summary>
    /// Lists only the non-null values in parentheses. For example, (null, "net_down") gives "
    /// (net_down)", and all nulls give an empty string, so the line ends at the state.
    /// </summary>
    private static string Detail(params string?[] values) =>
        values.Any(value => value is not null) ? " (" + string.Join(", ", values.Where(value => value is not null)) + ")" : "";
}
