/*
 * Runs one template sync at a time. It loads the current cache and requires a stored credential.
 * It then fetches from the server, offering the cached selection version only when that cache
 * still fits the account and stock. It checks the response, promotes it to a new cache revision,
 * and deletes revisions that are neither current nor pinned. Each attempt publishes an immutable
 * status snapshot through volatile writes, so Status never waits on the gate, and a failure
 * republishes the pre-sync status marked failed while leaving the cache as it was.
 */
using System.Text.Json;

namespace IxnoLia.PrintService;

/// <summary>
/// Fetches the account's role templates, validates and compiles them into a new cache
/// revision, and keeps the previous revision whenever a sync fails.
/// </summary>
public sealed class TemplateSyncCoordinator
{
    private readonly ILiveTemplateSyncClient client;
    private readonly IHelperCredentialStore credentials;
    private readonly TemplateCacheStore cache;
    private readonly LiveTemplateContractValidator validator;
    private readonly Func<(decimal? Width, decimal? Height)> stock;
    private readonly Func<CancellationToken, Task<ISet<string>>>? pins;
    private readonly Func<CancellationToken, Task<string?>> accountId;
    private readonly SemaphoreSlim gate = new(1, 1);
    private TemplateSyncSafeStatus status = new("not_synced", null, null, false, Array.Empty<TemplateSyncRoleSafeStatus>(), null);

    public TemplateSyncCoordinator(
        ILiveTemplateSyncClient client,
        IHelperCredentialStore credentials,
        TemplateCacheStore cache,
        LiveTemplateContractValidator validator,
        Func<(decimal? Width, decimal? Height)> stock,
        Func<CancellationToken, Task<ISet<string>>>? pins,
        Func<CancellationToken, Task<string?>> accountId)
    {
        this.client = client;
        this.credentials = credentials;
        this.cache = cache;
        this.validator = validator;
        this.stock = stock;
        this.pins = pins;
        this.accountId = accountId;
    }

    public TemplateSyncSafeStatus Status() => Volatile.Read(ref status);

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        try
        {
            var current = await cache.LoadCurrentAsync(cancellationToken);
            if (current is not null) Publish(FromCurrent("synced", current, null, null));
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        {
            // Only the state and error codes change; SyncAsync treats a cache that fails to read
            // or parse as absent and can still promote a fresh one.
            Publish(Status() with { TemplateSyncState = "failed", Code = "template_cache_current_invalid", LastSyncErrorCode = "template_cache_current_invalid" });
        }
    }

    public async Task<TemplateSyncResult> SyncAsync(CancellationToken cancellationToken)
    {
        // Waited before the try, so a cancelled wait throws without releasing a gate it never
        // took.
        await gate.WaitAsync(cancellationToken);
        var checkedAt = DateTimeOffset.UtcNow;
        var previous = Status();
        TemplateCacheCurrent? current = null;
        try
        {
            Publish(previous with { TemplateSyncState = "syncing", LastCheckedAt = checkedAt });
            // A cache that fails to read or parse counts as absent, and a failure then reports no
            // retained cache; access errors are not caught here and end as
            // template_cache_promotion_failed.
            try { current = await cache.LoadCurrentAsync(cancellationToken); }
            catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException) { }
            var credential = await credentials.LoadAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(credential))
                return Failed(previous, checkedAt, current, "account_pairing_required");
            var account = await accountId(cancellationToken);
            var (width, height) = stock();
            // Nullable decimals are equal only when both are null or both hold the same value, so
            // stock changed from 50.8 to 25 mm makes the cache non-reusable and the fetch carries
            // no version.
            var reusable = current is not null && current.AccountId == account &&
                current.StockWidthMm == width && current.StockHeightMm == height &&
                !TemplateCacheStore.IsRecoverablyDegraded(current);
            var fetched = await client.FetchAsync(credential!, reusable ? current!.SelectionVersion : null, cancellationToken);
            // A not_modified answer to a request that carried no version falls through and fails
            // below, with the fetch's code or template_sync_response_invalid.
            if (fetched.State == "not_modified" && reusable)
            {
                Publish(FromCurrent("not_modified", current!, checkedAt, null));
                return new TemplateSyncResult(true, "not_modified", "not_modified", current);
            }
            if (fetched.State != "fetched" || fetched.Response is not { } response)
                return Failed(previous, checkedAt, current, fetched.Code ?? "template_sync_response_invalid", fetched);
            // The account check is skipped when the local account id is null. The version
            // recomputed from the templates must equal the one the server sent, so an inconsistent
            // list never reaches PromoteAsync.
            if ((account is not null && response.AccountId != account) ||
                LiveTemplateContractValidator.SelectionVersion(response.Templates) != response.SelectionVersion)
                return Failed(previous, checkedAt, current, "template_sync_response_invalid");

            var promoted = await cache.PromoteAsync(response, width, height, validator, DateTimeOffset.UtcNow, cancellationToken: cancellationToken);
            // The state is synced only when the promoted revision path and account equal those of
            // the previous cache; with no previous cache it is updated.
            var state = current?.AccountId == promoted.AccountId && current.RevisionPath == promoted.RevisionPath ? "synced" : "updated";
            Publish(FromCurrent(state, promoted, checkedAt, response));
            // Runs after the new status is out; prune errors of the listed kinds are swallowed
            // inside it, so they never fail a finished sync.
            await PruneAsync(promoted, cancellationToken);
            return new TemplateSyncResult(true, state, state, promoted);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        {
            return Failed(previous, checkedAt, current, "template_cache_promotion_failed");
        }
        catch (Exception)
        {
            // Other exceptions, cancellation included, are still published as failed before they
            // reach the caller.
            Failed(previous, checkedAt, current, "template_sync_unavailable");
            throw;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Starts from the pre-sync snapshot, so roles and selection version stay as they were. Retry
    /// time, failed role, template and validation code come only from a fetch result and are
    /// cleared otherwise; a RetryAfter of 60 s gives RetryAt = checkedAt + 60 s.
    /// </summary>
    private TemplateSyncResult Failed(TemplateSyncSafeStatus previous, DateTimeOffset checkedAt, TemplateCacheCurrent? current, string code, LiveTemplateFetchResult? fetched = null)
    {
        Publish(previous with
        {
            TemplateSyncState = "failed",
            Code = code,
            RetryAt = fetched?.RetryAfter is { } delay ? checkedAt + delay : null,
            LastCheckedAt = checkedAt,
            LastSyncErrorCode = code,
            FailedRole = fetched?.FailedRole,
            FailedTemplateId = fetched?.TemplateId,
            FailedTemplateName = fetched?.TemplateName,
            ValidationCode = fetched?.ValidationCode,
            PreviousCacheRetained = current is not null
        });
        return new TemplateSyncResult(false, "failed", code, current, fetched?.RetryAfter);
    }

    private TemplateSyncSafeStatus FromCurrent(string state, TemplateCacheCurrent current, DateTimeOffset? checkedAt, LiveTemplateSyncResponse? response)
    {
        // The problem role is the first one retained from an earlier revision, or on fallback for
        // any reason but template_selection_missing. Its code, with a retained_after: prefix
        // removed (retained_after:X gives X), fills all three code fields.
        var failed = current.Roles.FirstOrDefault(role => role.Retained || (role.Fallback && role.ValidationCode != "template_selection_missing"));
        // The id and name for that role prefer the fresh response's entry over the cached role.
        var selection = response?.Templates.FirstOrDefault(item => item.Role == failed?.Role);
        var code = failed?.ValidationCode?.Replace("retained_after:", "");
        return new TemplateSyncSafeStatus(
            state,
            current.SelectionVersion,
            current.SyncedAt,
            current.Attention,
            current.Roles.Select(role => new TemplateSyncRoleSafeStatus(
                role.Role,
                role.TemplateId ?? role.FallbackTemplateId ?? "system-basic-v1",
                role.TemplateName ?? "IxnoLia Basic",
                role.Fallback,
                role.ContentHash,
                role.ValidationCode,
                role.Retained)).ToArray(),
            code,
            null,
            checkedAt ?? current.SyncedAt,
            checkedAt ?? current.SyncedAt,
            code,
            failed?.Role,
            selection?.TemplateId ?? failed?.TemplateId,
            selection?.TemplateName ?? failed?.TemplateName,
            code,
            failed?.Retained == true);
    }

    /// <summary>
    /// With no pins source nothing is ever deleted. Names are built as revisions/&lt;folder&gt;
    /// with a forward slash to compare against RevisionPath and the pinned set, and the first error
    /// stops the loop.
    /// </summary>
    private async Task PruneAsync(TemplateCacheCurrent current, CancellationToken cancellationToken)
    {
        if (pins is null) return;
        try
        {
            var pinned = await pins(cancellationToken);
            foreach (var directory in Directory.EnumerateDirectories(Path.Combine(cache.RootPath, "revisions")))
            {
                var revision = "revisions/" + Path.GetFileName(directory);
                if (revision != current.RevisionPath && !pinned.Contains(revision)) Directory.Delete(directory, true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or System.Data.Common.DbException)
        {
            // A revision left behind is pruned after a later sync.
        }
    }

    private void Publish(TemplateSyncSafeStatus value) => Volatile.Write(ref status, value);
}
