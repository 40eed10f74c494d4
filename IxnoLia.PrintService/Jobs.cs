/*
 * Declares immutable records for print jobs: one holds a job's event data, status, attempt count,
 * template and printer details, render size and spooler outcome, and the other pairs a success
 * flag and code with optional job, event and state values.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace IxnoLia.PrintService;

/// <summary>
/// Parameters after Fingerprint have defaults, so PrintMode becomes "fake" and the snapshot, render
/// and spool values stay null when omitted.
/// </summary>
public sealed record JobRecord(
    string JobId,
    string EventId,
    string EventType,
    string? ShowId,
    long? EventNumber,
    string? ItemTitle,
    string? BuyerUsername,
    decimal? Price,
    string? Currency,
    long? Quantity,
    string ReceivedAt,
    string Status,
    int AttemptCount,
    string? LastError,
    string? TemplateId,
    string? TemplateVersion,
    string? TemplateChecksum,
    string PrinterId,
    string? PrinterQueue,
    string? Purpose,
    string EventSnapshot,
    string Fingerprint,
    string PrintMode = "fake",
    TemplateSnapshot? TemplateSnapshot = null,
    PrinterSnapshot? PrinterSnapshot = null,
    int? RenderWidthPixels = null,
    int? RenderHeightPixels = null,
    int? RenderDpi = null,
    string? RenderChecksum = null,
    string? WindowsJobId = null,
    string? SpoolSubmittedAt = null,
    string? SpoolAcknowledgement = null,
    string? LastSpoolError = null);

public sealed record IngestionResult(bool Ok, string Code, string? JobId, string? EventId, string? State, string? Error = null);
