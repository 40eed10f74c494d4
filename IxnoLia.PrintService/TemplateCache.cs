/*
 * Immutable records for a template cache: per-role entries, a manifest of one account's synced
 * selection, and a current state that adds a revision path, degraded and attention flags and
 * optional stock size.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace IxnoLia.PrintService;

/// <summary>
/// Omitted trailing members leave an entry not retained and without a compiled plan path.
/// </summary>
public sealed record TemplateRoleCacheEntry(
    string Role,
    string SelectionState,
    string? TemplateId,
    string? TemplateName,
    int? TemplateSchemaVersion,
    string? ContentHash,
    DateTimeOffset? UpdatedAt,
    string? DefinitionPath,
    IReadOnlyList<string> AssetHashes,
    bool Fallback,
    string? FallbackTemplateId,
    string? ValidationCode,
    bool Retained = false,
    string? CompiledPlanPath = null);

/// <summary>
/// Record equality compares Roles by reference, not by list contents.
/// </summary>
public sealed record TemplateCacheManifest(
    int SchemaVersion,
    string AccountId,
    string SelectionVersion,
    DateTimeOffset GeneratedAt,
    DateTimeOffset SyncedAt,
    string? ValidationVersion,
    IReadOnlyList<TemplateRoleCacheEntry> Roles);

/// <summary>
/// Stock size and validation version default to null when omitted.
/// </summary>
public sealed record TemplateCacheCurrent(
    int SchemaVersion,
    string AccountId,
    string SelectionVersion,
    DateTimeOffset SyncedAt,
    string RevisionPath,
    IReadOnlyList<TemplateRoleCacheEntry> Roles,
    bool Degraded,
    bool Attention,
    decimal? StockWidthMm = null,
    decimal? StockHeightMm = null,
    string? TemplateCacheValidationVersion = null);
