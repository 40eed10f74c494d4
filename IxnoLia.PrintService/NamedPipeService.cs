/*
 * Runs the Helper's named-pipe server: an accept loop hands each connected client to its own
 * unawaited session, and each session reads frames, gates them and writes one reply per frame. The
 * gates run in order: hello frames first, then a refusal of anything but status before
 * authentication, then a refusal of live submissions while liveReady reports false; every other
 * frame goes to the shared NamedPipeProtocol. Cancelling the token disposes the waiting server and
 * every open session stream, which ends the loop and all sessions. Log writes one JSON line per
 * event to stderr for the whole process.
 */
using System.IO.Pipes;
using System.Text.Json;

namespace IxnoLia.PrintService;

/// <summary>
/// Serves the protocol on the Helper's named pipe, several clients at a time. A connection may ask for
/// status at once; anything else needs a capability hello on that connection first, and live sale
/// events are accepted only while the Helper is ready for them.
/// </summary>
public sealed class NamedPipeService
{
    /// <summary>
    /// Static, so every instance shares it; it keeps concurrent Log calls from interleaving their
    /// lines on stderr.
    /// </summary>
    private static readonly object LogGate = new();
    private readonly string pipeName;
    private readonly NamedPipeProtocol protocol;
    private readonly byte[]? capability;
    private readonly Func<bool> liveReady;
    private readonly Action<string, string?, Exception?> diagnostic;

    public NamedPipeService(
        string pipeName,
        NamedPipeProtocol protocol,
        PrintPipeline pipeline,
        bool allowLiveEvents,
        byte[]? capability,
        Func<bool> liveReady,
        Action<string, string?, Exception?> diagnostic,
        PrintPipelineSlot pipelineSlot)
    {
        this.pipeName = pipeName;
        this.protocol = protocol;
        this.capability = capability;
        this.liveReady = liveReady;
        this.diagnostic = diagnostic;
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var started = false;
        while (!cancellationToken.IsCancellationRequested)
        {
            // A fresh instance on each pass; MaxAllowedServerInstances lets it listen while
            // earlier instances still serve their clients.
            var server = new NamedPipeServerStream(
                pipeName,
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);
            // Logged once, after the first instance is created, not for every accepted client.
            if (!started)
            {
                started = true;
                diagnostic("HELPER_SERVICE_LOOP_STARTED", null, null);
            }
            try
            {
                // Mono does not cancel a pending wait; disposing the server ends it.
                using (cancellationToken.Register(server.Dispose))
                {
                    await server.WaitForConnectionAsync(cancellationToken);
                }
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                server.Dispose();
                break;
            }
            catch
            {
                // A failure not caused by cancellation disposes the unconnected instance and ends
                // the loop; sessions already started keep running.
                server.Dispose();
                throw;
            }
            // Not awaited, so the loop creates the next instance at once; ServeAsync owns this
            // stream and disposes it.
            _ = ServeAsync(server, cancellationToken);
        }
    }

    public static void Log(string eventName, object value)
    {
        // Each record is one line holding at, event and value, serialized with the shared options
        // before the lock is taken.
        var line = JsonSerializer.Serialize(new { at = DateTimeOffset.UtcNow, @event = eventName, value }, JsonDefaults.Options);
        lock (LogGate)
        {
            try
            {
                // An IOException on stderr is dropped so a broken log stream does not fail the
                // caller; other exceptions still propagate.
                Console.Error.WriteLine(line);
            }
            catch (IOException)
            {
            }
        }
    }

    private async Task ServeAsync(NamedPipeServerStream stream, CancellationToken cancellationToken)
    {
        using (stream)
        using (cancellationToken.Register(stream.Dispose))
        {
            // Kept per connection and reset by every hello, so a failed hello after a good one
            // drops the earlier authentication.
            var authenticated = false;
            try
            {
                // ReadFrameAsync returning null ends the session normally.
                while (await NamedPipeProtocol.ReadFrameAsync(stream, cancellationToken) is { } frame)
                {
                    byte[] reply;
                    if (NativeBridgeAuthorization.IsHello(frame))
                    {
                        // With no capability configured, no hello can succeed and the reply says
                        // capability_missing.
                        authenticated = capability is not null && NativeBridgeAuthorization.IsAuthorizedHello(frame, capability);
                        reply = NamedPipeProtocol.Reply(frame, authenticated,
                            authenticated ? "authenticated" : capability is null ? "capability_missing" : "authentication_failed");
                    }
                    else if (!authenticated && NamedPipeProtocol.MessageType(frame) != "status")
                    {
                        // Status is the only request answered without authentication; this check
                        // runs before the live gate, so an unauthenticated live submission gets
                        // authentication_required.
                        reply = NamedPipeProtocol.Reply(frame, false, "authentication_required");
                    }
                    else if (NativeBridgeAuthorization.IsLiveSubmission(frame)
                        && !NativeBridgeAuthorization.IsSyntheticSubmission(frame) && !liveReady())
                    {
                        // Synthetic submissions pass even while liveReady is false; real live ones
                        // are refused through the protocol's own reply.
                        reply = await protocol.RejectAsync(frame, "live_printing_disabled", cancellationToken);
                    }
                    else
                    {
                        reply = await protocol.HandleAsync(frame, cancellationToken);
                    }
                    await NamedPipeProtocol.WriteFrameAsync(stream, reply, cancellationToken);
                }
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                // Only the exception type is logged; errors raised during cancellation are caught
                // by the filter above and not logged.
                Log("pipe_client_closed", new { error = exception.GetType().Name });
            }
        }
    }
}
