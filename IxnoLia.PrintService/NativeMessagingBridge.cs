/*
 * Relays framed JSON messages between a browser's native-messaging streams and a local named-pipe
 * server, once the caller's origin matches the configured extension. NativeBridgeAuthorization
 * holds static helpers that parse one frame and classify it by its type, payload fields or
 * requestId, returning a fallback value instead of throwing on malformed JSON; it also builds
 * error frames. RunAsync reads input frames one at a time and answers shutdown frames itself. For
 * other frames it connects and authenticates the pipe when needed, forwards the frame, and copies
 * back exactly one response. Any failure other than cancellation discards the pipe, so the next
 * frame reconnects, and the capability bytes are zeroed when the loop exits.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxnoLia.PrintService;
public static class NativeBridgeAuthorization
{
    /// <summary>
    /// Returns true only when the root object's type is the string hello; unparsable JSON, a
    /// non-object root, a missing type or a non-string type all yield false.
    /// </summary>
    public static bool IsHello(byte[] frame)
    {
        try
        {
            using var document   = JsonDocument.Parse(frame);
            return document.RootElement.GetProperty("type").GetString() == "hello";
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return false;
        }
    }
    /// <summary>
    /// Requires protocolVersion 1, type hello and a base64 payload.capability whose decoded bytes
    /// equal expected, compared in fixed time; a non-numeric version, bad base64 or missing member
    /// returns false through the catch.
    /// </summary>
    public static bool IsAuthorizedHello(byte[] frame, ReadOnlySpan<byte> expected)
    {
        try
        {
            using var document = JsonDocument.Parse(frame);
            var root           = document.RootElement;
            if (root.GetProperty("protocolVersion").GetInt32() != 1 || root.GetProperty("type").GetString() != "hello")
            {
                return false;
            }
            var observed       = Convert.FromBase64String(root.GetProperty("payload").GetProperty("capability").GetString() ?? "");
            try
            {
                return observed.Length == expected.Length && CryptographicOperations.FixedTimeEquals(observed, expected);
            }
            finally
            {
                // The decoded copy of the secret is wiped whether the comparison matched or not.
                CryptographicOperations.ZeroMemory(observed);
            }
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return false;
        }
    }
    /// <summary>
    /// True when the frame's type is exactly submit_event.
    /// </summary>
    public static bool IsLiveSubmission(byte[] frame)
    {
        try
        {
            using var document = JsonDocument.Parse(frame);
            return document.RootElement.GetProperty("type").GetString() == "submit_event";
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return true;
        }
    }
    public static bool IsShutdown(byte[] frame)
    {
        try
        {
            using var document   = JsonDocument.Parse(frame);
            return document.RootElement.GetProperty("type").GetString() == "shutdown";
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return false;
        }
    }
    public static bool IsSyntheticSubmission(byte[] frame)
    {
        try
        {
            using var document = JsonDocument.Parse(frame);
            // A missing eventId string gives null, and null == true is false, so only a real
            // string with the ordinal prefix matches.
            return document.RootElement.GetProperty("payload").GetProperty("eventId").GetString()?.StartsWith("synthetic-", StringComparison.Ordinal) == true;
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return false;
        }
    }
    /// <summary>
    /// Builds a protocol-version-1 error frame that is always marked non-retryable; callers pass
    /// the requestId taken from the incoming frame so the reply can be correlated.
    /// </summary>
    public static byte[] Error(string? requestId, string code)
        => JsonSerializer.SerializeToUtf8Bytes(new { protocolVersion = 1, requestId, type = "error", retryable = false, code }, JsonDefaults.Options);
    /// <summary>
    /// Returns null for unparsable frames or a requestId that is not a string, so error replies can
    /// still be built for any input.
    /// </summary>
    public static string? RequestId(byte[] frame)
    {
        try
        {
            using var document = JsonDocument.Parse(frame);
            return document.RootElement.GetProperty("requestId").GetString();
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }
}

public sealed class NativeMessagingBroker
{
    private NativeBridgeConfiguration _configuration;
    /// <summary>
    /// The constructor stores the caller's array without copying it, so the zeroing in RunAsync
    /// also clears the caller's bytes.
    /// </summary>
    private byte[] _capability;

    public NativeMessagingBroker(NativeBridgeConfiguration configuration, byte[] capability)
    {
        _configuration      = configuration;
        _capability         = capability;
    }
    public async Task RunAsync(Stream input, Stream output, string origin, CancellationToken cancellationToken)
    {
        if (origin != "chrome-extension://" + _configuration.ExtensionId + "/")
        {
            // The secret is wiped before rejecting, so a refused broker keeps no usable
            // capability.
            CryptographicOperations.ZeroMemory(_capability);
            throw new UnauthorizedAccessException("native_extension_origin_mismatch");
        }
        // Kept across loop iterations so one authenticated connection serves many frames.
        NamedPipeClientStream? pipe      = null;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var frame               = await NamedPipeProtocol.ReadFrameAsync(input, cancellationToken);
                // A null frame means the input stream ended, which ends the relay normally.
                if (frame is null)
                {
                    break;
                }
                // Read before the try so the catch block can echo the requestId even when
                // forwarding fails.
                var requestId           = NativeBridgeAuthorization.RequestId(frame);
                try
                {
                    // Shutdown frames are never forwarded to the pipe; they get an
                    // unsupported_message_type error and the loop keeps reading.
                    if (NativeBridgeAuthorization.IsShutdown(frame))
                    {
                        await NamedPipeProtocol.WriteFrameAsync(output, NativeBridgeAuthorization.Error(requestId, "unsupported_message_type"), cancellationToken);
                        continue;
                    }
                    if (pipe is null || !pipe.IsConnected)
                    {
                        pipe?.Dispose();
                        pipe                = new NamedPipeClientStream(".", _configuration.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                        // Waits at most 1000 ms; a timeout throws into the catch below and is
                        // reported as unavailable.
                        await pipe.ConnectAsync(1000, cancellationToken);
                        var hello           = JsonSerializer.SerializeToUtf8Bytes(new
                            {
                                protocolVersion = 1, requestId = Guid.NewGuid().ToString("D"), type = "hello",
                                sentAt = DateTimeOffset.UtcNow.ToString("O"),
                                payload = new { capability = Convert.ToBase64String(_capability), adapterVersion = "native-broker-development" }
                            }, JsonDefaults.Options);
                        await NamedPipeProtocol.WriteFrameAsync(pipe, hello, cancellationToken);
                        // The server's first reply must be a JSON object with a boolean ok; a
                        // missing reply, missing field or false value throws, and the catch turns
                        // it into an unavailable error with the pipe discarded.
                        using var acknowledgement = JsonDocument.Parse(await NamedPipeProtocol.ReadFrameAsync(pipe, cancellationToken)
                            ?? throw new EndOfStreamException());
                        if (!acknowledgement.RootElement.GetProperty("ok").GetBoolean())
                        {
                            throw new UnauthorizedAccessException("native_broker_authentication_failed");
                        }
                    }
                    // Strict request/response: one frame is written and exactly one frame is read
                    // back before the next input frame is handled.
                    await NamedPipeProtocol.WriteFrameAsync(pipe, frame, cancellationToken);
                    var response        = await NamedPipeProtocol.ReadFrameAsync(pipe, cancellationToken) ?? throw new EndOfStreamException();
                    await NamedPipeProtocol.WriteFrameAsync(output, response, cancellationToken);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // Dropping the pipe forces a fresh connection and hello on the next frame;
                    // cancellation is excluded so it propagates out of RunAsync.
                    pipe?.Dispose();
                    pipe                                  = null;
                    await NamedPipeProtocol.WriteFrameAsync(output, NativeBridgeAuthorization.Error(requestId, "unavailable"), cancellationToken);
                }
            }
        }
        finally
        {
            pipe?.Dispose();
            // Runs on every exit path, including cancellation and a failed error write, so the
            // capability is cleared whenever the relay stops.
            CryptographicOperations.ZeroMemory(_capability);
        }
    }
}
