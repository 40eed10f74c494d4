// STAND-IN (part of the backend stand-in): station heartbeats, usage accounting and the Helper update.
// Heartbeats are kept per device (last body, time, count). Usage events are stored once per account and
// usage_event_id and acknowledged; a repeat is acknowledged as a duplicate. The update manifest is signed
// with an Ed25519 key made when the stub starts, so only a Helper given UpdatePublicKey (a test) accepts it;
// the Helper's built-in key rejects it. The payload is a stand-in installer without an Authenticode signature.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace IxnoLia.BackendStub;

public sealed record StubHeartbeat(JsonObject Body, DateTimeOffset ReceivedAt, int Count);

public sealed partial class BackendStub
{
    private static readonly string[] UsageFields = { "usage_event_id", "event_id", "operation_id", "source", "print_type", "printed_at" };
    private readonly Dictionary<string, StubHeartbeat> heartbeats = new(StringComparer.Ordinal);
    private readonly Dictionary<string, JsonObject> usageEvents = new(StringComparer.Ordinal);
    private readonly Ed25519PrivateKeyParameters updateKey = new(new SecureRandom());

    public byte[] UpdatePublicKey => updateKey.GeneratePublicKey().GetEncoded();

    /// <summary>The Helper version the update manifest offers.</summary>
    public string UpdateVersion { get; set; } = "2.1.0";

    public IReadOnlyDictionary<string, StubHeartbeat> Heartbeats
    {
        get { lock (gate) return new Dictionary<string, StubHeartbeat>(heartbeats); }
    }

    public IReadOnlyList<JsonObject> UsageEvents
    {
        get { lock (gate) return usageEvents.Values.ToArray(); }
    }

    partial void MapStation()
    {
        Map("POST", "/ixnolia/helper/v1/station/heartbeat", HeartbeatAsync);
        Map("POST", "/ixnolia/helper/v1/usage-events", UsageEventAsync);
        Map("GET", "/ixnolia/helper/v1/helper-update/manifest", UpdateManifestAsync);
        Map("GET", "/ixnolia/helper/v1/helper-update/download/([0-9]+\\.[0-9]+\\.[0-9]+)", UpdateDownloadAsync);
    }

    private Task HeartbeatAsync(HttpListenerContext context, Match match)
    {
        if (Authenticate(context) is not { } device) return Task.CompletedTask;
        if (ReadJson(context) is not JsonObject body || body["helper_version"] is null || body["printers"] is not JsonArray)
        {
            Write(context, 400, new { code = "heartbeat_invalid" });
            return Task.CompletedTask;
        }
        var now = DateTimeOffset.UtcNow;
        lock (gate)
        {
            heartbeats.TryGetValue(device.DeviceId, out var prior);
            heartbeats[device.DeviceId] = new StubHeartbeat(body, now, (prior?.Count ?? 0) + 1);
        }
        Console.WriteLine($"stub: heartbeat from {device.DeviceId}");
        Write(context, 200, new { device_id = device.DeviceId, received_at = now.ToString("O") });
        return Task.CompletedTask;
    }

    private Task UsageEventAsync(HttpListenerContext context, Match match)
    {
        if (Authenticate(context) is not { } device) return Task.CompletedTask;
        if (ReadJson(context) is not JsonObject body
            || UsageFields.Any(field => body[field] is not JsonValue value || !value.TryGetValue<string>(out var text) || text.Length == 0)
            || body["quantity"] is not JsonValue quantity || !quantity.TryGetValue<int>(out var count) || count < 1)
        {
            Write(context, 400, new { code = "usage_event_invalid" });
            return Task.CompletedTask;
        }
        var id = (string)body["usage_event_id"]!;
        bool duplicate;
        lock (gate)
        {
            duplicate = usageEvents.ContainsKey(device.AccountId + "|" + id);
            if (!duplicate)
            {
                body["device_id"] = device.DeviceId;
                body["recorded_at"] = DateTimeOffset.UtcNow.ToString("O");
                usageEvents[device.AccountId + "|" + id] = body;
            }
        }
        Console.WriteLine($"stub: usage event {id} {(duplicate ? "duplicate" : "recorded")}");
        Write(context, 200, new { usage_event_id = id, status = duplicate ? "duplicate" : "recorded" });
        return Task.CompletedTask;
    }

    private Task UpdateManifestAsync(HttpListenerContext context, Match match)
    {
        if (Authenticate(context) is null) return Task.CompletedTask;
        var version = UpdateVersion;
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version,
            download_url = $"{BaseAddress}ixnolia/helper/v1/helper-update/download/{version}",
            sha256 = Convert.ToHexString(SHA256.HashData(UpdatePayload(version))).ToLowerInvariant()
        });
        var signer = new Ed25519Signer();
        signer.Init(true, updateKey);
        signer.BlockUpdate(manifest, 0, manifest.Length);
        Write(context, 200, new
        {
            manifest = Convert.ToBase64String(manifest),
            signature = Convert.ToBase64String(signer.GenerateSignature())
        });
        return Task.CompletedTask;
    }

    private Task UpdateDownloadAsync(HttpListenerContext context, Match match)
    {
        var version = match.Groups[1].Value;
        if (version != UpdateVersion) Write(context, 404, new { code = "update_not_found" });
        else Write(context, 200, UpdatePayload(version), "application/octet-stream");
        return Task.CompletedTask;
    }

    private static byte[] UpdatePayload(string version) =>
        Encoding.UTF8.GetBytes($"IxnoLia Print Helper {version} installer (backend stand-in payload)\n");
}
