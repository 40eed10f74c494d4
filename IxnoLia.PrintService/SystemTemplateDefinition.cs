namespace IxnoLia.PrintService;

/// <summary>
/// Immutable descriptor of a built-in template.
/// </summary>
public sealed record SystemTemplateDefinition(
    string Id,
    string DisplayName,
    decimal WidthMm,
    decimal HeightMm,
    bool Landscape)
{
    /// <summary>Snapshot of this template at the given printer resolution.</summary>
    public TemplateSnapshot Snapshot(int printerDpi) => new(
        Id, "1", Id, WidthMm, HeightMm, printerDpi, Landscape);

    /// <summary>Editable copy of this template under a new id.</summary>
    public EditableTemplateDraft DuplicateForCustomization(string customId) =>
        new(customId, Id, DisplayName, WidthMm, HeightMm, Landscape);
}
