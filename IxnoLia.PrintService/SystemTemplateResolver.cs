/*
 * Produces the template snapshot for one fixed template id and print geometry. The incoming event
 * does not affect the choice. A catalog definition is returned only when its stock width, height
 * and orientation equal the geometry's. The basic id falls back to a snapshot built from the
 * geometry itself, and any other id is rejected.
 */
namespace IxnoLia.PrintService;

public sealed class SystemTemplateResolver : ITemplateResolver
{
    public SystemTemplateResolver(PrintGeometry geometry, string templateId = "system-basic-v1")
    {
        _geometry = geometry;
        _templateId = templateId;
    }
    public ValueTask<TemplateSnapshot> ResolveAsync(CanonicalEvent value, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (SystemTemplateCatalog.Find(_templateId) is { } definition)
        {
            // The comparison is exact equality on the stock values. DPI is not compared, because
            // the definition's snapshot is produced at the geometry's DPI.
            if (_geometry.WidthMm != definition.WidthMm || _geometry.HeightMm != definition.HeightMm || _geometry.Landscape != definition.Landscape)
                throw new TemplateStockMismatchException(_templateId, _geometry, definition);
            return ValueTask.FromResult(definition.Snapshot(_geometry.Dpi));
        }
        // The basic id reaches this point only when the catalog has no definition for it.
        if (_templateId != "system-basic-v1")
            throw new ArgumentException("Unknown system template: " + _templateId, "templateId");
        return ValueTask.FromResult(new TemplateSnapshot("system-basic", "1", "system-basic-v1", _geometry.WidthMm, _geometry.HeightMm, _geometry.Dpi, _geometry.Landscape));
    }
    public const string TwoByOneId = "system-basic-2x1-v1";
    public const string SmallSlabId = "system-small-slab-v1";
    public const string FlipTwoByTwoId = "system-flip-2x2-v1";
    private PrintGeometry _geometry;
    private string _templateId;
}
