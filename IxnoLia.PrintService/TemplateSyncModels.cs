/*
 * Immutable record types that describe a template sync outcome and a status snapshot with per-role
 * entries.
 */
namespace IxnoLia.PrintService;

/// <summary>
/// Current and RetryAfter default to null when they are omitted.
/// </summary>
public sealed record TemplateSyncResult(
    bool Ok,
    string State,
    string Code,
    TemplateCacheCurrent? Current = null,
    TimeSpan? RetryAfter = null);

/// <summary>
/// Trailing optional members default to null, and PreviousCacheRetained defaults to false.
/// </summary>
public sealed record TemplateSyncSafeStatus(
    string TemplateSyncState,
    string? TemplateSelectionVersion,
    DateTimeOffset? TemplateLastSyncedAt,
    bool TemplateSyncAttention,
    IReadOnlyList<TemplateSyncRoleSafeStatus> TemplateRoles,
    string? Code,
    DateTimeOffset? RetryAt = null,
    DateTimeOffset? LastCheckedAt = null,
    DateTimeOffset? LastSuccessfulSyncAt = null,
    string? LastSyncErrorCode = null,
    string? FailedRole = null,
    string? FailedTemplateId = null,
    string? FailedTemplateName = null,
    string? ValidationCode = null,
    bool PreviousCacheRetained = false);

/// <summary>
/// ContentHash and ValidationCode are the only nullable members here.
/// </summary>
public sealed record TemplateSyncRoleSafeStatus(
    string Role,
    string TemplateId,
    string TemplateName,
    bool Fallback,
    string? ContentHash,
    string? ValidationCode,
    bool Retained);
