using System.Text.Json;

namespace IxnoLia.PrintService;

/// <summary>
/// One operator-visible explanation for a template resolution decision.
/// </summary>
public sealed record TemplateResolutionDiagnostic(
    string IncomingEventType,
    string? GiveawayRole,
    string? ResolvedAssignmentKey,
    string AssignedTemplateId,
    string AssignedTemplateName,
    bool ExactAssignmentFound,
    bool FallbackUsed,
    string? FallbackReason);
