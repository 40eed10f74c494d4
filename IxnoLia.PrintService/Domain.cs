/*
 * Defines immutable snapshots of a label template, a printer, a rendered artifact and a spool
 * outcome, plus an adapter that plays four pipeline roles with repeatable results. It resolves a
 * template from an event, renders it to bytes, resolves one fixed printer that validation returns
 * unchanged, and counts each submission. Setting FailRender makes rendering throw.
 */
using System.Security.Cryptography;
using System.Text;
namespace IxnoLia.PrintService;
public sealed record TemplateSnapshot(string Id, string Version, string Checksum, decimal WidthMm = 50m, decimal HeightMm = 30m, int Dpi = 203, bool Landscape = false, string? Role = null, string? Name = null, string? SelectionVersion = null, string? ContentHash = null, string? CacheRevision = null, bool? Fallback = null, string? DegradedReason = null);
public sealed record PrinterSnapshot(string Id, string QueueName, string? DriverName = null, string? PortName = null);
public sealed record RenderArtifact(byte[] Bytes, string Format, string Checksum, int WidthPixels = 0, int HeightPixels = 0, int Dpi = 0, decimal WidthMm = 0, decimal HeightMm = 0, bool Landscape = false);
public sealed record SpoolResult(bool Accepted, string? WindowsJobId, string? Acknowledgement, bool KnownNonAcceptance = false);
public sealed class DeterministicDevelopmentAdapter : ITemplateResolver, ILabelRenderer, IPrinterResolver, IPrintSpooler
{
    public bool FailRender { get; init; }
    public int SubmissionCount { get; private set; }
    /// <summary>
    /// The template id is "dev-" plus the event type, so each event type gets its own id while
    /// version, checksum and the 50 by 30 mm, 203 dpi size stay the same.
    /// </summary>
    public ValueTask<TemplateSnapshot> ResolveAsync(CanonicalEvent value, CancellationToken cancellationToken) => ValueTask.FromResult(new TemplateSnapshot("dev-" + value.EventType, "1", "dev-template-checksum-v1", 50m, 30m, 203));
    public ValueTask<PrinterSnapshot> ResolveAsync(CancellationToken cancellationToken) => ValueTask.FromResult(new PrinterSnapshot("development-printer", "IxnoLia Development Sink"));
    public ValueTask<PrinterSnapshot> ValidateAsync(PrinterSnapshot snapshot, CancellationToken cancellationToken) => ValueTask.FromResult(snapshot);
    public void Invalidate()
    {
    }
    public ValueTask<RenderArtifact> RenderAsync(CanonicalEvent value, TemplateSnapshot template, CancellationToken cancellationToken)
    {
        // This check runs first, so a forced failure produces no artifact.
        if (FailRender) throw new InvalidOperationException("deterministic_render_failure");
        // The payload joins event id, template id and item title with '|', e.g. "E1|dev-Pick|Mug".
        var bytes = Encoding.UTF8.GetBytes($"{value.EventId}|{template.Id}|{value.ItemTitle}");
        // The checksum is the lowercase hex SHA-256 of those bytes, so identical inputs always
        // give identical checksums.
        return ValueTask.FromResult(new RenderArtifact(bytes, "development/octet-stream", Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), PhysicalSize.Pixels(template.WidthMm, template.Dpi), PhysicalSize.Pixels(template.HeightMm, template.Dpi), template.Dpi, template.WidthMm, template.HeightMm, template.Landscape));
    }
    public ValueTask<SpoolResult> SubmitAsync(RenderArtifact artifact, PrinterSnapshot printer, string jobId, CancellationToken cancellationToken)
    {
        // The counter is raised before the job id is built, so the first submission returns
        // "fake-1".
        SubmissionCount++;
        return ValueTask.FromResult(new SpoolResult(true, $"fake-{SubmissionCount}", "development_sink_accepted"));
    }
}
