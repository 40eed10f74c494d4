// STAND-IN: a small working replacement for the IxnoLia backend (the real server cannot be had here).
// It serves, on 127.0.0.1 only, the endpoints the Helper's clients call under ixnolia/helper/v1/,
// with real in-memory state: pairing, device tokens, live authorization, templates, heartbeat, usage, updates.
// The account it pairs is unpaid: live authorization is refused (403 entitlement_denied) unless a test's own call entitles it.
// Start: mono IxnoLia.BackendStub.exe [port] [--pairing-lifetime SECONDS] [--authorization-lifetime SECONDS]   (default 5080); point the Helper at it with
// IXNOLIA_HELPER_API=http://127.0.0.1:5080/
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace IxnoLia.BackendStub;

public static class Program
{
    public static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
        using var stub = new BackendStub(port);
        var pairingLifetime = Array.IndexOf(args, "--pairing-lifetime");
        if (pairingLifetime > 0) stub.PairingLifetime = TimeSpan.FromSeconds(int.Parse(args[pairingLifetime + 1]));
        var authorizationLifetime = Array.IndexOf(args, "--authorization-lifetime");
        if (authorizationLifetime > 0) stub.AuthorizationLifetime = TimeSpan.FromSeconds(int.Parse(args[authorizationLifetime + 1]));
        stub.Start();
        Console.WriteLine($"IxnoLia backend stand-in listening on {stub.BaseAddress}");
        Thread.Sleep(Timeout.Infinite);
    }
}

/// <summary>One paired Helper installation.</summary>
public sealed class StubDevice
{
    public required string DeviceId { get; init; }
    public required string AccountId { get; init; }
    public required string Token { get; init; }
    public bool Revoked { get; set; }
}

public sealed partial class BackendStub : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly List<(string Method, Regex Path, Func<HttpListenerContext, Match, Task> Handler)> routes = new();
    private readonly object gate = new();
    private readonly Dictionary<string, StubDevice> devices = new(StringComparer.Ordinal);

    public BackendStub(int port)
    {
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add(BaseAddress.ToString());
        MapAccount();
        MapTemplates();
        MapStation();
    }

    public Uri BaseAddress { get; }

    partial void MapAccount();
    partial void MapTemplates();
    partial void MapStation();

    public void Start()
    {
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) when (!listener.IsListening) { return; }
                catch (HttpListenerException) { return; }
                _ = Task.Run(() => HandleAsync(context));
            }
        });
    }

    public void Dispose()
    {
        if (listener.IsListening) listener.Stop();
        listener.Close();
    }

    private void Map(string method, string pattern, Func<HttpListenerContext, Match, Task> handler) =>
        routes.Add((method, new Regex("^" + pattern + "$", RegexOptions.CultureInvariant), handler));

    private async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            var path = context.Request.Url!.AbsolutePath;
            foreach (var (method, pattern, handler) in routes)
            {
                var match = pattern.Match(path);
                if (match.Success && method == context.Request.HttpMethod)
                {
                    await handler(context, match);
                    return;
                }
            }
            Write(context, 404, new { code = "not_found" });
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine($"stub: {exception.GetType().Name}: {exception.Message}");
            try { Write(context, 500, new { code = "stub_error" }); } catch (Exception) { }
        }
    }

    /// <summary>The device whose bearer token the request carries, or null after writing 401.</summary>
    private StubDevice? Authenticate(HttpListenerContext context)
    {
        var header = context.Request.Headers["Authorization"];
        var token = header is not null && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7) : null;
        StubDevice? device = null;
        lock (gate)
        {
            if (token is not null && devices.TryGetValue(token, out var found) && !found.Revoked) device = found;
        }
        if (device is null) Write(context, 401, new { code = "helper_credential_invalid" });
        return device;
    }

    private static JsonNode? ReadJson(HttpListenerContext context)
    {
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        var text = reader.ReadToEnd();
        return text.Length == 0 ? null : JsonNode.Parse(text);
    }

    private static void Write(HttpListenerContext context, int status, object? body, string contentType = "application/json")
    {
        var bytes = body switch
        {
            null => Array.Empty<byte>(),
            byte[] raw => raw,
            _ => JsonSerializer.SerializeToUtf8Bytes(body),
        };
        context.Response.StatusCode = status;
        if (bytes.Length > 0) context.Response.ContentType = contentType;
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }
}
