/*
 * Frames and dispatches the Helper's local JSON messages. ReadFrameAsync and WriteFrameAsync move
 * length-prefixed frames over a stream. HandleAsync parses one request and routes its type through
 * DispatchAsync to the setup, account, template sync, update, job store or print pipeline
 * services, then builds a reply that echoes the request's id and type. JSON, lookup and format
 * errors become invalid_request replies, and setup errors keep their own codes. Live events are
 * ingested only after the account coordinator authorizes their show session. Synthetic ones are
 * printed as tests.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IxnoLia.PrintService;

/// <summary>
/// The Helper's local protocol: frames of a uint32 little-endian length and UTF-8 JSON (Chrome's native
/// messaging framing), requests {protocolVersion, requestId, type, sentAt, payload} and replies
/// {protocolVersion, requestId, type: "&lt;type&gt;_result", ok, code, payload}.
/// </summary>
public sealed class NamedPipeProtocol
{
    // Replies are relayed to Chrome byte-for-byte, and Chrome accepts at most 1 MB from a host.
    private const int MaximumFrameBytes = 1024 * 1024;
    private readonly JobStore store;
    private readonly ServiceMetadata metadata;
    private readonly Action requestShutdown;
    /// <summary>
    /// Read through Current on each use, so each request uses whatever pipeline the slot holds at
    /// that moment.
    /// </summary>
    private readonly PrintPipelineSlot pipelineSlot;
    private readonly HelperSetupCoordinator setup;
    private readonly HelperAccountCoordinator account;
    private readonly TemplateSyncCoordinator templateSync;
    private readonly ShowTemplateRuntimeSlot templateRuntime;
    private readonly HelperUpdateCoordinator update;

    public NamedPipeProtocol(
        PrintPipeline pipeline,
        JobStore store,
        ServiceMetadata metadata,
        Action requestShutdown,
        PrintPipelineSlot pipelineSlot,
        HelperSetupCoordinator setup,
        HelperAccountCoordinator account,
        TemplateSyncCoordinator templateSync,
        ShowTemplateRuntimeSlot templateRuntime,
        HelperUpdateCoordinator update)
    {
        this.store = store;
        this.metadata = metadata;
        this.requestShutdown = requestShutdown;
        this.pipelineSlot = pipelineSlot;
        this.setup = setup;
        this.account = account;
        this.templateSync = templateSync;
        this.templateRuntime = templateRuntime;
        this.update = update;
    }

    public static async Task<byte[]?> ReadFrameAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        var header = new byte[4];
        var read = await FillAsync(stream, header, cancellationToken);
        // Zero bytes before any header means the peer closed, which is reported as null. A partial
        // header is an error.
        if (read == 0) return null;
        if (read < header.Length) throw new EndOfStreamException("frame_header_truncated");
        var length = BinaryPrimitives.ReadUInt32LittleEndian(header);
        // A header of 00 00 10 00 reads as 1,048,576, exactly the limit, and is accepted. One byte
        // more is rejected before any body buffer is allocated.
        if (length > MaximumFrameBytes) throw new InvalidDataException("frame_too_large");
        var frame = new byte[length];
        // A stream that ends mid-body throws, so a caller never gets a short frame.
        if (await FillAsync(stream, frame, cancellationToken) < frame.Length)
            throw new EndOfStreamException("frame_truncated");
        return frame;
    }

    public static async Task WriteFrameAsync(Stream stream, byte[] frame, CancellationToken cancellationToken = default)
    {
        if (frame.Length > MaximumFrameBytes) throw new InvalidDataException("frame_too_large");
        // Header and body are copied into one buffer and sent with a single write.
        var buffer = new byte[frame.Length + 4];
        BinaryPrimitives.WriteUInt32LittleEndian(buffer, (uint)frame.Length);
        Buffer.BlockCopy(frame, 0, buffer, 4, frame.Length);
        await stream.WriteAsync(buffer, 0, buffer.Length, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    public async Task<byte[]> HandleAsync(byte[] frame, CancellationToken cancellationToken)
    {
        try
        {
            using var document = JsonDocument.Parse(frame);
            var root = document.RootElement;
            // A missing payload becomes a default JsonElement. String returns null for it, and
            // GetProperty on it throws InvalidOperationException, which ends as invalid_request.
            var payload = root.TryGetProperty("payload", out var value) ? value : default;
            // A missing type throws KeyNotFoundException and a non-string type throws
            // InvalidOperationException. Both become invalid_request.
            var (ok, code, result) = await DispatchAsync(frame, root.GetProperty("type").GetString(), payload, cancellationToken);
            return Reply(frame, ok, code, result);
        }
        catch (HelperSetupException exception)
        {
            // Setup failures reply with the setup code itself.
            return Reply(frame, false, exception.Code);
        }
        catch (Exception exception) when (
            exception is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return Reply(frame, false, "invalid_request");
        }
    }

    internal async Task<byte[]> RejectAsync(byte[] frame, string code, CancellationToken cancellationToken)
    {
        // Records the rejection in the job store before replying, which HandleAsync's error
        // replies don't do.
        await store.RecordRejectionAsync(code, cancellationToken);
        return Reply(frame, false, code);
    }

    /// <summary>
    /// Returns null for an unparseable frame or a missing type, so Reply can still answer such
    /// requests.
    /// </summary>
    internal static string? MessageType(byte[] frame)
    {
        try
        {
            using var document = JsonDocument.Parse(frame);
            return document.RootElement.GetProperty("type").GetString();
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Id and type are re-read from the raw request, so even a failed request gets a typed reply.
    /// For example, "status" gives "status_result", and an unreadable frame gives "unknown_result".
    /// </summary>
    internal static byte[] Reply(byte[] request, bool ok, string code, object? payload = null) =>
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            protocolVersion = 1,
            requestId = NativeBridgeAuthorization.RequestId(request),
            type = (MessageType(request) ?? "unknown") + "_result",
            ok,
            code,
            payload
        }, JsonDefaults.Options);

    private async Task<(bool Ok, string Code, object? Payload)> DispatchAsync(
        byte[] frame, string? type, JsonElement payload, CancellationToken cancellationToken)
    {
        switch (type)
        {
            case "status":
                return (true, "ok", await StatusAsync(cancellationToken));
            case "shutdown":
                // A shutdown naming a different instance is refused. A missing or non-string
                // instanceId is accepted.
                if (String(payload, "instanceId") is { } instanceId && instanceId != metadata.InstanceId)
                    return (false, "instance_mismatch", null);
                // Only schedules the shutdown, so the reply still reaches this caller.
                requestShutdown();
                return (true, "shutdown_scheduled", null);
            case "get_setup_status":
                return Setup(await setup.StatusAsync(cancellationToken));
            case "list_printers":
            {
                // The discovery array from the setup list is projected to tray printer records and
                // added as "printers", and the original fields are kept.
                var printers = JsonSerializer.SerializeToNode(setup.ListPrinters(), JsonDefaults.Options)!.AsObject();
                printers["printers"] = JsonSerializer.SerializeToNode(printers["discovery"]!.AsArray()
                    .Select(value => new HelperTrayPrinter(
                        (string)value!["stableId"]!,
                        (string)value["queueName"]!,
                        (string?)value["driverName"],
                        (string?)value["portName"],
                        (string)value["status"]!))
                    .ToArray(), JsonDefaults.Options);
                return (true, "ok", printers);
            }
            case "configure_printer":
                return Setup(await setup.ConfigurePrinterAsync(
                    payload.GetProperty("queueName").GetString()!,
                    payload.GetProperty("geometry").Deserialize<PrintGeometry>(JsonDefaults.Options)!,
                    cancellationToken));
            case "configure_template":
                return Setup(await setup.ConfigureTemplateAsync(
                    payload.GetProperty("template_id").GetString()!, cancellationToken));
            case "print_test":
                return Ingested(await setup.PrintTestAsync(cancellationToken));
            case "enable_live_printing":
                return Setup(await setup.EnableLiveAsync(
                    String(payload, "test_job_id") ?? "",
                    payload.TryGetProperty("confirmation", out var confirmation) && confirmation.ValueKind == JsonValueKind.True,
                    cancellationToken));
            case "recent_jobs":
                // Asks the store for 20 recent jobs. A null purpose is sent as an empty string.
                return (true, "ok", new
                {
                    jobs = (await store.RecentJobsAsync(20, cancellationToken)).Select(job => new HelperTrayRecentJob(
                        job.JobId, job.EventId, job.EventNumber, job.BuyerUsername, job.ItemTitle,
                        job.Status, job.ReceivedAt, job.LastError, job.Purpose ?? ""))
                });
            case "reprint_last":
            {
                // Reprints the latest live job by ingesting its stored event snapshot again. Each
                // reprint gets a fresh random id.
                var latest = await store.LatestJobByPurposeAsync("live", cancellationToken);
                if (latest is null) return (false, "no_live_job", null);
                return Ingested(await pipelineSlot.Current.IngestAsync(
                    JsonSerializer.Deserialize<CanonicalEvent>(latest.EventSnapshot, JsonDefaults.Options)!,
                    "reprint:" + Guid.NewGuid().ToString("N"),
                    cancellationToken));
            }
            case "sync_live_templates":
            {
                var result = await templateSync.SyncAsync(cancellationToken);
                // The reply carries the sync status read after the attempt, whatever the outcome.
                return (result.Ok, result.Code, templateSync.Status());
            }
            case "install_helper_update":
            {
                var result = await update.InstallAsync(cancellationToken);
                // A deferred install replies ok with update_deferred, along with the current
                // update status.
                return (result.Ok, result.Code, update.Status());
            }
            case "submit_event":
                return await SubmitAsync(frame, payload, cancellationToken);
            case "show_started":
                return Account(await account.BeginShowAsync(
                    payload.GetProperty("showSessionId").GetString()!,
                    payload.GetProperty("showId").GetString()!,
                    payload.GetProperty("startedAt").GetDateTimeOffset(),
                    cancellationToken));
            case "show_ended":
                return Account(await account.EndShowAsync(
                    payload.GetProperty("showSessionId").GetString()!,
                    payload.GetProperty("endedAt").GetDateTimeOffset(),
                    cancellationToken));
            default:
                return (false, "unsupported_message_type", null);
        }
    }

    private async Task<(bool Ok, string Code, object? Payload)> SubmitAsync(
        byte[] frame, JsonElement payload, CancellationToken cancellationToken)
    {
        CanonicalEvent value;
        try
        {
            value = EventValidation.Parse(payload);
        }
        catch (InvalidDataException exception)
        {
            // The validation message is recorded and is also returned as the reply code.
            await store.RecordRejectionAsync(exception.Message, cancellationToken);
            return (false, exception.Message, null);
        }
        // Synthetic events are the extension's test labels: printed as tests, never as billed live sales.
        if (NativeBridgeAuthorization.IsSyntheticSubmission(frame))
            return Ingested(await pipelineSlot.Current.IngestAsync(value, "test", cancellationToken));
        var showSessionId = String(payload, "showSessionId");
        // A missing showSessionId is passed to the account coordinator as an empty string.
        var authorization = await account.AuthorizeEventAsync(showSessionId ?? "", cancellationToken);
        if (!authorization.Ok)
        {
            await store.RecordRejectionAsync(authorization.Code, cancellationToken);
            return (false, authorization.Code, null);
        }
        // Authorized events are ingested as live, with the show session and event role attached
        // for routing.
        return Ingested(await pipelineSlot.Current.IngestAsync(
            value,
            "live",
            new EventRoutingMetadata(showSessionId!, String(payload, "eventRole")!),
            cancellationToken));
    }

    private async Task<JsonNode> StatusAsync(CancellationToken cancellationToken)
    {
        // RuntimeStatus is optional. Without it, helperAuthorized reports false.
        var runtime = metadata.RuntimeStatus?.Invoke();
        var authorization = await account.StatusAsync(cancellationToken);
        var readiness = await setup.StatusAsync(cancellationToken);
        // Print mode is physical whenever a printer is selected, and unconfigured otherwise.
        var printMode = setup.SelectedPrinterName is null ? "unconfigured" : "physical";
        var status = JsonSerializer.SerializeToNode(await store.StatusAsync(
            metadata.StartedAt,
            metadata.Version,
            metadata.BuildCommit,
            printMode,
            setup.SelectedPrinterName,
            setup.SelectedTemplateId,
            cancellationToken,
            runtime: runtime,
            instanceId: metadata.InstanceId,
            authorization: authorization,
            templateSync: templateSync.Status(),
            templateRouting: new { degradedReason = templateRuntime.DegradedReason },
            helperUpdate: update.Status(),
            readiness: new
            {
                helperReachable = true,
                helperAuthorized = runtime?.CapabilityInitialized == true,
                accountSignedIn = authorization.Paired,
                entitlementValid = authorization.EntitlementState is { } entitlement
                    && HelperAccountContract.AllowedStates.Contains(entitlement),
                printerConfigured = readiness.PrinterConfigured,
                printerAvailable = readiness.PrinterAvailable,
                templateConfigured = readiness.TemplateConfigured,
                readyForLiveEvents = readiness.ReadyForLiveEvents
                    && HelperAccountAuthorizationStates.CanAcceptLiveEvents(authorization)
            }), JsonDefaults.Options)!;
        // Adds configuredTemplate as a copy of the store's templateId field, which is null if that
        // field is absent.
        status["configuredTemplate"] = (string?)status["templateId"];
        return status;
    }

    /// <summary>
    /// Setup replies are always ok, with the readiness state as the code.
    /// </summary>
    private static (bool Ok, string Code, object? Payload) Setup(SetupReadiness readiness) =>
        (true, readiness.State, readiness);

    private static (bool Ok, string Code, object? Payload) Ingested(IngestionResult result) =>
        (result.Ok, result.Code, result);

    /// <summary>
    /// Account replies carry no payload, only the result and its code.
    /// </summary>
    private static (bool Ok, string Code, object? Payload) Account(HelperAccountResult result) =>
        (result.Ok, result.Code, null);

    /// <summary>
    /// Gives a value only when the parent is an object and the property is a JSON string. Numbers,
    /// nulls and missing properties all give null.
    /// </summary>
    private static string? String(JsonElement parent, string name) =>
        parent.ValueKind == JsonValueKind.Object &&
        parent.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Reads until the buffer is full or the stream ends, and returns the byte count, so callers
    /// can tell a clean end (0) from truncation.
    /// </summary>
    private static async Task<int> FillAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer, total, buffer.Length - total, cancellationToken);
            if (read == 0) break;
            total += read;
        }
        return total;
    }
}
