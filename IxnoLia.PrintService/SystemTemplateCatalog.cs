/*
 * Holds the fixed set of three built-in label templates with their sizes, and finds one by id,
 * giving null when none matches. The exception reports a template that does not fit a print
 * geometry under a fixed code, and keeps the template id, the geometry and the template for the
 * caller.
 */
namespace IxnoLia.PrintService;

/// <summary>The built-in label templates and the stock each one is drawn for.</summary>
public static class SystemTemplateCatalog
{
    public static IReadOnlyList<SystemTemplateDefinition> All { get; } = new[]
    {
        new SystemTemplateDefinition(SystemTemplateResolver.TwoByOneId, "IxnoLia 2×1", 50.8m, 25.4m, false),
        new SystemTemplateDefinition(SystemTemplateResolver.SmallSlabId, "IxnoLia Small Slab", 25m, 12.5m, false),
        new SystemTemplateDefinition(SystemTemplateResolver.FlipTwoByTwoId, "IxnoLia Flip 2×2", 50.8m, 50.8m, false),
    };

    /// <summary>
    /// Plain string equality, so matching is ordinal and case-sensitive; with a duplicate id the
    /// first entry would win.
    /// </summary>
    public static SystemTemplateDefinition? Find(string id) => All.FirstOrDefault(template => template.Id == id);
}

/// <summary>Editable copy of a system template under a new id.</summary>
public sealed record EditableTemplateDraft(string Id, string BaseTemplateId, string DisplayName, decimal WidthMm, decimal HeightMm, bool Landscape);

public sealed class TemplateStockMismatchException(string templateId, PrintGeometry geometry, SystemTemplateDefinition template)
    : InvalidOperationException("template_stock_mismatch")
{
    public string Code => "template_stock_mismatch";
    public string TemplateId { get; } = templateId;
    public PrintGeometry Geometry { get; } = geometry;
    public SystemTemplateDefinition Template { get; } = template;
}
