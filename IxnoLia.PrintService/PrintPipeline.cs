/*
 * Turns an ingested event into a durable job, then works queued jobs one at a time through
 * rendering, a printer check and spool submission. IngestAsync validates the purpose, resolves a
 * template and a printer, and has the JobStore accept the job; a refusal is recorded in the store
 * instead. Construction and each successful ingest start a background drain that takes a per-store
 * semaphore, so every pipeline over the same JobStore shares one worker. Each job moves through
 * the states rendering, ready_to_submit and submitting; a failure requeues it after a growing
 * delay, ends it as permanent_failure or marks it unknown_submission.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace IxnoLia.PrintService;

/// <summary>
/// Accepts events as durable jobs and works the queue: render, check the printer, submit.
/// One worker per job store runs at a time, so pipelines that replace each other never work a job twice.
/// </summary>
public sealed class PrintPipeline
{
    /// <summary>
    /// Compared with the attempt number in RetryAsync: when attempt 3 fails, the job ends as
    /// permanent_failure.
    /// </summary>
    private const int MaximumAttempts = 3;
    /// <summary>
    /// Keyed weakly by store instance, so the semaphore lives as long as its JobStore and every
    /// pipeline built on that store finds the same one.
    /// </summary>
    private static readonly ConditionalWeakTable<JobStore, SemaphoreSlim> Workers = new();
    private readonly JobStore _store;
    private readonly ITemplateResolver _resolver;
    private readonly ILabelRenderer _renderer;
    private readonly IPrinterResolver _printerResolver;
    private readonly IPrintSpooler _spooler;
    private readonly string _modeLabel;
    private readonly bool _allowLiveEvents;
    private readonly ShowTemplateRuntimeSlot? _templateRuntimeSlot;

    public PrintPipeline(JobStore store, ITemplateResolver resolver, ILabelRenderer renderer, IPrinterResolver printerResolver,
        IPrintSpooler spooler, string modeLabel, bool allowLiveEvents, ShowTemplateRuntimeSlot? templateRuntimeSlot)
    {
        _store = store;
        _resolver = resolver;
        _renderer = renderer;
        _printerResolver = printerResolver;
        _spooler = spooler;
        _modeLabel = modeLabel;
        _allowLiveEvents = allowLiveEvents;
        _templateRuntimeSlot = templateRuntimeSlot;
        // Starts a drain at once, so jobs already queued for this mode do not wait for a new
        // ingest.
        Kick();
    }

    public Task<IngestionResult> IngestAsync(CanonicalEvent value, string purpose, CancellationToken cancellationToken) =>
        IngestAsync(value, purpose, null, cancellationToken);

    public async Task<IngestionResult> IngestAsync(CanonicalEvent value, string purpose, EventRoutingMetadata? routing, CancellationToken cancellationToken)
    {
        var result = await AcceptAsync(value, purpose, routing, cancellationToken);
        // Only accepted events wake the worker; a refusal records its code in the store and starts
        // nothing.
        if (result.Ok) Kick();
        else await _store.RecordRejectionAsync(result.Code, cancellationToken);
        return result;
    }

    private async Task<IngestionResult> AcceptAsync(CanonicalEvent value, string purpose, EventRoutingMetadata? routing, CancellationToken cancellationToken)
    {
        // Allowed purposes are test, live, or reprint: followed by at least one character;
        // "reprint:" alone is 8 characters and fails the length check.
        if (purpose is not ("test" or "live") && !(purpose.StartsWith("reprint:", StringComparison.Ordinal) && purpose.Length > 8))
            return Refused(value, "purpose_invalid");
        // Checked before any resolution, so a disabled live event triggers no template or printer
        // lookup.
        if (purpose == "live" && !_allowLiveEvents) return Refused(value, "live_printing_disabled");
        TemplateSnapshot template;
        PrinterSnapshot printer;
        try
        {
            // Only live events with a runtime slot go through the show templates with the routing
            // metadata; test and reprint events use the plain resolver.
            template = purpose == "live" && _templateRuntimeSlot is not null
                ? await _templateRuntimeSlot.ResolveAsync(value, routing!, cancellationToken)
                : await _resolver.ResolveAsync(value, cancellationToken);
            printer = await _printerResolver.ResolveAsync(cancellationToken);
        }
        catch (Exception exception) when (Code(exception) is { } code)
        {
            // Only exceptions that map to a code become refusals; any other exception propagates
            // out of IngestAsync without a recorded rejection.
            return Refused(value, code);
        }
        return await _store.AcceptAsync(value, purpose, template, printer, _modeLabel, cancellationToken);
    }

    private static IngestionResult Refused(CanonicalEvent value, string code) => new(false, code, null, value.EventId, null);

    /// <summary>
    /// Maps known failures to stable codes: an InvalidDataException carries its code in Message,
    /// and an ArgumentException on templateId becomes unknown_template. Null means the exception
    /// has no known code.
    /// </summary>
    private static string? Code(Exception exception) => exception switch
    {
        TemplateStockMismatchException mismatch => mismatch.Code,
        ShowTemplateException show => show.Code,
        TemplateCompilationException compilation => compilation.Code,
        InvalidDataException invalid => invalid.Message,
        ArgumentException { ParamName: "templateId" } => "unknown_template",
        _ => null
    };

    /// <summary>
    /// For worker failures, an InvalidOperationException's message is used when no code maps;
    /// otherwise the stage's fallback applies, such as render_failed.
    /// </summary>
    private static string Reason(Exception exception, string fallback) =>
        Code(exception) ?? (exception is InvalidOperationException ? exception.Message : fallback);

    /// <summary>
    /// Each call queues another drain; extra drains wait on the semaphore, then find the queue
    /// empty or pick up newer jobs.
    /// </summary>
    private void Kick() => _ = Task.Run(DrainAsync);

    private async Task DrainAsync()
    {
        var worker = Workers.GetValue(_store, _ => new SemaphoreSlim(1, 1));
        await worker.WaitAsync();
        try
        {
            // Jobs are worked strictly one after another, retry delays included; NextQueuedAsync
            // returning null ends the drain.
            while (await _store.NextQueuedAsync(_modeLabel) is { } job)
                await WorkAsync(job);
        }
        catch (Exception exception)
        {
            // An exception escaping a job stops this drain, and the jobs still queued wait for the
            // next Kick.
            NamedPipeService.Log("print_worker_stopped", new { mode = _modeLabel, error = exception.GetType().Name, exception.Message });
        }
        finally { worker.Release(); }
    }

    private async Task WorkAsync(JobRecord job)
    {
        // Attempt numbers start at 1 for a job the store reports with no attempts.
        var attempt = job.AttemptCount + 1;
        await _store.TransitionAsync(job.JobId, "rendering", null);
        RenderArtifact artifact;
        try
        {
            var value = JsonSerializer.Deserialize<CanonicalEvent>(job.EventSnapshot, JsonDefaults.Options)!;
            // A job with no stored template fails here and takes the normal retry path with reason
            // queued_template_identity_missing.
            var template = job.TemplateSnapshot ?? throw new InvalidDataException("queued_template_identity_missing");
            // Only a template explicitly marked non-fallback renders through the show runtime;
            // true or null use the plain renderer. Work uses CancellationToken.None, so no
            // caller's cancellation stops a job in progress.
            artifact = template.Fallback == false && _templateRuntimeSlot is not null
                ? await _templateRuntimeSlot.RenderAsync(value, template, CancellationToken.None)
                : await _renderer.RenderAsync(value, template, CancellationToken.None);
            await _store.RecordRenderAsync(job.JobId, artifact);
        }
        catch (Exception exception)
        {
            await RetryAsync(job.JobId, attempt, Reason(exception, "render_failed"));
            return;
        }
        await _store.TransitionAsync(job.JobId, "ready_to_submit", null);
        PrinterSnapshot printer;
        try
        {
            // Revalidates the printer chosen at ingest; a job without a snapshot gets one built
            // from PrinterId and PrinterQueue, with an empty queue name when PrinterQueue is null.
            printer = await _printerResolver.ValidateAsync(job.PrinterSnapshot ?? new PrinterSnapshot(job.PrinterId, job.PrinterQueue ?? ""), CancellationToken.None);
        }
        catch (Exception exception)
        {
            // The resolver is invalidated on any validation failure, before the retry is recorded.
            _printerResolver.Invalidate();
            await RetryAsync(job.JobId, attempt, Reason(exception, "printer_unavailable"));
            return;
        }
        await _store.TransitionAsync(job.JobId, "submitting", null);
        SpoolResult spool;
        try
        {
            spool = await _spooler.SubmitAsync(artifact, printer, job.JobId, CancellationToken.None);
        }
        catch (Exception exception)
        {
            // A throwing spooler leaves the outcome unknown, so the job is marked
            // unknown_submission with the exception type and is not retried.
            await _store.TransitionAsync(job.JobId, "unknown_submission", exception.GetType().Name);
            return;
        }
        // Only a known non-acceptance is retried; an unaccepted result without that flag is
        // handled like a throw and is not requeued.
        if (spool.Accepted) await _store.TransitionAsync(job.JobId, "submitted", spool.Acknowledgement, spool: spool);
        else if (spool.KnownNonAcceptance) await RetryAsync(job.JobId, attempt, spool.Acknowledgement ?? "spool_rejected", spool);
        else await _store.TransitionAsync(job.JobId, "unknown_submission", spool.Acknowledgement ?? "spool_outcome_unknown", spool: spool);
    }

    private async Task RetryAsync(string jobId, int attempt, string reason, SpoolResult? spool = null)
    {
        // Every failure is recorded as retryable_failure first, with the spool result when there
        // is one, and only then finalised or requeued.
        await _store.TransitionAsync(jobId, "retryable_failure", reason, spool: spool);
        // With MaximumAttempts at 3, attempts 1 and 2 requeue and attempt 3 ends as
        // permanent_failure.
        if (attempt >= MaximumAttempts)
        {
            await _store.TransitionAsync(jobId, "permanent_failure", reason);
            return;
        }
        await _store.TransitionAsync(jobId, "queued", "retry");
        // The backoff is the attempt number in seconds (1 s, then 2 s). It runs while the worker
        // is held, so the whole queue for this store pauses.
        await Task.Delay(TimeSpan.FromSeconds(attempt));
    }
}
