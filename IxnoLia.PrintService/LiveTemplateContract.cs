using System.Text.Json;

namespace IxnoLia.PrintService;

/// <summary>The three role templates a seller selects and the designer event type each must declare.</summary>
public static class LiveTemplateContract
{
    /// <summary>
    /// Both the selection's schema version and the definition's "version" must equal this value
    /// exactly.
    /// </summary>
    public const int RequiredSchemaVersion = 8;

    public static IReadOnlyList<string> Roles { get; } = new[] { "auction", "followers_giveaway", "buyers_giveaway" };

    /// <summary>
    /// Keys are compared ordinally, so role names are case-sensitive. A role missing here fails as
    /// invalid_template_role.
    /// </summary>
    public static IReadOnlyDictionary<string, string> RoleEventTypes { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["auction"] = "auction_sale",
        ["followers_giveaway"] = "follower_giveaway",
        ["buyers_giveaway"] = "buyer_giveaway",
    };
}

/// <summary>One embedded image of a synced template, as listed in its asset manifest.</summary>
public sealed record LiveTemplateAsset(string ElementId, string ContentHash, string MimeType, int WidthPx, int HeightPx);

public interface ILiveTemplateSyncClient
{
    /// <summary>
    /// Passing the last selection version lets the server answer not_modified instead of resending
    /// every template.
    /// </summary>
    Task<LiveTemplateFetchResult> FetchAsync(string credential, string? selectionVersion, CancellationToken cancellationToken);
}

/// <summary>A schema-v8 definition compiled for rendering; cached as compiled-plan.json.</summary>
public sealed record CompiledTemplate(
    string Role,
    string TemplateId,
    decimal WidthMm,
    decimal HeightMm,
    IReadOnlyList<CompiledTemplateElement> Elements,
    int CompiledCacheVersion,
    int SourceSchemaVersion,
    string SourceContentHash,
    string SourceDefinitionHash);

/// <summary>
/// Code is exposed separately so callers can match on it without parsing Message.
/// </summary>
public sealed class TemplateCompilationException(string code) : Exception(code)
{
    public string Code { get; } = code;
}

/// <summary>Largest label the live-sale renderer accepts.</summary>
public static class LiveSaleLabelRenderer
{
    public const decimal MaximumLabelWidthMm = 300m;
    public const decimal MaximumLabelHeightMm = 300m;
}
