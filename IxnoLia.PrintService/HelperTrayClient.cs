/*
 * Client side of a local named-pipe protocol to a helper tray process. Each call opens a fresh
 * pipe connection, writes one JSON request frame and reads one JSON response frame. Status queries
 * go unauthenticated to the pipe named by HelperConfigurationStore. Every other operation loads a
 * capability from NativeBridgeConfigurationStore, presents it in a "hello" exchange, and then
 * sends the real command on that same connection. Command methods turn failures into a
 * HelperTrayCommandResult, while the setup, printer and recent-job queries throw IOException when
 * the helper can't be reached.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxnoLia.PrintService;

/// <summary>
/// Operations a caller can ask of the helper tray; NamedPipeHelperTrayClient implements each of
/// them over a local named pipe.
/// </summary>
public interface IHelperTrayLocalClient
{
    Task<HelperTrayStatus> GetStatusAsync(
        CancellationToken cancellationToken = default);

    Task<HelperTrayCommandResult> PrintTestAsync(
        CancellationToken cancellationToken = default);

    Task<HelperTrayCommandResult> SyncLabelsAsync(
        CancellationToken cancellationToken = default);

    Task<HelperTrayCommandResult> InstallUpdateAsync(
        CancellationToken cancellationToken = default);

    Task<HelperTraySetupStatus?> GetSetupStatusAsync(
        CancellationToken cancellationToken = default);

    Task<HelperTrayPrinterList> ListPrintersAsync(
        CancellationToken cancellationToken = default);

    Task<HelperTrayCommandResult> ConfigurePrinterAsync(
        string queueName,
        PrintGeometry geometry,
        CancellationToken cancellationToken = default);

    Task<HelperTrayCommandResult> ConfigureTemplateAsync(
        string templateId,
        CancellationToken cancellationToken = default);

    Task<HelperTrayCommandResult> EnableLivePrintingAsync(
        string? testJobId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<HelperTrayRecentJob>> RecentJobsAsync(
        CancellationToken cancellationToken = default);

    Task<HelperTrayCommandResult> ReprintLastAsync(
        CancellationToken cancellationToken = default);
}

public sealed class NamedPipeHelperTrayClient : IHelperTrayLocalClient
{
    /// <summary>
    /// Limits only the connect step: ConnectAsync links it with the caller's token, and later reads
    /// and writes wait on the caller's token alone.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Both configuration stores are built from this directory, and a new store is created on every
    /// call, so nothing loaded from them is cached here.
    /// </summary>
    private readonly string dataDirectory;

    public NamedPipeHelperTrayClient(string dataDirectory)
    {
        this.dataDirectory = dataDirectory;
    }

    /// <summary>
    /// Doesn't throw for an unreachable helper. The connect timeout surfaces as
    /// OperationCanceledException while the caller's token is still live, and becomes
    /// Offline("helper_timeout"). The listed I/O, JSON and access errors become
    /// Offline("helper_unavailable"). Cancellation by the caller still propagates.
    /// </summary>
    public async Task<HelperTrayStatus> GetStatusAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            // No hello exchange happens here, and the pipe name comes from
            // HelperConfigurationStore, not the resident native bridge store that authenticated
            // commands use.
            return HelperTrayStatusModel.FromProtocol(
                await ExchangeOneAsync(
                    new HelperConfigurationStore(dataDirectory).Load().PipeName,
                    "status",
                    new { },
                    cancellationToken));
        }
        catch (OperationCanceledException)
            when (!cancellationToken.IsCancellationRequested)
        {
            return HelperTrayStatus.Offline("helper_timeout");
        }
        catch (Exception exception)
            when (exception is IOException or TimeoutException or
                InvalidDataException or UnauthorizedAccessException or
                JsonException or System.Security.SecurityException)
        {
            return HelperTrayStatus.Offline("helper_unavailable");
        }
    }

    /// <summary>
    /// Command methods share AuthenticatedCommandAsync, which reports an unreachable helper as a
    /// result instead of throwing; the type string selects the helper action and the anonymous
    /// object becomes the request payload.
    /// </summary>
    public async Task<HelperTrayCommandResult> PrintTestAsync(
        CancellationToken cancellationToken = default) =>
        await AuthenticatedCommandAsync(
            "print_test",
            new { },
            cancellationToken);

    public async Task<HelperTrayCommandResult> SyncLabelsAsync(
        CancellationToken cancellationToken = default) =>
        await AuthenticatedCommandAsync(
            "sync_live_templates",
            new { },
            cancellationToken);

    public async Task<HelperTrayCommandResult> InstallUpdateAsync(
        CancellationToken cancellationToken = default) =>
        await AuthenticatedCommandAsync(
            "install_helper_update",
            new { },
            cancellationToken);

    /// <summary>
    /// Returns null when ok isn't literally true or the response has no payload, and throws
    /// IOException("helper_unavailable") when the authenticated exchange fails altogether.
    /// </summary>
    public async Task<HelperTraySetupStatus?> GetSetupStatusAsync(
        CancellationToken cancellationToken = default)
    {
        var response = await AuthenticatedExchangeAsync(
            "get_setup_status",
            new { },
            cancellationToken);
        return Boolean(response, "ok") &&
            response.TryGetProperty("payload", out var payload)
                ? JsonSerializer.Deserialize<HelperTraySetupStatus>(
                    payload,
                    JsonDefaults.Options)
                : null;
    }

    public async Task<HelperTrayPrinterList> ListPrintersAsync(
        CancellationToken cancellationToken = default)
    {
        var response = await AuthenticatedExchangeAsync(
            "list_printers",
            new { },
            cancellationToken);
        if (!Boolean(response, "ok") ||
            !response.TryGetProperty("payload", out var payload))
            return new HelperTrayPrinterList(
                Array.Empty<HelperTrayPrinter>(),
                null);
        // A missing printers property leaves printers at default, whose ValueKind is Undefined, so
        // the next check yields an empty array; an explicit JSON null also ends up empty through
        // the ?? fallback.
        payload.TryGetProperty("printers", out var printers);
        var printersValue = printers.ValueKind == JsonValueKind.Undefined
            ? Array.Empty<HelperTrayPrinter>()
            : JsonSerializer.Deserialize<HelperTrayPrinter[]>(
                printers,
                JsonDefaults.Options) ?? Array.Empty<HelperTrayPrinter>();
        // selected is null unless the payload holds it as a JSON string.
        return new HelperTrayPrinterList(
            printersValue,
            String(payload, "selected"));
    }

    /// <summary>
    /// Payload members keep the names queueName and geometry, serialized with JsonDefaults.Options
    /// like the rest of the request.
    /// </summary>
    public Task<HelperTrayCommandResult> ConfigurePrinterAsync(
        string queueName,
        PrintGeometry geometry,
        CancellationToken cancellationToken = default) =>
        AuthenticatedCommandAsync(
            "configure_printer",
            new { queueName, geometry },
            cancellationToken);

    /// <summary>
    /// template_id is written out so the wire name differs from the parameter name.
    /// </summary>
    public Task<HelperTrayCommandResult> ConfigureTemplateAsync(
        string templateId,
        CancellationToken cancellationToken = default) =>
        AuthenticatedCommandAsync(
            "configure_template",
            new { template_id = templateId },
            cancellationToken);

    /// <summary>
    /// confirmation is always sent as true, and testJobId is passed through even when it is null.
    /// </summary>
    public Task<HelperTrayCommandResult> EnableLivePrintingAsync(
        string? testJobId,
        CancellationToken cancellationToken = default) =>
        AuthenticatedCommandAsync(
            "enable_live_printing",
            new { test_job_id = testJobId, confirmation = true },
            cancellationToken);

    /// <summary>
    /// Returns an empty list whenever ok isn't true or payload or jobs is missing; like the other
    /// queries, it throws IOException if the authenticated exchange can't be completed.
    /// </summary>
    public async Task<IReadOnlyList<HelperTrayRecentJob>> RecentJobsAsync(
        CancellationToken cancellationToken = default)
    {
        var response = await AuthenticatedExchangeAsync(
            "recent_jobs",
            new { },
            cancellationToken);
        return Boolean(response, "ok") &&
            response.TryGetProperty("payload", out var payload) &&
            payload.TryGetProperty("jobs", out var jobs)
                ? JsonSerializer.Deserialize<HelperTrayRecentJob[]>(
                    jobs,
                    JsonDefaults.Options) ?? Array.Empty<HelperTrayRecentJob>()
                : Array.Empty<HelperTrayRecentJob>();
    }

    public Task<HelperTrayCommandResult> ReprintLastAsync(
        CancellationToken cancellationToken = default) =>
        AuthenticatedCommandAsync(
            "reprint_last",
            new { },
            cancellationToken);

    /// <summary>
    /// A failed exchange becomes (false, "helper_unavailable"). Otherwise ok, code and jobId are
    /// read from the response, and a missing code becomes "invalid_response", so a reply of
    /// {"ok":true} yields (true, "invalid_response", null).
    /// </summary>
    private async Task<HelperTrayCommandResult> AuthenticatedCommandAsync(
        string type,
        object payload,
        CancellationToken cancellationToken)
    {
        var response = await AuthenticatedExchangeSafeAsync(
            type,
            payload,
            cancellationToken);
        if (response is null) return new HelperTrayCommandResult(
            false,
            "helper_unavailable");
        // When payload is absent or isn't an object, result is default(JsonElement); String then
        // sees a non-object ValueKind and returns null instead of throwing.
        var result = response.Value.TryGetProperty(
            "payload",
            out var payloadElement) &&
            payloadElement.ValueKind == JsonValueKind.Object
                ? payloadElement
                : default;
        return new HelperTrayCommandResult(
            Boolean(response.Value, "ok"),
            String(response.Value, "code") ?? "invalid_response",
            String(result, "jobId"));
    }

    /// <summary>
    /// Returns null for a rejected hello, for the internal connect timeout and for any of the
    /// listed transport, crypto, JSON or format errors; only caller cancellation and unlisted
    /// exceptions escape.
    /// </summary>
    private async Task<JsonElement?> AuthenticatedExchangeSafeAsync(
        string type,
        object payload,
        CancellationToken cancellationToken)
    {
        // Declared outside the try so the finally block can wipe the decrypted capability whether
        // the exchange succeeds, fails or throws.
        byte[]? capability = null;
        try
        {
            var store = NativeBridgeConfigurationStore.ForResident(dataDirectory);
            var configuration = store.Load();
            capability = store.UnprotectCapability(configuration);
            using var client = await ConnectAsync(
                configuration.PipeName,
                cancellationToken);
            // The capability goes base64-encoded in a hello request, and the command is sent over
            // this same connection only if hello's ok is literally true.
            var hello = await ExchangeAsync(
                client,
                "hello",
                new { capability = Convert.ToBase64String(capability) },
                cancellationToken);
            return Boolean(hello, "ok")
                ? await ExchangeAsync(client, type, payload, cancellationToken)
                : null;
        }
        catch (OperationCanceledException)
            when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception exception)
            when (exception is IOException or TimeoutException or
                InvalidDataException or UnauthorizedAccessException or
                CryptographicException or JsonException or FormatException or
                System.Security.SecurityException)
        {
            return null;
        }
        finally
        {
            // Overwrites the decrypted capability bytes in place once they are no longer needed.
            if (capability is not null)
                CryptographicOperations.ZeroMemory(capability);
        }
    }

    /// <summary>
    /// Throwing variant used by the query methods: a null from the safe exchange becomes
    /// IOException("helper_unavailable").
    /// </summary>
    private async Task<JsonElement> AuthenticatedExchangeAsync(
        string type,
        object payload,
        CancellationToken cancellationToken) =>
        await AuthenticatedExchangeSafeAsync(type, payload, cancellationToken)
            ?? throw new IOException("helper_unavailable");

    /// <summary>
    /// Single unauthenticated round trip on a fresh connection, which is disposed once the response
    /// has been read.
    /// </summary>
    private static async Task<JsonElement> ExchangeOneAsync(
        string pipeName,
        string type,
        object payload,
        CancellationToken cancellationToken)
    {
        using var client = await ConnectAsync(pipeName, cancellationToken);
        return await ExchangeAsync(client, type, payload, cancellationToken);
    }

    private static async Task<NamedPipeClientStream> ConnectAsync(
        string pipeName,
        CancellationToken cancellationToken)
    {
        // "." targets the local machine, and PipeOptions.Asynchronous lets the connect and the
        // frame reads and writes run without blocking threads.
        var client = new NamedPipeClientStream(
            ".",
            pipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous);
        // Linked so that either the caller's token or the two-second ConnectTimeout aborts the
        // connect.
        using var timeout =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(ConnectTimeout);
        try
        {
            await client.ConnectAsync(timeout.Token);
            return client;
        }
        catch
        {
            // The caller never receives the half-opened stream, so it is disposed here before the
            // exception is rethrown.
            await client.DisposeAsync();
            throw;
        }
    }

    private static async Task<JsonElement> ExchangeAsync(
        Stream stream,
        string type,
        object payload,
        CancellationToken cancellationToken)
    {
        // Envelope sent with every request: protocol version 1, a requestId of 32 hex digits
        // without dashes from format "N", the type, a UTC sentAt in round-trip "O" format, and the
        // payload; name casing follows JsonDefaults.Options.
        var request = JsonSerializer.SerializeToUtf8Bytes(
            new
            {
                protocolVersion = 1,
                requestId = Guid.NewGuid().ToString("N"),
                type,
                sentAt = DateTimeOffset.UtcNow.ToString("O"),
                payload
            },
            JsonDefaults.Options);
        await NamedPipeProtocol.WriteFrameAsync(
            stream,
            request,
            cancellationToken);
        // A null frame from ReadFrameAsync counts as a missing response and is raised as
        // IOException, which the callers' filters map to offline or unavailable.
        var response = await NamedPipeProtocol.ReadFrameAsync(
            stream,
            cancellationToken)
            ?? throw new IOException("helper_response_missing");
        // Clone copies the root out of the document, so the returned element stays valid after the
        // using disposes it.
        using var document = JsonDocument.Parse(response);
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Returns null when parent isn't an object (default included), when the property is missing,
    /// or when it holds a non-string such as a number.
    /// </summary>
    private static string? String(JsonElement parent, string name) =>
        parent.ValueKind == JsonValueKind.Object &&
        parent.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Only JSON true counts: false, the string "true", 1, null or a missing property all read as
    /// false, and a non-object parent gives false instead of an exception.
    /// </summary>
    private static bool Boolean(JsonElement parent, string name) =>
        parent.ValueKind == JsonValueKind.Object &&
        parent.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.True;
}
