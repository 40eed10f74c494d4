/*
 * Resolves the template for an event's role and publishes why the latest resolution fell back to
 * the system template, if it did. The shared degradedReason field holds that reason.
 */
using System.Text.Json;

namespace IxnoLia.PrintService;

public sealed partial class ShowTemplateRuntime
{
    /// <summary>
    /// Resolves the role through the active show's frozen set when the event belongs to it,
    /// otherwise through the current cache revision; IxnoLia Basic covers a role with none.
    /// </summary>
    private async ValueTask<TemplateSnapshot> ResolveSnapshotAsync(
        CanonicalEvent value, EventRoutingMetadata? metadata, string? roleName,
        CancellationToken cancellationToken)
    {
        // An event with no role always gets the system template marked as fallback, and
        // degradedReason is left untouched.
        if (roleName is null)
            return (await systemTemplates.ResolveAsync(value, cancellationToken)) with { Fallback = true };
        TemplateSnapshot result;
        try
        {
            var state = await accountStates.LoadAsync(cancellationToken);
            // The active show's frozen set is reused only when the routing metadata names that
            // show's session and the show has a template set; otherwise a fresh set is frozen for
            // this call.
            var frozen = metadata is not null && state.ActiveShow is { TemplateSet: { } set } show &&
                show.ShowSessionId == metadata.ShowSessionId
                    ? set
                    : await FreezeAsync(cancellationToken);
            result = await SnapshotAsync(value, frozen.Roles[roleName], frozen.SelectionVersion, cancellationToken);
        }
        catch (Exception exception) when (exception is ShowTemplateException or IOException or InvalidDataException
            or InvalidOperationException or JsonException or TemplateCompilationException)
        {
            // The listed failures fall back to the system template under the requested role, with
            // the ShowTemplateException code or template_cache_unavailable as the reason; any
            // other exception propagates and leaves degradedReason unchanged.
            result = (await systemTemplates.ResolveAsync(value, cancellationToken)) with
            {
                Role = roleName,
                Fallback = true,
                DegradedReason = (exception as ShowTemplateException)?.Code ?? "template_cache_unavailable"
            };
        }
        // Each resolution overwrites the shared reason, so the latest one wins; non-fallback
        // results and template_selection_missing clear it.
        Volatile.Write(ref degradedReason,
            result.Fallback == true && result.DegradedReason is not (null or "template_selection_missing")
                ? result.DegradedReason
                : null);
        return result;
    }
}
