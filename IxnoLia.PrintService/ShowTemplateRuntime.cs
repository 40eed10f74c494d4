/*
 * Publishes one template runtime through a slot that forwards each call to whichever runtime is
 * current, and implements that runtime. FreezeAsync captures one template per contract role from
 * the cached revision, or a built-in fallback when no revision exists. It then checks each role
 * against the current stock geometry and calls ValidateAsync, which confirms every pinned compiled
 * template can still be loaded. ResolveAsync maps an event to a role and reports a diagnostic for
 * every decision. RenderAsync renders either through the renderer's own fallback path or from the
 * exact pinned revision and content hash.
 */
using System.Security.Cryptography;
using System.Threading;

namespace IxnoLia.PrintService;

/// <summary>
/// Publishes one replaceable template runtime. Replacements may happen concurrently with
/// callers; a call that already captured a runtime instance keeps using it.
/// </summary>
public sealed class ShowTemplateRuntimeSlot : IShowTemplateFreezer, ILiveTemplateRouter
{
    /// <summary>
    /// Null until the first Replace. While null, every forwarding member throws
    /// template_configuration_required, but DegradedReason returns null.
    /// </summary>
    private ShowTemplateRuntime? current;
    /// <summary>
    /// The volatile write makes a fully built runtime visible to other threads. Calls that already
    /// read the previous runtime keep using it.
    /// </summary>
    public void Replace(ShowTemplateRuntime value) => Volatile.Write(ref current, value);
    public string? DegradedReason => Volatile.Read(ref current)?.DegradedReason;
    /// <summary>
    /// Each forwarding member reads the field once and calls that instance, so one call never mixes
    /// two runtimes even if Replace runs meanwhile.
    /// </summary>
    public Task<FrozenTemplateSet> FreezeAsync(CancellationToken cancellationToken) =>
        (Volatile.Read(ref current) ?? throw new ShowTemplateException("template_configuration_required"))
        .FreezeAsync(cancellationToken);
    public Task ValidateAsync(FrozenTemplateSet value, CancellationToken cancellationToken) =>
        (Volatile.Read(ref current) ?? throw new ShowTemplateException("template_configuration_required"))
        .ValidateAsync(value, cancellationToken);
    public ValueTask<TemplateSnapshot> ResolveAsync(
        CanonicalEvent value, EventRoutingMetadata metadata, CancellationToken cancellationToken) =>
        (Volatile.Read(ref current) ?? throw new ShowTemplateException("template_configuration_required"))
        .ResolveAsync(value, metadata, cancellationToken);
    public ValueTask<RenderArtifact> RenderAsync(
        CanonicalEvent value, TemplateSnapshot template, CancellationToken cancellationToken) =>
        (Volatile.Read(ref current) ?? throw new ShowTemplateException("template_configuration_required"))
        .RenderAsync(value, template, cancellationToken);
}

/// <summary>
/// Freezes, validates, resolves and renders role templates from the cached revision.
/// Missing selections fall back to the IxnoLia Basic label sized to the current stock.
/// </summary>
public sealed partial class ShowTemplateRuntime : IShowTemplateFreezer, ILiveTemplateRouter
{
    private TemplateCacheStore cache;
    private HelperAccountStateStore accountStates;
    private ITemplateResolver systemTemplates;
    private WindowsLabelRenderer renderer;
    /// <summary>
    /// Called afresh on every freeze and validation. A null width or height means that axis is
    /// unknown: EnsureStock skips it and FallbackRole uses 50 or 30 mm instead.
    /// </summary>
    private Func<(decimal? Width, decimal? Height, int Dpi)> geometry;
    private readonly TimeProvider clock;
    private readonly Action<TemplateResolutionDiagnostic> reportResolution;
    private string? degradedReason;
    public ShowTemplateRuntime(TemplateCacheStore cache, HelperAccountStateStore accountStates,
        ITemplateResolver systemTemplates, WindowsLabelRenderer renderer,
        Func<(decimal? Width, decimal? Height, int Dpi)> geometry,
        TimeProvider? timeProvider = null,
        Action<TemplateResolutionDiagnostic>? resolutionDiagnostic = null)
    {
        this.cache = cache;
        this.accountStates = accountStates;
        this.systemTemplates = systemTemplates;
        this.renderer = renderer;
        this.geometry = geometry;
        clock = timeProvider ?? TimeProvider.System;
        // The default sink logs each resolution under "live_template_resolution".
        reportResolution = resolutionDiagnostic ?? (value => NamedPipeService.Log(
            "live_template_resolution", value));
    }
    public string? DegradedReason => Volatile.Read(ref degradedReason);

    public async Task<FrozenTemplateSet> FreezeAsync(CancellationToken cancellationToken)
    {
        var current = await cache.LoadCurrentAsync(cancellationToken);
        var stock = geometry();
        var roles = new Dictionary<string, FrozenTemplateRole>(StringComparer.Ordinal);
        if (current is null)
        {
            // Fallback dimensions come from the stock itself, so this path returns without
            // ValidateAsync.
            foreach (var role in LiveTemplateContract.Roles) roles[role] = FallbackRole(role, stock);
            return new(SystemFallbackSelectionVersion(), clock.GetUtcNow(), roles);
        }
        try
        {
            foreach (var roleName in LiveTemplateContract.Roles)
            {
                // Single throws InvalidOperationException when a role is absent or duplicated in
                // the revision, and the handler below wraps it as show_template_freeze_failed.
                var role = current.Roles.Single(item => item.Role == roleName);
                // A role stored as fallback keeps its stored name and id, and its validation code
                // becomes the fallback reason.
                if (role.Fallback) roles[roleName] = FallbackRole(
                    roleName, stock, role.TemplateName, role.FallbackTemplateId, role.ValidationCode);
                else
                {
                    // A missing compiled template becomes InvalidDataException, which is wrapped
                    // as a freeze failure.
                    var compiled = await cache.LoadCompiledAsync(current, roleName, null, cancellationToken)
                        ?? throw new InvalidDataException("frozen_template_compiled_missing");
                    // A mismatch throws ShowTemplateException, which the first handler rethrows
                    // unchanged, so it keeps template_stock_mismatch rather than the
                    // freeze-failure code.
                    EnsureStock(compiled.WidthMm, compiled.HeightMm, stock);
                    // The display name falls back to the template id when the revision stores no
                    // name.
                    roles[roleName] = new(roleName, role.TemplateId,
                        role.TemplateName ?? role.TemplateId, role.ContentHash, current.RevisionPath,
                        false, compiled.WidthMm, compiled.HeightMm, stock.Dpi);
                }
            }
            var frozen = new FrozenTemplateSet(current.SelectionVersion, clock.GetUtcNow(), roles);
            // A freeze only succeeds if every non-fallback template it pins can be loaded again by
            // revision and hash.
            await ValidateAsync(frozen, cancellationToken);
            return frozen;
        }
        catch (ShowTemplateException) { throw; }
        catch (Exception exception) when (exception is IOException or InvalidDataException or InvalidOperationException)
        { throw new ShowTemplateException("show_template_freeze_failed", exception); }
    }

    public async Task ValidateAsync(FrozenTemplateSet value, CancellationToken cancellationToken)
    {
        // Extra roles beyond the contract are tolerated; only a missing one fails.
        if (value.Roles is null || !LiveTemplateContract.Roles.All(value.Roles.ContainsKey))
            throw new ShowTemplateException("frozen_template_set_incomplete");
        // Geometry is read again here, so a set frozen for one stock fails once the stock changes
        // beyond tolerance.
        var stock = geometry();
        foreach (var role in LiveTemplateContract.Roles)
        {
            var frozen = value.Roles[role];
            EnsureStock(frozen.WidthMm, frozen.HeightMm, stock);
            // Fallback roles pin no revision, so only their size is checked.
            if (frozen.Fallback) continue;
            if (frozen.CacheRevision is null || frozen.ContentHash is null)
                throw new ShowTemplateException("frozen_template_identity_missing");
            try
            {
                // The loaded template is discarded; the call only proves the pinned revision and
                // hash still resolve.
                await cache.LoadPinnedCompiledAsync(frozen.CacheRevision, role, frozen.TemplateId,
                    frozen.ContentHash, cancellationToken);
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or InvalidOperationException)
            { throw new ShowTemplateException("frozen_template_revision_unavailable", exception); }
        }
    }

    public async ValueTask<TemplateSnapshot> ResolveAsync(
        CanonicalEvent value, EventRoutingMetadata metadata, CancellationToken cancellationToken)
    {
        // With null metadata the event role is null, so a giveaway resolves to no role.
        var roleName = ResolveRole(value, metadata?.EventRole);
        var result = await ResolveSnapshotAsync(value, metadata, roleName, cancellationToken);
        // Fallback is nullable; only an explicit true counts as fallback. A fallback without its
        // own reason reports compatible_assignment_unavailable.
        var reason = result.Fallback == true ? result.DegradedReason ?? "compatible_assignment_unavailable" : null;
        // An exact assignment requires both a resolved role and Fallback explicitly false. A null
        // Fallback therefore reports neither exact nor fallback.
        reportResolution(new(value.EventType ?? "missing", metadata?.EventRole, roleName,
            result.Id, result.Name, roleName is not null && result.Fallback == false,
            result.Fallback == true, reason));
        return result;
    }

    public async ValueTask<RenderArtifact> RenderAsync(
        CanonicalEvent value, TemplateSnapshot template, CancellationToken cancellationToken)
    {
        // Both true and null take the renderer's fallback path; only explicit false renders a
        // compiled template.
        if (template.Fallback != false) return await renderer.RenderAsync(value, template, cancellationToken);
        if (template.Role is null || template.CacheRevision is null || template.ContentHash is null)
            throw new InvalidDataException("queued_template_identity_missing");
        // This loads exactly the revision and hash captured when the job was queued, so later
        // cache changes do not alter its output.
        var (compiled, assetDirectory) = await cache.LoadPinnedCompiledAsync(template.CacheRevision,
            template.Role, template.Id, template.ContentHash, cancellationToken);
        var plan = LabelPlanBuilder.Build(compiled, TemplateFieldContext.From(value, template.Role));
        return await renderer.RenderCompiledTemplateAsync(plan, template,
            new DirectoryLabelPlanAssetSource(assetDirectory), cancellationToken);
    }

    private async ValueTask<TemplateSnapshot> SnapshotAsync(
        CanonicalEvent value, FrozenTemplateRole role, string selectionVersion,
        CancellationToken cancellationToken)
    {
        // For fallback roles, the system resolver's snapshot is kept but relabelled with the
        // frozen role's name and selection version. Its reason defaults to
        // template_selection_missing.
        if (role.Fallback) return (await systemTemplates.ResolveAsync(value, cancellationToken)) with
        {
            Role = role.Role,
            Name = role.TemplateName,
            SelectionVersion = selectionVersion,
            Fallback = true,
            DegradedReason = role.FallbackReason ?? "template_selection_missing"
        };
        // The result is discarded; the load makes the call fail before any snapshot is built if
        // the pinned revision is gone.
        await cache.LoadPinnedCompiledAsync(role.CacheRevision, role.Role, role.TemplateId, role.ContentHash, cancellationToken);
        return new TemplateSnapshot(role.TemplateId, "8",
            role.ContentHash, role.WidthMm, role.HeightMm, role.Dpi, false, role.Role,
            role.TemplateName, selectionVersion, role.ContentHash, role.CacheRevision, false);
    }

    /// <summary>
    /// Matching is exact and case-sensitive. "auction_sale" gives "auction", and "giveaway" with
    /// role "buyers_giveaway" gives "buyers_giveaway". A giveaway with any other role, or any other
    /// event type, gives null.
    /// </summary>
    private static string? ResolveRole(CanonicalEvent value, string? eventRole) => value.EventType switch
    {
        "auction_sale" => "auction",
        "giveaway" when eventRole is "followers_giveaway" or "buyers_giveaway" => eventRole,
        _ => null
    };

    /// <summary>
    /// The defaults are id system-basic-v1, name IxnoLia Basic and reason
    /// template_selection_missing. The revision and hash stay null, and the size is the stock's, or
    /// 50 by 30 mm when unknown.
    /// </summary>
    private static FrozenTemplateRole FallbackRole(string role, (decimal? Width, decimal? Height, int Dpi) stock,
        string? name = null, string? id = null, string? reason = null) => new(
            role, id ?? "system-basic-v1", name ?? "IxnoLia Basic",
            null, null, true, stock.Width ?? 50m,
            stock.Height ?? 30m, stock.Dpi, reason ?? "template_selection_missing");

    private static void EnsureStock(decimal width, decimal height, (decimal? Width, decimal? Height, int Dpi) stock)
    {
        // Each known axis must lie within the tolerance. For example, a 52 mm template on 50 mm
        // stock passes only if the tolerance is at least 2 mm.
        if ((stock.Width is { } w && Math.Abs(width - w) > LiveTemplateContractValidator.StockToleranceMm) ||
            (stock.Height is { } h && Math.Abs(height - h) > LiveTemplateContractValidator.StockToleranceMm))
            throw new ShowTemplateException("template_stock_mismatch");
    }

    private static string SystemFallbackSelectionVersion() =>
        "sha256:" + new string('0', 64);
}
