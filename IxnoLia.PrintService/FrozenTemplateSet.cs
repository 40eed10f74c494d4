/*
 * Records describe a frozen template selection, holding each role's chosen template, hash, size
 * and fallback state. From reduces a frozen set to a status that keeps only template names and
 * fallback flags, in LiveTemplateContract.Roles order.
 */
using System.Text.Json;
using System.Linq;

namespace IxnoLia.PrintService;

public sealed record FrozenTemplateRole(string Role, string TemplateId, string TemplateName, string ContentHash, string CacheRevision, bool Fallback, decimal WidthMm, decimal HeightMm, int Dpi, string? FallbackReason = null);
public sealed record FrozenTemplateSet(string SelectionVersion, DateTimeOffset FrozenAt, IReadOnlyDictionary<string, FrozenTemplateRole> Roles);
public sealed record FrozenTemplateRoleSafeStatus(string Role, string TemplateName, bool Fallback);
public sealed record FrozenTemplateSetSafeStatus(string SelectionVersion, DateTimeOffset FrozenAt, IReadOnlyList<FrozenTemplateRoleSafeStatus> Roles)
{
    /// <summary>
    /// A null set gives null. Roles outside the contract are dropped. The dictionary indexer throws
    /// KeyNotFoundException if any contract role is missing from Roles.
    /// </summary>
    public static FrozenTemplateSetSafeStatus? From(FrozenTemplateSet? value) => value is null ? null : new(value.SelectionVersion, value.FrozenAt, LiveTemplateContract.Roles.Select(role => value.Roles[role]).Select(item => new FrozenTemplateRoleSafeStatus(item.Role, item.TemplateName, item.Fallback)).ToArray());
}
public sealed class ShowTemplateException(string code, Exception? inner = null) : Exception(code, inner) { public string Code { get; } = code; }
public sealed record EventRoutingMetadata(string ShowSessionId, string EventRole);
