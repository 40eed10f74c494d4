/*
 * Converts the helper service's JSON status response into an immutable tray status record.
 * FromProtocol first checks the envelope: "ok" must be true, "type" must be "status_result", and
 * "payload" must be an object. If any check fails, it returns an offline status. It then reads the
 * nested runtime, authorization, readiness, templateSync and helperUpdate objects through lenient
 * accessors that yield null, false or default for missing or mistyped properties. Readiness flags
 * win when a readiness object is present; otherwise equivalents are derived from runtime and
 * authorization fields.
 */
using System.Globalization;
using System.Text.Json;

namespace IxnoLia.PrintService;

/// <summary>
/// The defaults describe a status with no sync or update data, and HelperReachable and
/// HelperAuthorized default to true while every readiness flag defaults to false.
/// </summary>
public sealed record HelperTrayStatus(
    HelperTrayState State,
    string Version,
    string Account,
    string Printer,
    string Template,
    bool ActiveProtectedShow,
    bool LivePrintingEnabled,
    string SafeReason,
    string LabelSyncState = "not_synced",
    DateTimeOffset? LabelLastCheckedAt = null,
    DateTimeOffset? LabelLastSuccessfulSyncAt = null,
    string HelperUpdateState = "unknown",
    string? HelperUpdateVersion = null,
    string? HelperUpdateErrorCode = null,
    string? LabelSyncErrorCode = null,
    string? LabelSyncFailedRole = null,
    string? LabelSyncFailedTemplateId = null,
    string? LabelSyncFailedTemplateName = null,
    string? LabelSyncValidationCode = null,
    bool LabelSyncPreviousCacheRetained = false,
    bool HelperReachable = true,
    bool HelperAuthorized = true,
    bool AccountSignedIn = false,
    bool EntitlementValid = false,
    bool PrinterConfigured = false,
    bool PrinterAvailable = false,
    bool TemplateConfigured = false,
    bool ReadyForLiveEvents = false)
{
    public string StateLabel => State.ToString();
    /// <summary>
    /// Compares against the exact reason code, so this is true only when the reason chosen was
    /// "pairing_required", and false when SafeReason is null for a ready status.
    /// </summary>
    public bool PairingRequired => SafeReason == "pairing_required";

    /// <summary>
    /// Produces an unreachable, unauthorized status with live printing off; FromProtocol passes
    /// "status_response_invalid" when the envelope check fails.
    /// </summary>
    public static HelperTrayStatus Offline(string reason = "helper_unavailable") => new(
        HelperTrayState.Offline, "unknown", "Unavailable", null, null,
        false, false, reason,
        HelperReachable: false,
        HelperAuthorized: false);
}

public static class HelperTrayStatusModel
{
    /// <summary>
    /// Ordinal matching is case-sensitive. "authorized_offline" is absent, so it still yields a
    /// "Signed in" account label but never makes the helper ready when readiness has to be derived.
    /// </summary>
    private static readonly HashSet<string> HealthyAuthorizationStates = new(StringComparer.Ordinal)
    {
        "authorized",
        "show_protected",
    };

    public static HelperTrayStatus FromProtocol(JsonElement response)
    {
        if (!Boolean(response, "ok") ||
            String(response, "type") != "status_result" ||
            !response.TryGetProperty("payload", out var payload) ||
            payload.ValueKind != JsonValueKind.Object)
        {
            return HelperTrayStatus.Offline("status_response_invalid");
        }

        var version = String(payload, "serviceVersion") ?? "unknown";
        var printerName = String(payload, "configuredPrinter");
        var templateId = String(payload, "configuredTemplate");
        // When the catalog lookup returns null for an unknown id, the raw id is shown instead of a
        // display name.
        var template = templateId is null
            ? null
            : SystemTemplateCatalog.Find(templateId)?.DisplayName ?? templateId;
        var runtime = Object(payload, "runtime");
        var authorization = Object(payload, "authorization");
        var readiness = Object(payload, "readiness");
        // A missing or non-object readiness comes back from Object as a default element of kind
        // Undefined, and that switches every derived flag below to its fallback source.
        var hasReadiness = readiness.ValueKind == JsonValueKind.Object;
        var templateSync = Object(payload, "templateSync");
        var helperUpdate = Object(payload, "helperUpdate");
        // Any missing or unrecognised sync state becomes "not_synced", and "not_modified" is
        // reported as "synced".
        var templateSyncState = String(templateSync, "templateSyncState") switch
        {
            "syncing" => "syncing",
            "updated" => "updated",
            "synced" or "not_modified" => "synced",
            "failed" => "failed",
            _ => "not_synced",
        };
        var printerExists = Boolean(runtime, "printerExists");
        var liveEventsAllowed = Boolean(runtime, "allowLiveEvents");
        var paired = Boolean(authorization, "paired");
        // A missing state counts as "pairing_required", which is not a healthy state.
        var authorizationState = String(authorization, "state") ?? "pairing_required";
        var protectedActive = Boolean(authorization, "activeProtectedShow");
        var entitlement = String(authorization, "entitlementState");
        var entitlementValid = hasReadiness
            ? Boolean(readiness, "entitlementValid")
            : entitlement is not null && HelperAccountContract.AllowedStates.Contains(entitlement);
        var accountId = String(authorization, "accountId");
        var accountSignedIn = hasReadiness ? Boolean(readiness, "accountSignedIn") : paired;
        // For example, paired with state "authorized" and accountId "a1" gives "Signed in — a1";
        // paired with "revoked" gives "Signed in — attention required"; unpaired gives "Signed
        // out".
        var account = paired && (HealthyAuthorizationStates.Contains(authorizationState) ||
                                 authorizationState == "authorized_offline")
            ? $"Signed in{(accountId is null ? "" : $" — {accountId}")}"
            : paired
                ? "Signed in — attention required"
            : "Signed out";
        var ready = hasReadiness
            ? Boolean(readiness, "readyForLiveEvents")
            : printerExists && liveEventsAllowed &&
              HealthyAuthorizationStates.Contains(authorizationState);
        var state = ready ? HelperTrayState.Ready : HelperTrayState.NeedsAttention;
        // The first failing check, in this order, supplies the reason. For example, a signed-in
        // account with state "authorized" and no printer, with no printerError, gives
        // "printer_unavailable". "entitlement_denied" is only reported when readiness is present.
        // If readiness says not ready but every later check passes, the result is
        // "attention_required".
        var safeReason = ready ? null :
            !accountSignedIn ? "pairing_required" :
            entitlementValid is false && hasReadiness ? "entitlement_denied" :
            authorizationState == "authorized_offline" ? "backend_unavailable" :
            !HealthyAuthorizationStates.Contains(authorizationState) ? authorizationState :
            !printerExists ? String(runtime, "printerError") ?? "printer_unavailable" :
            !liveEventsAllowed ? "live_printing_disabled" :
            "attention_required";

        return new HelperTrayStatus(
            State: state,
            Version: version,
            Account: account,
            Printer: printerName,
            Template: template,
            ActiveProtectedShow: protectedActive,
            LivePrintingEnabled: liveEventsAllowed,
            SafeReason: safeReason!,
            LabelSyncState: templateSyncState,
            LabelLastCheckedAt: Timestamp(templateSync, "lastCheckedAt"),
            LabelLastSuccessfulSyncAt: Timestamp(templateSync, "lastSuccessfulSyncAt"),
            HelperUpdateState: String(helperUpdate, "verificationState") ?? "unknown",
            HelperUpdateVersion: String(helperUpdate, "availableVersion"),
            HelperUpdateErrorCode: String(helperUpdate, "lastUpdateErrorCode"),
            LabelSyncErrorCode: String(templateSync, "lastSyncErrorCode"),
            LabelSyncFailedRole: String(templateSync, "failedRole"),
            LabelSyncFailedTemplateId: String(templateSync, "failedTemplateId"),
            LabelSyncFailedTemplateName: String(templateSync, "failedTemplateName"),
            LabelSyncValidationCode: String(templateSync, "validationCode"),
            LabelSyncPreviousCacheRetained: Boolean(templateSync, "previousCacheRetained"),
            HelperReachable: !hasReadiness || Boolean(readiness, "helperReachable"),
            HelperAuthorized: hasReadiness ? Boolean(readiness, "helperAuthorized")
                : Boolean(runtime, "capabilityInitialized"),
            AccountSignedIn: accountSignedIn,
            EntitlementValid: entitlementValid,
            PrinterConfigured: hasReadiness ? Boolean(readiness, "printerConfigured")
                : printerName is not null,
            PrinterAvailable: hasReadiness ? Boolean(readiness, "printerAvailable") : printerExists,
            TemplateConfigured: hasReadiness ? Boolean(readiness, "templateConfigured")
                : templateId is not null,
            ReadyForLiveEvents: ready);
    }

    /// <summary>
    /// Each accessor first checks that the parent is an object, so lookups chained off a missing
    /// parent return null or false instead of throwing.
    /// </summary>
    private static JsonElement Object(JsonElement parent, string name) =>
        parent.ValueKind == JsonValueKind.Object &&
        parent.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.Object
            ? value
            : default;

    private static string? String(JsonElement parent, string name) =>
        parent.ValueKind == JsonValueKind.Object &&
        parent.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Only string values are parsed; RoundtripKind keeps the offset written in the text, and
    /// unparsable strings give null.
    /// </summary>
    private static DateTimeOffset? Timestamp(JsonElement parent, string name) =>
        parent.ValueKind == JsonValueKind.Object &&
        parent.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String &&
        DateTimeOffset.TryParse(value.GetString(), CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var date)
            ? date
            : null;

    /// <summary>
    /// Only a JSON true counts; the string "true", the number 1 or a missing property all give
    /// false.
    /// </summary>
    private static bool Boolean(JsonElement parent, string name) =>
        parent.ValueKind == JsonValueKind.Object &&
        parent.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.True;
}
