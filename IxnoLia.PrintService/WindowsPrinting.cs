/*
 * Lists installed print queues, skipping known software writers, and gives each a stable id hashed
 * from its name. It checks that a queue is still installed before a job and prints a rendered
 * label image as one page of the label's size. Queue queries in the provider and printing in the
 * spooler share one lock.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Security.Cryptography;
using System.Text;

namespace IxnoLia.PrintService;

/// <summary>Printer queues as System.Drawing.Printing reports them: the Windows spooler, or CUPS under Mono.</summary>
public sealed class WinSpoolPrinterProvider : IWindowsPrinterProvider
{
    /// <summary>
    /// Matched as case-insensitive prefixes, so any queue name starting with one of these is
    /// rejected.
    /// </summary>
    private static readonly string[] DocumentWriters = { "Microsoft Print to PDF", "Microsoft XPS Document Writer", "Fax", "OneNote" };

    /// <summary>Mono's CUPS printing services are not thread-safe; every printer query and print holds this.</summary>
    internal static readonly object Gate = new();

    public PrinterDiscovery Discover()
    {
        lock (Gate) return DiscoverLocked();
    }

    public PrinterProbe Probe(string queueName)
    {
        lock (Gate) return ProbeLocked(queueName);
    }

    private PrinterDiscovery DiscoverLocked()
    {
        var accepted = new List<PrinterProbe>();
        var rejected = new List<PrinterRejection>();
        foreach (string queueName in PrinterSettings.InstalledPrinters)
        {
            if (DocumentWriters.Any(name => queueName.StartsWith(name, StringComparison.OrdinalIgnoreCase)))
                rejected.Add(new(queueName, "document_writer"));
            else
                accepted.Add(ProbeLocked(queueName));
        }
        return new(accepted, rejected);
    }

    private static PrinterProbe ProbeLocked(string queueName)
    {
        var settings = new PrinterSettings { PrinterName = queueName };
        // Exact, case-sensitive match; a missing queue throws, which HelperPrinterHealth turns
        // into printer_unavailable.
        if (!PrinterSettings.InstalledPrinters.Cast<string>().Contains(queueName, StringComparer.Ordinal))
            throw new InvalidPrinterException(settings);
        // First 32 hex digits (128 bits) of the SHA-256 of the UTF-8 name: the same name always
        // gives the same id, and a renamed queue gets a new one.
        var stableId = "queue:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(queueName))).ToLowerInvariant()[..32];
        return new(queueName, stableId, null, null, !settings.IsValid);
    }
}

public sealed record PrinterHealthResult(bool Ok, string? Reason);

public static class HelperPrinterHealth
{
    public static PrinterHealthResult Probe(LocalPrintConfiguration? printer, IWindowsPrinterProvider provider)
    {
        // With no printer there is no reason code; Unavailable maps to printer_offline, and any
        // exception from the probe maps to printer_unavailable.
        if (printer is null) return new(false, null);
        try { return provider.Probe(printer.QueueName).Unavailable ? new(false, "printer_offline") : new(true, null); }
        catch (Exception) { return new(false, "printer_unavailable"); }
    }
}

/// <summary>The configured queue; checked against the installed queues before each submission.</summary>
public sealed class WindowsPrinterResolver(LocalPrintConfiguration configuration, IWindowsPrinterProvider provider) : IPrinterResolver
{
    public ValueTask<PrinterSnapshot> ResolveAsync(CancellationToken cancellationToken) =>
        ValueTask.FromResult(new PrinterSnapshot(configuration.StableId, configuration.QueueName, configuration.DriverName, configuration.PortName));

    public ValueTask<PrinterSnapshot> ValidateAsync(PrinterSnapshot snapshot, CancellationToken cancellationToken)
    {
        // Probes the snapshot's queue name, not the configured one, and throws with the reason
        // code as the message when the queue is unhealthy.
        var health = HelperPrinterHealth.Probe(configuration with { QueueName = snapshot.QueueName }, provider);
        if (!health.Ok) throw new InvalidOperationException(health.Reason);
        return ValueTask.FromResult(snapshot);
    }

    public void Invalidate()
    {
    }
}

/// <summary>Sends the rendered 1-bit label to the queue at its physical size.</summary>
public sealed class WindowsPrintSpooler : IPrintSpooler
{
    public ValueTask<SpoolResult> SubmitAsync(RenderArtifact artifact, PrinterSnapshot printer, string jobId, CancellationToken cancellationToken)
    {
        // Runs synchronously inside the lock, so a print never overlaps a queue query; the
        // returned task is already complete.
        lock (WinSpoolPrinterProvider.Gate) return Submit(artifact, printer, jobId, cancellationToken);
    }

    private static ValueTask<SpoolResult> Submit(RenderArtifact artifact, PrinterSnapshot printer, string jobId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var stream = new MemoryStream(artifact.Bytes, writable: false);
        using var image = Image.FromStream(stream);
        using var document = new PrintDocument { DocumentName = "IxnoLia label " + jobId, PrintController = new StandardPrintController() };
        document.PrinterSettings.PrinterName = printer.QueueName;
        if (!document.PrinterSettings.IsValid)
            return ValueTask.FromResult(new SpoolResult(false, null, "printer_unavailable", KnownNonAcceptance: true));
        // Millimetres to hundredths of an inch, the default unit of PaperSize and of the page
        // Graphics: 50.8 mm gives 200.
        var width = (float)(artifact.WidthMm / 25.4m * 100m);
        var height = (float)(artifact.HeightMm / 25.4m * 100m);
        // Landscape paper is declared with its sides swapped, together with Landscape set below;
        // rounding up keeps the page from being smaller than the label.
        var paper = artifact.Landscape
            ? new PaperSize("IxnoLia label", (int)Math.Ceiling(height), (int)Math.Ceiling(width))
            : new PaperSize("IxnoLia label", (int)Math.Ceiling(width), (int)Math.Ceiling(height));
        document.DefaultPageSettings.PaperSize = paper;
        document.DefaultPageSettings.Landscape = artifact.Landscape;
        document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        document.PrintPage += (_, page) =>
        {
            // Nearest-neighbour sampling with a half-pixel offset keeps 1-bit pixels sharp rather
            // than blended.
            page.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            page.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
            // Drawing starts at the printable area, so shifting back by the hard margins puts the
            // image at the paper's corner.
            page.Graphics.TranslateTransform(-page.PageSettings.HardMarginX, -page.PageSettings.HardMarginY);
            page.Graphics.DrawImage(image, new RectangleF(0, 0, width, height));
            page.HasMorePages = false;
        };
        try
        {
            document.Print();
        }
        catch (InvalidPrinterException)
        {
            // An invalid queue at print time counts as known non-acceptance, like the IsValid
            // check above; other exceptions propagate.
            return ValueTask.FromResult(new SpoolResult(false, null, "printer_unavailable", KnownNonAcceptance: true));
        }
        return ValueTask.FromResult(new SpoolResult(true, null, "spooler_accepted"));
    }
}
