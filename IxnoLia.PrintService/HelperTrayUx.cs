/*
 * Turns a HelperTrayStatus into tray text and action decisions for label sync and helper updates,
 * and declares the records for command results, printers and setup status. Label sync text is
 * picked by checking states in a fixed order: syncing, then failure (state or any error code),
 * then pending, then recent update or relative age. Update text maps the update state string, and
 * the install action appears only for "ready" with a known version.
 */
namespace IxnoLia.PrintService;

public static class HelperTrayLabelSyncUx
{
    /// <summary>
    /// Sync is allowed only when no sync is running, the tray is not Offline and no protected show
    /// is active.
    /// </summary>
    public static bool CanSync(HelperTrayStatus status, bool syncing = false)
        => !syncing && status.State != HelperTrayState.Offline && !status.ActiveProtectedShow;

    public static string StatusText(HelperTrayStatus status, DateTimeOffset now)
    {
        if (status.LabelSyncState == "syncing") return "Labels: Syncing…";
        // A non-null error code alone forces the failure text, whatever the state string says.
        if (status.LabelSyncState == "failed" || status.LabelSyncErrorCode is not null)
        {
            var role = status.LabelSyncFailedRole switch
            {
                "auction" => "Auction",
                "followers_giveaway" => "Followers Giveaway",
                "buyers_giveaway" => "Buyers Giveaway",
                _ => null,
            };
            // The validation code wins over the error code; role "auction" with code "E1" gives
            // "Labels: Sync failed — Auction: E1", while an unknown role drops the role part.
            var safeCode = status.LabelSyncValidationCode ?? status.LabelSyncErrorCode;
            var detail = role is not null && safeCode is not null
                ? " — " + role + ": " + safeCode
                : safeCode is not null ? " — " + safeCode : "";
            var retained = status.LabelSyncPreviousCacheRetained ? ". Previous synced labels retained." : "";
            return "Labels: Sync failed" + detail + retained;
        }
        if (status.LabelSyncState == "not_synced") return "Labels: Sync pending";
        // With no last-checked time, elapsed is zero, so the result is "Updated" or "Synced · just
        // now".
        var elapsed = status.LabelLastCheckedAt is { } lastChecked ? now - lastChecked : TimeSpan.Zero;
        // "updated" shows only within its first minute and then falls through to the age text.
        if (status.LabelSyncState == "updated" && elapsed < TimeSpan.FromMinutes(1)) return "Labels: Updated";
        return "Labels: Synced · " + Relative(elapsed);
    }

    private static string Relative(TimeSpan elapsed)
    {
        // A future check time gives negative elapsed, shown as "just now".
        if (elapsed < TimeSpan.Zero || elapsed < TimeSpan.FromMinutes(1)) return "just now";
        // Units truncate, so 90 minutes gives "1h ago" and 59.9 minutes gives "59m ago".
        if (elapsed < TimeSpan.FromHours(1)) return Math.Max(1, (int)elapsed.TotalMinutes) + "m ago";
        if (elapsed < TimeSpan.FromDays(1)) return Math.Max(1, (int)elapsed.TotalHours) + "h ago";
        return Math.Max(1, (int)elapsed.TotalDays) + "d ago";
    }
}

public static class HelperTrayUpdateUx
{
    public static string StatusText(HelperTrayStatus status)
        => status.HelperUpdateState switch
        {
            "checking" => "Checking for updates…",
            "downloading" => "Downloading update…",
            "ready" when status.HelperUpdateVersion is not null => "Helper update available: " + status.HelperUpdateVersion,
            "installing" => "Update ready",
            "failed" => "Update check failed",
            "current" => "Helper: Up to date",
            _ => "Helper: Update status pending",
        };

    public static bool ShowInstall(HelperTrayStatus status)
        => status.HelperUpdateState == "ready" && status.HelperUpdateVersion is not null;

    /// <summary>
    /// Only the caption changes during a show, because ShowInstall ignores ActiveProtectedShow.
    /// </summary>
    public static string InstallText(HelperTrayStatus status)
        => status.ActiveProtectedShow ? "Install after show" : "Install Update";
}

public sealed record HelperTrayCommandResult(bool Ok, string Code, string? JobId = null);
public sealed record HelperTrayPrinter(string Id, string Name, string Driver, string Port, string Availability);
public sealed record HelperTrayPrinterList(IReadOnlyList<HelperTrayPrinter> Printers, string Selected);
public sealed record HelperTraySetupStatus(
    string State,
    string? Reason,
    string? PrinterName,
    string? TemplateId,
    decimal? WidthMm,
    decimal? HeightMm,
    int? Dpi,
    bool Landscape,
    bool LogoConfigured,
    bool AllowLiveEvents,
    bool CapabilityReady,
    string? PendingTestJobId,
    string? PendingTestJobState,
    bool PrinterConfigured,
    bool PrinterAvailable,
    bool TemplateConfigured,
    bool ReadyForLiveEvents);
