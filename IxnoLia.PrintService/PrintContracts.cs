/*
 * Shared types for the print path: the canonical sale event, one interface per pipeline stage,
 * printer discovery records, millimetre-to-pixel conversion and the runtime status the Helper
 * reports. PrintPipeline takes a template from ITemplateResolver or the show template runtime and
 * a printer from IPrinterResolver. It then renders through ILabelRenderer and hands the artifact
 * to IPrintSpooler, and WorkAsync deserializes queued job snapshots back into CanonicalEvent.
 */
namespace IxnoLia.PrintService;

/// <summary>One sale event as the extension reports it, in the Helper's canonical form.</summary>
public sealed record CanonicalEvent(
    string EventId,
    string Source,
    string EventType,
    string? ShowId = null,
    long? EventNumber = null,
    string? ItemTitle = null,
    string? BuyerUsername = null,
    decimal? Price = null,
    string? Currency = null,
    long? Quantity = null,
    string? DetectedAt = null);

public interface ITemplateResolver
{
    ValueTask<TemplateSnapshot> ResolveAsync(CanonicalEvent value, CancellationToken cancellationToken);
}

public interface ILabelRenderer
{
    ValueTask<RenderArtifact> RenderAsync(CanonicalEvent value, TemplateSnapshot template, CancellationToken cancellationToken);
}

public interface IPrinterResolver
{
    ValueTask<PrinterSnapshot> ResolveAsync(CancellationToken cancellationToken);
    /// <summary>
    /// PrintPipeline calls ValidateAsync with the job's stored snapshot just before submission, and
    /// calls Invalidate when that check throws.
    /// </summary>
    ValueTask<PrinterSnapshot> ValidateAsync(PrinterSnapshot snapshot, CancellationToken cancellationToken);
    void Invalidate();
}

public interface IPrintSpooler
{
    ValueTask<SpoolResult> SubmitAsync(RenderArtifact artifact, PrinterSnapshot printer, string jobId, CancellationToken cancellationToken);
}

public interface ILabelPlanAssetSource
{
    byte[] Read(string relativePath, string expectedHash);
}

public interface ILiveTemplateRouter
{
    ValueTask<TemplateSnapshot> ResolveAsync(CanonicalEvent value, EventRoutingMetadata metadata, CancellationToken cancellationToken);
    ValueTask<RenderArtifact> RenderAsync(CanonicalEvent value, TemplateSnapshot template, CancellationToken cancellationToken);
}

public interface IShowTemplateFreezer
{
    Task<FrozenTemplateSet> FreezeAsync(CancellationToken cancellationToken);
    Task ValidateAsync(FrozenTemplateSet value, CancellationToken cancellationToken);
}

/// <summary>Millimetres to device pixels at a printer resolution.</summary>
public static class PhysicalSize
{
    /// <summary>
    /// Example: 50 mm at 203 dpi is 50 × 203 / 25.4 ≈ 399.6, which rounds to 400; exact halves
    /// round away from zero rather than to even.
    /// </summary>
    public static int Pixels(decimal mm, int dpi) =>
        (int)Math.Round(mm * dpi / 25.4m, MidpointRounding.AwayFromZero);
}

/// <summary>A printer queue as Windows (or CUPS) reports it.</summary>
public sealed record PrinterProbe(string QueueName, string StableId, string? DriverName, string? PortName, bool Unavailable);
/// <summary>
/// A queue that discovery left out, together with the reason it was rejected.
/// </summary>
public sealed record PrinterRejection(string QueueName, string Reason);
public sealed record PrinterDiscovery(IReadOnlyList<PrinterProbe> Accepted, IReadOnlyList<PrinterRejection> Rejected);

public interface IWindowsPrinterProvider
{
    PrinterDiscovery Discover();
    PrinterProbe Probe(string queueName);
}

/// <summary>What the Helper reports about its own runtime in status.</summary>
public sealed record HelperRuntimeStatus(
    string Health,
    bool CapabilityInitialized,
    bool PrinterExists,
    string? PrinterError,
    string DataDirectory,
    string DatabasePath,
    string PipeName,
    bool AllowLiveEvents,
    decimal? LabelWidthMm,
    decimal? LabelHeightMm,
    int? Dpi,
    bool AutostartRegistered,
    bool NativeMessagingRegistered,
    string PipeState);
