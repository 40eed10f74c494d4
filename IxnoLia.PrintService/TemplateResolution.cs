/*
 * Turns a compiled text element's field name into display text, using values from a context built
 * from a canonical event and a role. Resolve dispatches on the field, private helpers format event
 * types, prices and timestamps with invariant culture, and an unknown field raises a template
 * compilation error.
 */
using System.Globalization;

namespace IxnoLia.PrintService;

public sealed record TemplateFieldContext(
    string Role,
    long? EventNumber = null,
    string? Item = null,
    string? Winner = null,
    decimal? Price = null,
    string? Currency = null,
    long? Quantity = null,
    string? SaleDateTime = null)
{
    /// <summary>
    /// Buyer username becomes the winner and the detection time becomes the sale time.
    /// </summary>
    public static TemplateFieldContext From(CanonicalEvent value, string role) =>
        new(role, value.EventNumber, value.ItemTitle, value.BuyerUsername, value.Price,
            value.Currency, value.Quantity, value.DetectedAt);
}

public static class TemplateFieldResolver
{
    /// <summary>
    /// A missing value yields an empty string instead of failing, so eventTypeNumber for role
    /// "auction" with number 12 gives "Auction #12", and with no number just "Auction".
    /// </summary>
    public static string Resolve(CompiledTextElement element, TemplateFieldContext context) =>
        element.Field switch
        {
            "text" or "title" => element.StaticText ?? "",
            "eventNumber" => context.EventNumber is { } number ? $"#{number}" : "",
            "eventTypeNumber" => Join(EventType(context.Role), context.EventNumber is { } number ? $"#{number}" : ""),
            "price" => Price(context.Price, context.Currency),
            "item" => context.Item ?? "",
            "winner" => context.Winner ?? "",
            "quantity" => context.Quantity?.ToString(CultureInfo.InvariantCulture) ?? "",
            "auctionType" => EventType(context.Role),
            "saleDateTime" => Timestamp(context.SaleDateTime),
            "itemType" or "sellerHandle" or "showTitle" => "",
            _ => throw new TemplateCompilationException("unsupported_template_field"),
        };

    /// <summary>
    /// Empty parts are dropped so that a missing half leaves no stray space.
    /// </summary>
    private static string Join(string left, string right) =>
        string.Join(" ", new[] { left, right }.Where(value => value.Length > 0));

    private static string EventType(string role) => role switch
    {
        "auction" => "Auction",
        "followers_giveaway" => "Followers Giveaway",
        "buyers_giveaway" => "Buyers Giveaway",
        _ => "",
    };

    private static string Price(decimal? amount, string? currency)
    {
        if (amount is null)
        {
            return "";
        }

        // Codes are matched case-insensitively, so 3.5 with "cad" renders as "CA$3.50", while
        // unlisted codes are prefixed exactly as given, followed by a space.
        var prefix = currency?.ToUpperInvariant() switch
        {
            "USD" => "$",
            "CAD" => "CA$",
            "GBP" => "£",
            "EUR" => "€",
            null or "" => "",
            _ => currency + " ",
        };
        return prefix + amount.Value.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Input without an offset is read as UTC, and every result is shown in UTC, while null or
    /// unparseable input yields an empty string.
    /// </summary>
    private static string Timestamp(string? value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var instant)
            ? instant.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture) : "";
}
