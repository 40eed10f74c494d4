/*
 * Chooses the four text lines for the two-by-one label. Synthetic test-print events show a fixed
 * heading, the template id and the stock size. Other events take heading, title, party and price
 * from the label fields.
 */
namespace IxnoLia.PrintService;

public sealed record TwoByOneFields(string? Heading, string? Title, string? Party, string? Footer)
{
    public static TwoByOneFields From(CanonicalEvent value, TemplateSnapshot template)
    {
        if (value.EventId?.StartsWith("synthetic-test-print-", StringComparison.Ordinal) == true)
            return new("IxnoLia Test", template.Id, $"{template.WidthMm} × {template.HeightMm} mm", null);
        var fields = LabelFields.From(value);
        // A missing heading becomes an empty string, while the other fields may stay null.
        return new(fields.Heading ?? "", fields.ItemTitle, fields.Party, fields.Price);
    }
}
