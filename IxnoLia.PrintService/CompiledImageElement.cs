/*
 * Immutable image element of a compiled template, holding its asset reference, source pixel size
 * and rendering options, and passing position, size and rotation to the base record.
 */
namespace IxnoLia.PrintService;

public sealed record CompiledImageElement(
    string Id,
    string Field,
    decimal XMm,
    decimal YMm,
    decimal WidthMm,
    decimal HeightMm,
    decimal Rotation,
    string AssetHash,
    string AssetPath,
    string MimeType,
    int SourceWidthPx,
    int SourceHeightPx,
    string Fit,
    string Mode,
    int Threshold,
    string HorizontalAlign,
    string VerticalAlign,
    bool Watermark,
    decimal Opacity) : CompiledTemplateElement(Id, XMm, YMm, WidthMm, HeightMm, Rotation);
