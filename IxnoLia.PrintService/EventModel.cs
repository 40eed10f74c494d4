using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxnoLia.PrintService;

/// <summary>Checks sale events before they become jobs; the snapshot and fingerprint the store keeps.</summary>
public static class EventValidation
{
    private static readonly HashSet<string> EventTypes = new(StringComparer.Ordinal) { "auction_sale", "giveaway", "follower_giveaway", "buyer_giveaway" };

    public static CanonicalEvent Parse(JsonElement payload)
    {
        // Arrays, strings and null fail here, before deserialising.
        if (payload.ValueKind != JsonValueKind.Object) throw new InvalidDataException("event_payload_invalid");
        CanonicalEvent? value;
        // Malformed shapes get the same code as a non-object payload.
        try { value = payload.Deserialize<CanonicalEvent>(JsonDefaults.Options); }
        catch (JsonException) { throw new InvalidDataException("event_payload_invalid"); }
        if (value is null) throw new InvalidDataException("event_payload_invalid");
        if (string.IsNullOrWhiteSpace(value.EventId)) throw new InvalidDataException("event_id_invalid");
        // The source is compared ordinally, so it must match exactly, including case.
        if (value.Source != "whatnot") throw new InvalidDataException("event_source_unsupported");
        if (value.EventType is null || !EventTypes.Contains(value.EventType)) throw new InvalidDataException("event_type_unsupported");
        return value;
    }

    public static string Snapshot(CanonicalEvent value) => JsonSerializer.Serialize(value, JsonDefaults.Options);

    /// <summary>Hash of the sale's content; when the extension saw it (DetectedAt) is not part of it.</summary>
    public static string Fingerprint(CanonicalEvent value) =>
        "sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Snapshot(value with { DetectedAt = null })))).ToLowerInvariant();
}

/// <summary>Events the Helper makes itself, such as the setup test label.</summary>
public static class SyntheticEvents
{
    /// <summary>
    /// Each call gets a fresh GUID, so repeated test prints are distinct events.
    /// </summary>
    public static CanonicalEvent ByName(string name) => name switch
    {
        "test-print" => new("synthetic-test-print-" + Guid.NewGuid().ToString("N"), "whatnot", "auction_sale", "test-print", 1,
            "IxnoLia test label", "ixnolia", 0m, "USD", 1, DateTimeOffset.UtcNow.ToString("O")),
        _ => throw new ArgumentOutOfRangeException(nameof(name), name, "unknown_synthetic_event")
    };
}

/// <summary>The job lifecycle: which state may follow which.</summary>
public static class JobStates
{
    /// <summary>
    /// States with no entry (printed, unknown_submission, permanent_failure) are terminal. An
    /// unknown prior state allows nothing.
    /// </summary>
    private static readonly Dictionary<string, string[]> Allowed = new(StringComparer.Ordinal)
    {
        ["received"] = new[] { "validated" },
        ["validated"] = new[] { "queued" },
        ["queued"] = new[] { "rendering" },
        ["rendering"] = new[] { "ready_to_submit", "retryable_failure" },
        ["ready_to_submit"] = new[] { "submitting", "retryable_failure" },
        ["submitting"] = new[] { "submitted", "unknown_submission", "retryable_failure" },
        ["submitted"] = new[] { "printed" },
        ["retryable_failure"] = new[] { "queued", "permanent_failure" },
    };

    public static bool CanTransition(string prior, string next) =>
        Allowed.TryGetValue(prior, out var states) && Array.IndexOf(states, next) >= 0;
}

/// <summary>The printable lines of a sale event.</summary>
public sealed record LabelFields(string? Heading, string? ItemTitle, string? Party, string? Price)
{
    /// <summary>
    /// Any type other than auction_sale is labelled Giveaway. Example: number 12, currency USD and
    /// price 5 give "Auction #12" and "USD 5.00". A null currency gives "5.00" after the trim, and
    /// a blank buyer gives no party line.
    /// </summary>
    public static LabelFields From(CanonicalEvent value) => new(
        (value.EventType == "auction_sale" ? "Auction" : "Giveaway") + (value.EventNumber is { } number ? $" #{number}" : ""),
        value.ItemTitle,
        string.IsNullOrWhiteSpace(value.BuyerUsername) ? null : "@" + value.BuyerUsername,
        value.Price is { } price ? $"{value.Currency} {price.ToString("0.00", CultureInfo.InvariantCulture)}".Trim() : null);
}
