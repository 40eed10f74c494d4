namespace IxnoLia.PrintService;

/// <summary>
/// Collects the cache revisions that must be retained: those of the active show and
/// those pinned by queued jobs.
/// </summary>
public static class TemplateCachePins
{
    /// <summary>
    /// Fallback roles carry no revision, so they pin nothing. With no active show or template set
    /// the result is empty.
    /// </summary>
    public static ISet<string> ActiveShow(HelperAccountState state) =>
        state.ActiveShow?.TemplateSet?.Roles.Values
            .Where(role => !role.Fallback && role.CacheRevision is not null)
            .Select(role => role.CacheRevision!)
            .ToHashSet(StringComparer.Ordinal) ?? new HashSet<string>(StringComparer.Ordinal);

    public static async Task<ISet<string>> AllAsync(
        HelperAccountStateStore states, JobStore jobs, CancellationToken cancellationToken = default)
    {
        var state = await states.LoadAsync(cancellationToken);
        var pins = ActiveShow(state).ToHashSet(StringComparer.Ordinal);
        // A revision pinned by both the show and queued jobs appears once in the ordinal set.
        pins.UnionWith(await jobs.PinnedTemplateRevisionsAsync(cancellationToken));
        return pins;
    }
}
