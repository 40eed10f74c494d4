/*
 * Pairs this machine with a helper account, keeps the stored device token validated against the
 * backend, and records which shows were authorized, persisting everything through a credential
 * store and a JSON state store. PairAsync obtains a token by browser approval and then validates
 * it once. The other mutating methods take a single semaphore and follow the same load, decide,
 * save cycle. RefreshAsync is the one place that calls the backend for validation, and the
 * NextValidationAttemptAt it writes drives both RefreshDue and the background loop's sleep.
 * Unpairing is deferred while a show is active and finished by the later call that ends or
 * replaces that show.
 */
using System.Globalization;
using System.IO.Pipes;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxnoLia.PrintService;

public sealed class HelperAccountCoordinator
{
    /// <summary>
    /// Validation becomes due this long before the cached authorization's ValidUntil, and the
    /// refresh loop aims its wake-up at that point.
    /// </summary>
    public static readonly TimeSpan RefreshLeadTime = TimeSpan.FromHours(1);
    /// <summary>
    /// Base wait after a network or backend failure; RefreshAsync adds up to 60 seconds of random
    /// jitter, so the next attempt lands 5 to 6 minutes later.
    /// </summary>
    public static readonly TimeSpan TransientRetryDelay = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Used for 429 and 503 replies that carry no RetryAfter value.
    /// </summary>
    public static readonly TimeSpan DefaultRateLimitRetry = TimeSpan.FromMinutes(5);
    private readonly IHelperAccountApi api;
    private readonly IHelperCredentialStore credentials;
    private readonly HelperAccountStateStore states;
    /// <summary>
    /// One permit, so load-modify-save sequences on the shared state file never interleave;
    /// PairAsync and StatusAsync run without it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly TimeProvider clock;
    private readonly IHelperUrlLauncher browser;
    /// <summary>
    /// Replaces Task.Delay for pairing polls and refresh-loop sleeps, and defaults to Task.Delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> wait;
    /// <summary>
    /// Optional; when null, shows start without a frozen template set and StartupAsync skips
    /// template validation.
    /// </summary>
    private readonly IShowTemplateFreezer? templateFreezer;

    public HelperAccountCoordinator(
        IHelperAccountApi api,
        IHelperCredentialStore credentials,
        HelperAccountStateStore states,
        IHelperUrlLauncher? launcher = null,
        TimeProvider? timeProvider = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        IShowTemplateFreezer? templateRuntime = null)
    {
        this.api = api; this.credentials = credentials; this.states = states; this.templateFreezer = templateRuntime;
        clock = timeProvider ?? TimeProvider.System;
        browser = launcher ?? new ShellHelperUrlLauncher();
        wait = delay ?? Task.Delay;
    }

    /// <summary>
    /// A supplied HttpClient is used as-is, so its own base address and timeout apply instead of
    /// the production defaults.
    /// </summary>
    public static HelperAccountCoordinator Production(string dataDirectory, HttpClient? httpClient = null)
    {
        var client = httpClient ?? new HttpClient
        {
            BaseAddress = HelperAccountContract.ProductionApi,
            Timeout = TimeSpan.FromSeconds(15)
        };

        return new HelperAccountCoordinator(
            new HelperAccountApiClient(client),
            new WindowsUserCredentialStore(Path.Combine(dataDirectory, "helper-device-credential.bin")),
            new HelperAccountStateStore(Path.Combine(dataDirectory, "helper-account-state.json")));
    }

    public async Task<HelperAccountResult> PairAsync(CancellationToken cancellationToken = default)
    {
        // The backend receives a lowercase hex SHA-256 of machine name, user name and OS version
        // string rather than the raw values; the hash changes if any of the three changes.
        var clientHash = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes($"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion.VersionString}")))
            .ToLowerInvariant();
        var pairing = await api.StartPairingAsync(clientHash, cancellationToken);
        browser.Open(pairing.VerificationUri);
        // Throws FormatException if the server's expiry text is not a parsable date.
        var expiresAt = DateTimeOffset.Parse(pairing.ExpiresAt, CultureInfo.InvariantCulture);
        while (clock.GetUtcNow() < expiresAt)
        {
            // Poll interval is at least one second, e.g. a reported 0 or -5 becomes 1 second.
            await wait(TimeSpan.FromSeconds(Math.Max(1, pairing.PollIntervalSeconds)), cancellationToken);
            var poll = await api.PollPairingAsync(pairing.PairingId, pairing.PollToken, cancellationToken);
            if (poll.Status == "pending") continue;
            // Any status other than pending or approved, or an approval with a blank token, ends
            // pairing as denied.
            if (poll.Status != "approved" || string.IsNullOrWhiteSpace(poll.DeviceToken))
                return new HelperAccountResult(false, "pairing_denied");
            await credentials.SaveAsync(poll.DeviceToken, cancellationToken);
            // Validates the new token straight away, starting from an empty state, so a fresh
            // pairing overwrites any previous authorization and show history.
            var paired = await RefreshAsync(new HelperAccountState(null, null, Array.Empty<ProtectedShowAuthorization>(), false), cancellationToken);
            // Success is reported as "paired"; failure codes from validation pass through
            // unchanged.
            return paired.Item2.Ok ? paired.Item2 with { Code = "paired" } : paired.Item2;
        }
        return new HelperAccountResult(false, "pairing_expired");
    }

    public async Task<HelperAccountResult> StartupAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            var loaded = await states.LoadAsync(cancellationToken);
            // Runs before the credential check, so a damaged frozen template set is reported and
            // recorded even when the device is no longer paired.
            if (loaded.ActiveShow?.TemplateSet is { } frozen && templateFreezer is not null)
            {
                try { await templateFreezer.ValidateAsync(frozen, cancellationToken); }
                catch (ShowTemplateException error)
                {
                    await states.SaveAsync(loaded with { LastError = error.Code }, cancellationToken);
                    return new(false, error.Code, loaded.ActiveShow.Authorization);
                }
            }
            if (!credentials.Exists) return new(false, "account_pairing_required");
            // Honors a rate-limit window saved earlier by serving the cached authorization instead
            // of calling the backend.
            if (loaded.LastError == "rate_limited"
                && loaded.NextValidationAttemptAt is { } rateLimitedUntil
                && rateLimitedUntil > clock.GetUtcNow())
                return CachedOrFailure(loaded, "rate_limited");
            // Otherwise startup always revalidates, even if RefreshDue would say it is not yet
            // due.
            return (await RefreshAsync(loaded, cancellationToken)).Item2;
        }
        finally { gate.Release(); }
    }

    public async Task<HelperAccountResult> RefreshIfDueAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            var state = await states.LoadAsync(cancellationToken);
            if (!credentials.Exists) return new(false, "account_pairing_required");
            // Passing LastError lets a recorded backend outage surface as authorized_offline while
            // the cached authorization is still valid.
            if (!RefreshDue(state, clock.GetUtcNow())) return CachedOrFailure(state, state.LastError);
            return (await RefreshAsync(state, cancellationToken)).Item2;
        }
        finally { gate.Release(); }
    }

    public async Task RunRefreshLoopAsync(CancellationToken cancellationToken = default)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // The result is ignored; the state is reloaded below only to decide how long to sleep.
            await RefreshIfDueAsync(cancellationToken);
            var state = await states.LoadAsync(cancellationToken);
            var now = clock.GetUtcNow();
            // Picks the scheduled retry, else one lead time before expiry, else one hour, then
            // clamps to between 1 minute and 1 hour. For example, an expiry 5 hours away gives 4
            // hours, clamped to 1 hour; a retry 10 seconds away becomes 1 minute.
            TimeSpan delay = (state.NextValidationAttemptAt
                ?? state.Authorization?.ValidUntil.Subtract(RefreshLeadTime)
                ?? now.AddHours(1)) - now;
            if (delay < TimeSpan.FromMinutes(1)) delay = TimeSpan.FromMinutes(1);
            if (delay > TimeSpan.FromHours(1)) delay = TimeSpan.FromHours(1);
            await wait(delay, cancellationToken);
        }
    }

    public async Task<HelperAccountResult> BeginShowAsync(
        string showSessionId,
        string showId,
        DateTimeOffset startedAt,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(showSessionId))
            return new(false, "show_session_required");
        await gate.WaitAsync(cancellationToken);
        try
        {
            var state = await states.LoadAsync(cancellationToken);
            // The same session and show is idempotent, while reusing a session id for a different
            // show is refused.
            if (state.ActiveShow?.ShowSessionId == showSessionId)
                return state.ActiveShow.ShowId == showId
                    ? new(true, "already_started", state.ActiveShow.Authorization)
                    : new(false, "show_session_conflict");
            // An unpair is still pending, so starting another session finishes that unpair instead
            // of opening a new show.
            if (state.PendingUnpair)
            {
                await CompleteUnpairAsync(state, cancellationToken);
                return new(false, "account_pairing_required");
            }
            var authorized = await EnsureAuthorizedAsync(state, cancellationToken);
            // Every Ok result from EnsureAuthorizedAsync carries an authorization, which is why
            // the null-forgiving use below holds.
            if (!authorized.Item2.Ok) return authorized.Item2;
            state = authorized.Item1;
            var authorization = authorized.Item2.Authorization;
            FrozenTemplateSet? frozen = null;
            if (templateFreezer is not null)
            {
                // A freeze failure returns before anything is saved, so the stored state and any
                // active show stay as they were.
                try { frozen = await templateFreezer.FreezeAsync(cancellationToken); }
                catch (ShowTemplateException error)
                { return new(false, error.Code, authorization); }
                catch (Exception error) when (error is IOException or InvalidDataException or JsonException)
                { return new(false, "show_template_freeze_failed", authorization); }
            }
            // A different session that is still active is closed at the current time and moved
            // into the recent list.
            if (state.ActiveShow is not null)
                state = EndActive(state, clock.GetUtcNow());
            state = state with
            {
                ActiveShow = new ProtectedShowAuthorization(
                    showSessionId, showId, startedAt, authorization!, TemplateSet: frozen),
                LastError = null
            };
            await states.SaveAsync(state, cancellationToken);
            return new(true, "authorized", authorization);
        }
        finally { gate.Release(); }
    }

    public async Task<HelperAccountResult> EndShowAsync(
        string showSessionId,
        DateTimeOffset endedAt,
        CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            var state = await states.LoadAsync(cancellationToken);
            // A session id already in the recent list counts as ended, which makes repeated end
            // calls harmless.
            if (state.ActiveShow?.ShowSessionId != showSessionId)
                return state.RecentShows.Any(show => show.ShowSessionId == showSessionId)
                    ? new(true, "already_ended")
                    : new(false, "show_not_active");
            state = EndActive(state, endedAt);
            // A deferred unpair completes once its show ends; that path saves an empty state, so
            // the ended show is not kept in history.
            if (state.PendingUnpair) await CompleteUnpairAsync(state, cancellationToken);
            else await states.SaveAsync(state, cancellationToken);
            return new(true, "ended");
        }
        finally { gate.Release(); }
    }

    public async Task<HelperAccountResult> AuthorizeEventAsync(
        string showSessionId, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            var state = await states.LoadAsync(cancellationToken);
            if (state.PendingUnpair)
            {
                // While an unpair is pending, only events for the still-active session are
                // authorized.
                if (string.IsNullOrWhiteSpace(showSessionId)
                    || state.ActiveShow?.ShowSessionId != showSessionId)
                    return new(false, "account_pairing_required");
            }
            var authorized = await EnsureAuthorizedAsync(state, cancellationToken);
            if (!authorized.Item2.Ok) return authorized.Item2;
            state = authorized.Item1;
            if (!string.IsNullOrWhiteSpace(showSessionId))
            {
                // Ended shows remain authorized for as long as they stay among the 20 recent
                // entries.
                var show = state.ActiveShow?.ShowSessionId == showSessionId
                    ? state.ActiveShow
                    : state.RecentShows.FirstOrDefault(show => show.ShowSessionId == showSessionId);
                return show is null
                    ? new(false, "show_not_authorized")
                    : new(true, "authorized", authorized.Item2.Authorization);
            }
            // A blank session id skips the per-show check entirely.
            return new(true, "legacy_authorized", authorized.Item2.Authorization);
        }
        finally { gate.Release(); }
    }

    public async Task<HelperAccountResult> UnpairAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            var state = await states.LoadAsync(cancellationToken);
            // Revoking during an active show is postponed; EndShowAsync, BeginShowAsync or a
            // credential rejection completes it later.
            if (state.ActiveShow is not null)
            {
                await states.SaveAsync(state with { PendingUnpair = true }, cancellationToken);
                return new(true, "unpair_deferred");
            }
            await CompleteUnpairAsync(state, cancellationToken);
            return new(true, "unpaired");
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Reads state only and never contacts the backend.
    /// </summary>
    public async Task<HelperAccountSafeStatus> StatusAsync(CancellationToken cancellationToken = default)
    {
        var state = await states.LoadAsync(cancellationToken);
        // The active show's snapshot is preferred over the account-level authorization.
        var authorization = state.ActiveShow?.Authorization ?? state.Authorization;
        var now = clock.GetUtcNow();
        var refreshDue = authorization is null || RefreshDue(state, now);
        var expired = authorization is null || authorization.ValidUntil <= now;
        // Precedence runs from credential rejection, to a missing credential, to a pending unpair,
        // to the two offline cases, to any other recorded error, and only then to the show,
        // refresh and authorized states. For example, a backend_unavailable error with ValidUntil
        // still ahead yields authorized_offline.
        var current = state.LastError is "helper_credential_invalid" ? "helper_credential_invalid"
            : !credentials.Exists ? "pairing_required"
            : state.PendingUnpair ? "unpair_pending"
            : state.LastError == "backend_unavailable" && !expired ? "authorized_offline"
            : state.LastError == "backend_unavailable" ? "authorization_expired_offline"
            : state.LastError ?? (state.ActiveShow is not null ? "show_protected"
            : refreshDue ? "refresh_required"
            : "authorized");
        return new(
            credentials.Exists, current, authorization?.AccountId,
            state.LastEntitlementState ?? authorization?.EntitlementState, authorization?.ValidatedAt, authorization?.ValidUntil,
            state.ActiveShow is not null, state.ActiveShow?.ShowSessionId,
            state.LastError == "backend_unavailable", refreshDue,
            state.PendingUnpair, state.NextValidationAttemptAt,
            FrozenTemplateSetSafeStatus.From(state.ActiveShow?.TemplateSet));
    }

    private async Task<(HelperAccountState, HelperAccountResult)> EnsureAuthorizedAsync(
        HelperAccountState state, CancellationToken cancellationToken)
    {
        if (!credentials.Exists) return (state, new(false, "account_pairing_required"));
        // When validation is not due, no backend call is made and the cached authorization is
        // judged against its expiry.
        return RefreshDue(state, clock.GetUtcNow())
            ? await RefreshAsync(state, cancellationToken)
            : (state, CachedOrFailure(state, state.LastError));
    }

    private async Task<(HelperAccountState, HelperAccountResult)> RefreshAsync(
        HelperAccountState state, CancellationToken cancellationToken)
    {
        var token = await credentials.LoadAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(token))
            return (state, new(false, "account_pairing_required"));
        try
        {
            var now = clock.GetUtcNow();
            var authorization = await api.ValidateAsync(
                token, new HelperClientIdentity(now.Year, 1, 0, 0, "win-x64"), cancellationToken);
            // The server's refresh hint is clamped to 30 to 120 minutes, e.g. 600 seconds becomes
            // 1800 and 10000 becomes 7200.
            var interval = TimeSpan.FromSeconds(
                Math.Min(Math.Max(1800, authorization.RecommendedRefreshSeconds), 7200));
            // The new authorization is copied into the active and recent show snapshots, so event
            // checks and status report the latest validation.
            var active = state.ActiveShow is null ? null : state.ActiveShow with { Authorization = authorization };
            var recent = state.RecentShows.Select(show => show with { Authorization = authorization }).ToArray();
            var updated = state with
            {
                Authorization = authorization,
                ActiveShow = active,
                RecentShows = recent,
                LastEntitlementState = authorization.EntitlementState,
                LastError = null,
                NextValidationAttemptAt = now.Add(interval)
            };
            await states.SaveAsync(updated, cancellationToken);
            return (updated, new(true, "authorized", authorization));
        }
        catch (HelperAccountApiException error) when (error.NeedsReauthentication)
        {
            // Among errors flagged for reauthentication, 429 and 503 are treated as a wait rather
            // than a rejected credential.
            if (error.StatusCode is (HttpStatusCode)429 or HttpStatusCode.ServiceUnavailable)
            {
                var until = clock.GetUtcNow() + (error.RetryAfter ?? DefaultRateLimitRetry);
                var waiting = state with
                {
                    NextValidationAttemptAt = until,
                    LastError = error.Code ?? "backend_unavailable"
                };
                await states.SaveAsync(waiting, cancellationToken);
                return (waiting, CachedOrFailure(waiting, waiting.LastError));
            }
            // Any other rejection invalidates the credential; a pending unpair completes,
            // otherwise the authorization and active show are cleared while the stored token file
            // is kept.
            if (state.PendingUnpair) await CompleteUnpairAsync(state, cancellationToken);
            else
            {
                var failed = state with
                {
                    Authorization = null, ActiveShow = null, LastEntitlementState = "unpaired",
                    LastError = "helper_credential_invalid"
                };
                await states.SaveAsync(failed, cancellationToken);
            }
            // Returns the state as it was before clearing, not the saved version.
            return (state, new(false, "helper_credential_invalid"));
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or HelperAccountApiException)
        {
            var failed = state with
            {
                LastError = "backend_unavailable",
                NextValidationAttemptAt = clock.GetUtcNow().Add(TransientRetryDelay + TimeSpan.FromSeconds(
                    Random.Shared.NextDouble() * 60))
            };
            await states.SaveAsync(failed, cancellationToken);
            return (failed, CachedOrFailure(failed, "backend_unavailable"));
        }
    }

    /// <summary>
    /// Due only when no future attempt is scheduled and the authorization is missing or within the
    /// lead time of expiry. For example, with ValidUntil at 12:00 and the time 11:10 it is due,
    /// unless NextValidationAttemptAt is 11:30.
    /// </summary>
    private bool RefreshDue(HelperAccountState state, DateTimeOffset now)
        => !(state.NextValidationAttemptAt > now)
           && (state.Authorization is null || state.Authorization.ValidUntil.Subtract(RefreshLeadTime) <= now);

    private HelperAccountResult CachedOrFailure(HelperAccountState state, string? failureCode)
    {
        // A still-valid cache succeeds, and the failure code only chooses which success label is
        // shown.
        if (state.Authorization is not null && state.Authorization.ValidUntil > clock.GetUtcNow())
        {
            var code = failureCode switch
            {
                "backend_unavailable" => "authorized_offline",
                "rate_limited" => "authorized_cached",
                _ => "authorized"
            };
            return new(true, code, state.Authorization);
        }
        // Once expired, an outage is reported as backend_unavailable if there was never an
        // authorization, or as authorization_expired_offline if there was; with no code, the
        // result falls back to refresh-required or pairing-required.
        var expired = failureCode == "backend_unavailable"
            ? state.Authorization is null ? "backend_unavailable" : "authorization_expired_offline"
            : failureCode;
        return new(false, expired ?? (credentials.Exists ? "authorization_refresh_required" : "account_pairing_required"));
    }

    private static HelperAccountState EndActive(HelperAccountState state, DateTimeOffset endedAt)
    {
        if (state.ActiveShow is null) return state;
        var ended = state.ActiveShow with { EndedAt = endedAt };
        // Newest first, capped at 20, so the oldest ended show is dropped.
        var recent = state.RecentShows.Prepend(ended).Take(20).ToArray();
        return state with { ActiveShow = null, RecentShows = recent };
    }

    private async Task CompleteUnpairAsync(HelperAccountState state, CancellationToken cancellationToken)
    {
        var token = await credentials.LoadAsync(cancellationToken);
        if (!string.IsNullOrWhiteSpace(token))
        {
            // Revocation is best effort: network and API failures are swallowed so the local
            // credential is still deleted.
            try { await api.RevokeAsync(token, cancellationToken); }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException or HelperAccountApiException) { }
        }
        await credentials.DeleteAsync(cancellationToken);
        // Resets to an empty state, discarding the authorization, active show, history and pending
        // flag.
        await states.SaveAsync(new HelperAccountState(null, null, Array.Empty<ProtectedShowAuthorization>(), false), cancellationToken);
    }
}
