// STAND-IN (part of the backend stand-in): the role templates each account selected in the label designer.
// Every account starts with an auction template (schema v8, 50.8 x 25.4 mm, event text fields and a PNG logo)
// and no giveaway templates. POST /stub/accounts/{accountId}/live-templates/{role} with
// {"name": "...", "definition": {...}} publishes a new version of a role ({"selectionState":"missing"} clears it),
// standing in for the seller saving a template in the designer.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace IxnoLia.BackendStub;

public sealed partial class BackendStub
{
    private static readonly string[] TemplateRoles = { "auction", "followers_giveaway", "buyers_giveaway" };
    private const string SeedLogoPng = "iVBORw0KGgoAAAANSUhEUgAAADAAAAAwCAAAAAByaaZbAAABr0lEQVRIx52WoU4kQRCG/1kQhCFBoTBgDrMGRUKCWIIgwSA5MeqwYEDyCBiCGAQCngEzCQIwl8Nw+ggHCdmEBIEg6V2WBD7EAtnuntmZ3pLd9aW6/+quqgiFWS3QX8P+Uuvf5e+/dyaenp2fmxn1trGtkzWs7UbWsR1soJ3mHCJtFwJZwbmzfMAkhTdNTA7QjPtoEzc94KZEzhsHaJYmoGkBJi4FYtMLJKX+UtIDZBX8P9UVQLuSv9QGapJ0VBE4kiSgU9Ff6nQjnFUGzroRet7nGjCi+gv8kqRdeJzoARogMHIBbcPzlLTwBqtWCIPgygdqF3BeG7sFR48rBKkPaPoZtg7hftwGUmRn+QvQOrzC+6Jz6wRBPQ/QCcCeK1MdQZwLrAD8cIEYYRWmb2D0GuA0conCCPvw0IKNvAh5d1h6h+VNaDmHqheoNH4PB4pO4c+Qr1JOHo7h/5g0+QQ7fh78TK/C24Ik/YTXWS/TRtXN4LzWEuu+1oo/WpKyLhD04wS2Tv0sHaRqDFaXwitfeG0Nrt7h/SG8A4X3uPAuOkCfpsIkEPnTTP9ZIwodfz4AIEiAZsP2cKwAAAAASUVORK5CYII=";
    private readonly Dictionary<string, Dictionary<string, JsonObject>> templates = new(StringComparer.Ordinal);

    partial void MapTemplates()
    {
        Map("GET", "/ixnolia/helper/v1/live-templates", LiveTemplatesAsync);
        Map("POST", "/stub/accounts/([^/]+)/live-templates/([^/]+)", PublishTemplateAsync);
    }

    private Task LiveTemplatesAsync(HttpListenerContext context, Match match)
    {
        if (Authenticate(context) is not { } device) return Task.CompletedTask;
        JsonArray selections;
        lock (gate) selections = new JsonArray(TemplateRoles.Select(role => AccountTemplates(device.AccountId)[role].DeepClone()).ToArray());
        var selectionVersion = CanonicalHash(new JsonArray(selections.Select(item => (JsonNode)new JsonObject
        {
            ["role"] = item!["role"]!.DeepClone(),
            ["selectionState"] = item["selectionState"]!.DeepClone(),
            ["templateId"] = item["templateId"]?.DeepClone(),
            ["updatedAt"] = item["updatedAt"]?.DeepClone(),
            ["contentHash"] = item["contentHash"]?.DeepClone(),
        }).ToArray()));
        context.Response.Headers["ETag"] = $"\"{selectionVersion}\"";
        if (context.Request.Headers["If-None-Match"] == $"\"{selectionVersion}\"")
        {
            Write(context, 304, null);
            return Task.CompletedTask;
        }
        Write(context, 200, Encoding.UTF8.GetBytes(new JsonObject
        {
            ["schemaVersion"] = 1,
            ["accountId"] = device.AccountId,
            ["selectionVersion"] = selectionVersion,
            ["generatedAt"] = DateTimeOffset.UtcNow.ToString("O"),
            ["templates"] = selections,
        }.ToJsonString()));
        return Task.CompletedTask;
    }

    private Task PublishTemplateAsync(HttpListenerContext context, Match match)
    {
        var accountId = Uri.UnescapeDataString(match.Groups[1].Value);
        var role = Uri.UnescapeDataString(match.Groups[2].Value);
        var body = ReadJson(context) as JsonObject;
        if (!TemplateRoles.Contains(role) || body is null || (body["definition"] is not JsonObject && (string?)body["selectionState"] != "missing"))
        {
            Write(context, 400, new { code = "template_publish_invalid" });
            return Task.CompletedTask;
        }
        JsonObject published;
        lock (gate)
        {
            var account = AccountTemplates(accountId);
            var templateId = (string?)body["templateId"] ?? (string?)account[role]["templateId"] ?? $"tpl_{role}_{Token(4)}";
            published = account[role] = body["definition"] is JsonObject definition
                ? Selected(role, templateId, (string?)body["name"] ?? templateId, definition)
                : Missing(role);
        }
        Write(context, 200, new { role, templateId = (string?)published["templateId"], contentHash = (string?)published["contentHash"] });
        return Task.CompletedTask;
    }

    /// <summary>The account's current selection per role; callers hold <c>gate</c>.</summary>
    private Dictionary<string, JsonObject> AccountTemplates(string accountId)
    {
        if (!templates.TryGetValue(accountId, out var roles))
            templates[accountId] = roles = new Dictionary<string, JsonObject>(StringComparer.Ordinal)
            {
                ["auction"] = Selected("auction", $"tpl_auction_{Token(4)}", "Auction 2x1 with logo", SeedAuctionDefinition()),
                ["followers_giveaway"] = Missing("followers_giveaway"),
                ["buyers_giveaway"] = Missing("buyers_giveaway"),
            };
        return roles;
    }

    private static JsonObject SeedAuctionDefinition() => (JsonObject)JsonNode.Parse($$"""
        {"version":8,"coordinateUnit":"mm","eventType":"auction_sale","physicalSize":{"widthMm":50.8,"heightMm":25.4},
         "elements":[
          {"id":"logo","field":"logo","xMm":1,"yMm":1,"widthMm":11,"heightMm":11,"rotation":0,"imageData":"data:image/png;base64,{{SeedLogoPng}}","imageFit":"contain","imageMode":"threshold"},
          {"id":"number","field":"eventTypeNumber","xMm":13,"yMm":1,"widthMm":36.8,"heightMm":5,"rotation":0,"fontFamily":"Arial","fontSize":10,"fontWeight":"bold"},
          {"id":"item","field":"item","xMm":13,"yMm":6.5,"widthMm":36.8,"heightMm":9,"rotation":0,"fontFamily":"Arial","fontSize":9,"ellipsis":true},
          {"id":"winner","field":"winner","xMm":1,"yMm":17,"widthMm":30,"heightMm":7,"rotation":0,"fontFamily":"Arial","fontSize":10},
          {"id":"price","field":"price","xMm":31,"yMm":17,"widthMm":18.8,"heightMm":7,"rotation":0,"fontFamily":"Arial","fontSize":11,"fontWeight":"bold","textAlign":"right"}
         ]}
        """)!;

    private static JsonObject Missing(string role) => new()
    {
        ["role"] = role, ["selectionState"] = "missing", ["templateId"] = null, ["name"] = null, ["isSystem"] = false,
        ["updatedAt"] = null, ["templateSchemaVersion"] = null, ["contentHash"] = null, ["definition"] = null, ["assets"] = new JsonArray(),
    };

    /// <summary>A selected template with its asset manifest and content hash as the Helper checks them.</summary>
    private static JsonObject Selected(string role, string templateId, string name, JsonObject definition)
    {
        var assets = new JsonArray();
        foreach (var element in definition["elements"]?.AsArray() ?? new JsonArray())
        {
            if ((string?)element?["imageData"] is not { Length: > 0 } dataUrl) continue;
            var bytes = Convert.FromBase64String(dataUrl.Substring(dataUrl.IndexOf(',') + 1));
            var png = bytes.Length >= 24 && bytes[1] == (byte)'P';
            assets.Add(new JsonObject
            {
                ["elementId"] = (string?)element["id"],
                ["contentHash"] = "sha256:" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                ["mimeType"] = png ? "image/png" : "image/jpeg",
                ["widthPx"] = png ? BigEndian(bytes, 16) : JpegSize(bytes).Width,
                ["heightPx"] = png ? BigEndian(bytes, 20) : JpegSize(bytes).Height,
            });
        }
        var contentHash = CanonicalHash(new JsonObject { ["version"] = 8, ["definition"] = definition.DeepClone(), ["assets"] = assets.DeepClone() });
        return new JsonObject
        {
            ["role"] = role, ["selectionState"] = "selected", ["templateId"] = templateId, ["name"] = name, ["isSystem"] = false,
            ["updatedAt"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"), ["templateSchemaVersion"] = 8,
            ["contentHash"] = contentHash, ["definition"] = definition.DeepClone(), ["assets"] = assets,
        };
    }

    private static int BigEndian(byte[] value, int offset) => (value[offset] << 24) | (value[offset + 1] << 16) | (value[offset + 2] << 8) | value[offset + 3];

    private static (int Width, int Height) JpegSize(byte[] value)
    {
        for (var offset = 2; offset + 9 < value.Length; offset += 2 + ((value[offset + 2] << 8) | value[offset + 3]))
            if (value[offset + 1] is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                return ((value[offset + 7] << 8) | value[offset + 8], (value[offset + 5] << 8) | value[offset + 6]);
        return (0, 0);
    }

    /// <summary>sha256 over the canonical form: keys in ordinal order, no whitespace, numbers as written, minimal string escaping.</summary>
    private static string CanonicalHash(JsonNode value)
    {
        using var document = JsonDocument.Parse(value.ToJsonString());
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            WriteCanonical(writer, document.RootElement);
        return "sha256:" + Convert.ToHexString(SHA256.HashData(buffer.ToArray())).ToLowerInvariant();
    }

    private static void WriteCanonical(Utf8JsonWriter writer, JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            writer.WriteStartObject();
            foreach (var property in value.EnumerateObject().OrderBy(item => item.Name, StringComparer.Ordinal))
            {
                writer.WritePropertyName(property.Name);
                WriteCanonical(writer, property.Value);
            }
            writer.WriteEndObject();
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            writer.WriteStartArray();
            foreach (var item in value.EnumerateArray()) WriteCanonical(writer, item);
            writer.WriteEndArray();
        }
        else if (value.ValueKind == JsonValueKind.String) writer.WriteStringValue(value.GetString());
        else writer.WriteRawValue(value.GetRawText(), skipInputValidation: true);
    }
}
