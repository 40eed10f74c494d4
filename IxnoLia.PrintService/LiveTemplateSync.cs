/*
 * Holds the data from a live template sync: each role's template selection with its definition and
 * assets, the reply listing those selections for an account, and a fetch result that pairs a state
 * with either that reply or failure details. ParsedUpdatedAt accepts the raw timestamp only in
 * strict RFC 3339 form.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;
using IxnoLia.PrintService.Core.LiveTemplate;
using IxnoLia.PrintService.LabelCore;

namespace IxnoLia.PrintService;

public sealed partial record LiveTemplateSelection(
    string Role,
    string SelectionState,
    string TemplateId,
    [property: System.Text.Json.Serialization.JsonPropertyName("name")] string TemplateName,
    bool? IsSystem,
    [property: System.Text.Json.Serialization.JsonPropertyName("updatedAt")] string RawUpdatedAt,
    int? TemplateSchemaVersion,
    string ContentHash,
    JsonElement? Definition,
    IReadOnlyList<LiveTemplateAsset> Assets)
{
    /// <summary>
    /// Needs a 'T' separator, seconds, at most seven fraction digits and either Z or a ±hh:mm
    /// offset, so a value with no offset or with a space before the time fails.
    /// </summary>
    private static readonly Regex Rfc3339 =
        new(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d{1,7})?(?:Z|[+-]\d{2}:\d{2})$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Kept out of JSON so only RawUpdatedAt is written. It is worked out again on each read, and a
    /// null value, a failed pattern match or a failed parse all give null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public DateTimeOffset? ParsedUpdatedAt =>
        RawUpdatedAt is not null && Rfc3339.IsMatch(RawUpdatedAt) &&
        DateTimeOffset.TryParse(RawUpdatedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : null;
}

public sealed record LiveTemplateSyncResponse(
    int SchemaVersion,
    string AccountId,
    string SelectionVersion,
    DateTimeOffset GeneratedAt,
    IReadOnlyList<LiveTemplateSelection> Templates);

/// <summary>
/// Every field except State defaults to null, so a caller fills in only the ones that apply to that
/// outcome.
/// </summary>
public sealed record LiveTemplateFetchResult(
    string State,
    LiveTemplateSyncResponse? Response = null,
    string? Code = null,
    TimeSpan? RetryAfter = null,
    string? FailedRole = null,
    string? TemplateId = null,
    string? TemplateName = null,
    string? ValidationCode = null);
