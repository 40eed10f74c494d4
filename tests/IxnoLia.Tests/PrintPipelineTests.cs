/*
 * Drives the print pipeline end to end against a temporary job store, which a test may reopen, and
 * a local test printer. It covers live-event gating, idempotent ingestion, system template
 * rendering to 1-bit BMPs, stock mismatch refusal, restart recovery and bounded render retries,
 * plus validation of raw event JSON. Ingestion returns at once and the rest runs in the
 * background, so tests poll the store through JobAsync and UntilAsync until a job reaches the
 * state they expect. Sale gives every call a fresh event id, so events and jobs never collide
 * between tests or within one.
 */
using System.Drawing;
using System.Text.Json;
using IxnoLia.PrintService;
using Xunit;

namespace IxnoLia.Tests;

public sealed class PrintPipelineTests
{
    /// <summary>
    /// A 2 x 1 inch label at 203 dpi: 50.8 mm and 25.4 mm are exactly 2 and 1 inches, so it renders
    /// at 406 x 203 pixels.
    /// </summary>
    private static readonly PrintGeometry TwoByOne = new(50.8m, 25.4m, 203, false);

    [Fact]
    public async Task LiveSaleIsPrintedOnceAndRepeatsAreAnsweredNotPrinted()
    {
        // Every path, including the database and template cache, lives under this test's own data
        // directory, so the slot and the store share one root.
        var data = TestSupport.DataDirectory();
        var store = await StoreAsync(Path.Combine(data, "print-service.db"));
        var printer = new LocalPrintConfiguration("IxnoLia_Test", "queue-test", null, null, TwoByOne);
        var resolver = new SystemTemplateResolver(TwoByOne, "system-basic-2x1-v1");
        var renderer = new WindowsLabelRenderer();
        var slot = new ShowTemplateRuntimeSlot();
        // The runtime reads the printer geometry through a callback, so it follows TwoByOne rather
        // than holding its own copy.
        slot.Replace(new ShowTemplateRuntime(new TemplateCacheStore(data), new HelperAccountStateStore(Path.Combine(data, "helper-account-state.json")),
            resolver, renderer, () => (TwoByOne.WidthMm, TwoByOne.HeightMm, TwoByOne.Dpi)));
        // Every pipeline built here shares one store, resolver, renderer and slot, and only
        // allowLiveEvents differs, so the gate below is the one variable tested.
        PrintPipeline Pipeline(bool live) => new(store, resolver, renderer, new WindowsPrinterResolver(printer, new WinSpoolPrinterProvider()),
            new WindowsPrintSpooler(), modeLabel: "physical", allowLiveEvents: live, templateRuntimeSlot: slot);
        var routing = new EventRoutingMetadata("session-1", "auction");
        var sale = Sale();

        // With live events off, the pipeline refuses the sale with a code. The same sale is then
        // accepted as a first submission by the second pipeline.
        Assert.Equal("live_printing_disabled", (await Pipeline(false).IngestAsync(sale, "live", routing, CancellationToken.None)).Code);
        var pipeline = Pipeline(true);
        var first = await pipeline.IngestAsync(sale, "live", routing, CancellationToken.None);
        Assert.Equal(("accepted", "queued"), (first.Code, first.State));
        var job = await JobAsync(store, first.JobId!, "submitted");
        // The template role comes from the routing metadata ("auction"), and 406 x 203 is TwoByOne
        // at 203 dpi. One attempt shows the first render and submission succeeded without retry.
        Assert.Equal((1, 406, 203, "auction"), (job.AttemptCount, job.RenderWidthPixels, job.RenderHeightPixels, job.TemplateSnapshot!.Role));

        // Only DetectedAt changes, so the same sale seen later must match the stored event and
        // return the original job rather than create one.
        var seenLater = sale with { DetectedAt = DateTimeOffset.UtcNow.AddMinutes(1).ToString("O") };
        var again = await pipeline.IngestAsync(seenLater, "live", routing, CancellationToken.None);
        Assert.Equal((true, "already_received", first.JobId), (again.Ok, again.Code, again.JobId));
        // Same event id with a different price is a conflicting duplicate, refused rather than
        // printed.
        var conflict = await pipeline.IngestAsync(sale with { Price = 25m }, "live", routing, CancellationToken.None);
        Assert.Equal((false, "event_conflict"), (conflict.Ok, conflict.Code));
        // After three ingests only one job exists and it was never reattempted, so neither repeat
        // reached the printer.
        Assert.Equal(1, await store.CountAsync());
        Assert.Equal(1, (await store.FindByJobAsync(first.JobId!))!.AttemptCount);
    }

    /// <summary>
    /// Expected pixels are millimetres / 25.4 x dpi, rounded to the nearest pixel: 50 x 30 mm at
    /// 203 dpi gives 399.6 and 239.8, so 400 x 240, and 25 x 12.5 mm at 300 dpi gives 295.3 and
    /// 147.6, so 295 x 148.
    /// </summary>
    [Theory]
    [InlineData("system-basic-v1", 50, 30, 203, 400, 240)]
    [InlineData("system-basic-2x1-v1", 50.8, 25.4, 203, 406, 203)]
    [InlineData("system-small-slab-v1", 25, 12.5, 300, 295, 148)]
    [InlineData("system-flip-2x2-v1", 50.8, 50.8, 300, 600, 600)]
    public async Task EachSystemTemplateRendersAOneBitBitmapAtItsDpi(string templateId, double width, double height, int dpi, int widthPx, int heightPx)
    {
        var geometry = new PrintGeometry((decimal)width, (decimal)height, dpi, false);
        var sale = Sale();
        var template = await new SystemTemplateResolver(geometry, templateId).ResolveAsync(sale, CancellationToken.None);
        var artifact = await new WindowsLabelRenderer().RenderAsync(sale, template, CancellationToken.None);

        Assert.Equal(("image/bmp;depth=1", widthPx, heightPx), (artifact.Format, artifact.WidthPixels, artifact.HeightPixels));
        // Reads the BMP info header directly: the width is at byte 18, the height at byte 22 and
        // bits per pixel at byte 28, which must be 1.
        Assert.Equal((widthPx, heightPx, (short)1), (BitConverter.ToInt32(artifact.Bytes, 18), BitConverter.ToInt32(artifact.Bytes, 22), BitConverter.ToInt16(artifact.Bytes, 28)));
        using var bitmap = new Bitmap(new MemoryStream(artifact.Bytes));
        var ink = 0;
        for (var y = 0; y < bitmap.Height; y++)
            for (var x = 0; x < bitmap.Width; x++)
                if (bitmap.GetPixel(x, y).GetBrightness() < 0.5f) ink++;
        // At least 50 dark pixels proves something was drawn, and at most a quarter of the label
        // keeps a mostly black image from passing.
        Assert.InRange(ink, 50, widthPx * heightPx / 4);
    }

    [Fact]
    public async Task TheLegacyHeadingStopsBeforeTheBrandMark()
    {
        // No template id is given, so the resolver picks its default for 30 x 20 mm stock, which
        // is 240 pixels wide at 203 dpi (30 / 25.4 x 203 = 239.8).
        var template = await new SystemTemplateResolver(new PrintGeometry(30m, 20m, 203, false)).ResolveAsync(Sale(), CancellationToken.None);
        async Task<Bitmap> Render(CanonicalEvent sale) =>
            new(new MemoryStream((await new WindowsLabelRenderer().RenderAsync(sale, template, CancellationToken.None)).Bytes));
        // A giveaway with no number gives a short heading and a ten-digit event number a long one.
        // Identical pixels in the mark's square show the long heading is cut off before reaching
        // it.
        using var shortHeading = await Render(Sale() with { EventType = "giveaway", EventNumber = null });
        using var longHeading = await Render(Sale() with { EventNumber = 1234567890 });

        // The mark sits in the top-right corner: 2.5 mm margins, 5 mm square (20 and 40 pixels at 203 dpi).
        for (var y = 20; y < 60; y++)
            for (var x = 180; x < 220; x++)
                Assert.Equal(shortHeading.GetPixel(x, y), longHeading.GetPixel(x, y));
    }

    [Fact]
    public async Task ATemplateForOtherStockIsRefused()
    {
        var store = await StoreAsync(Path.Combine(TestSupport.DataDirectory(), "print-service.db"));
        var development = new DeterministicDevelopmentAdapter();
        // The printer geometry is 2 x 2 inches but the template is for 2 x 1 inch stock. The
        // refusal happens before anything is stored, so the job count stays zero.
        var result = await new PrintPipeline(store, new SystemTemplateResolver(new PrintGeometry(50.8m, 50.8m, 203, false), "system-basic-2x1-v1"),
            development, development, development, "physical", false, null).IngestAsync(SyntheticEvents.ByName("test-print"), "test", CancellationToken.None);

        Assert.Equal((false, "template_stock_mismatch"), (result.Ok, result.Code));
        Assert.Equal(0, await store.CountAsync());
    }

    [Fact]
    public async Task RestartRequeuesUnsubmittedJobsAndLeavesInterruptedSubmissionsUnknown()
    {
        var path = Path.Combine(TestSupport.DataDirectory(), "print-service.db");
        var before = await StoreAsync(path);
        var template = new TemplateSnapshot("dev-auction_sale", "1", "dev-template-checksum-v1");
        var printer = new PrinterSnapshot("development-printer", "IxnoLia Development Sink");
        // Two separate sales, since Sale makes a new event id each time, accepted directly into
        // the store without any pipeline running.
        var rendering = await before.AcceptAsync(Sale(), "live", template, printer, "unconfigured");
        var submitting = await before.AcceptAsync(Sale(), "live", template, printer, "unconfigured");
        // One job is left mid-render and the other is walked through to submitting, the two states
        // a crash could leave behind.
        await before.TransitionAsync(rendering.JobId!, "rendering");
        foreach (var state in new[] { "rendering", "ready_to_submit", "submitting" })
            await before.TransitionAsync(submitting.JobId!, state);

        // Opens a second store on the same file, as a restarted service would.
        var after = await StoreAsync(path);
        await after.RecoverAsync();
        var development = new DeterministicDevelopmentAdapter();
        // The pipeline is never called. The test expects construction alone to pick up the
        // requeued job and submit it.
        _ = new PrintPipeline(after, development, development, development, development, "unconfigured", true, null);

        // The job left in rendering is requeued and succeeds on its second attempt.
        Assert.Equal(2, (await JobAsync(after, rendering.JobId!, "submitted")).AttemptCount);
        var interrupted = (await after.FindByJobAsync(submitting.JobId!))!;
        // A job that was submitting may or may not have printed, so it is marked unknown rather
        // than resubmitted. That is why only one submission is counted.
        Assert.Equal(("unknown_submission", "service_restarted_during_submission"), (interrupted.Status, interrupted.LastError));
        Assert.Equal(1, development.SubmissionCount);
    }

    [Fact]
    public async Task RenderFailuresAreRetriedABoundedNumberOfTimes()
    {
        var store = await StoreAsync(Path.Combine(TestSupport.DataDirectory(), "print-service.db"));
        var failing = new DeterministicDevelopmentAdapter { FailRender = true };
        var result = await new PrintPipeline(store, failing, failing, failing, failing, "unconfigured", false, null)
            .IngestAsync(Sale(), "test", CancellationToken.None);

        // Every render fails, so the job ends permanently failed after three attempts and is never
        // handed to the spooler.
        var job = await JobAsync(store, result.JobId!, "permanent_failure");
        Assert.Equal((3, "deterministic_render_failure"), (job.AttemptCount, job.LastError));
        Assert.Equal(0, failing.SubmissionCount);
    }

    /// <summary>
    /// The price arrives as the string "2.50" and parses to 2.5m. Fields not passed to the expected
    /// CanonicalEvent must come out at their defaults for the equality to hold.
    /// </summary>
    [Theory]
    [InlineData("{\"eventId\":\"e1\",\"source\":\"whatnot\",\"eventType\":\"giveaway\",\"price\":\"2.50\",\"showSessionId\":\"s\",\"eventRole\":\"buyers_giveaway\"}", null)]
    [InlineData("{\"source\":\"whatnot\",\"eventType\":\"auction_sale\"}", "event_id_invalid")]
    [InlineData("{\"eventId\":\"e1\",\"source\":\"ebay\",\"eventType\":\"auction_sale\"}", "event_source_unsupported")]
    [InlineData("{\"eventId\":\"e1\",\"source\":\"whatnot\",\"eventType\":\"refund\"}", "event_type_unsupported")]
    [InlineData("{\"eventId\":\"e1\",\"source\":\"whatnot\",\"eventType\":\"auction_sale\",\"price\":\"lots\"}", "event_payload_invalid")]
    public void ExtensionEventsAreValidatedWithSafeCodes(string json, string? code)
    {
        using var document = JsonDocument.Parse(json);
        if (code is null)
            Assert.Equal(new CanonicalEvent("e1", "whatnot", "giveaway", Price: 2.5m), EventValidation.Parse(document.RootElement));
        else
            Assert.Equal(code, Assert.Throws<InvalidDataException>(() => EventValidation.Parse(document.RootElement)).Message);
    }

    /// <summary>
    /// A fresh GUID-based event id per call keeps each sale distinct. The remaining positional
    /// values are show, event number 7, title, buyer, price 20, currency, quantity 1 and detection
    /// time.
    /// </summary>
    private static CanonicalEvent Sale() => new("sale-" + Guid.NewGuid().ToString("N"), "whatnot", "auction_sale", "show-1", 7,
        "Rare card", "alice", 20m, "USD", 1, DateTimeOffset.UtcNow.ToString("O"));

    private static async Task<JobStore> StoreAsync(string path)
    {
        // InitializeAsync must run before the store is used.
        var store = new JobStore(path);
        await store.InitializeAsync();
        return store;
    }

    private static async Task<JobRecord> JobAsync(JobStore store, string jobId, string state)
    {
        JobRecord? job = null;
        // Polls until the job reaches the wanted state, keeping the last record read so its other
        // fields can be checked.
        await UntilAsync(async () => (job = await store.FindByJobAsync(jobId))!.Status == state);
        return job!;
    }

    private static async Task UntilAsync(Func<Task<bool>> condition)
    {
        // 150 polls of 100 ms give a condition about 15 seconds before the test fails.
        for (var attempt = 0; attempt < 150; attempt++)
        {
            if (await condition()) return;
            await Task.Delay(100);
        }
        Assert.Fail("condition_not_reached");
    }
}
