namespace IxnoLia.PrintService;

/// <summary>
/// One rendered text element. Positions and sizes are in millimetres.
/// </summary>
public sealed record CompiledTextElement(
    string Id,
    string? Field,
    string? StaticText,
    decimal XMm,
    decimal YMm,
    decimal WidthMm,
    decimal HeightMm,
    decimal Rotation,
    string? DeclaredFontFamily,
    string? FontFamily,
    decimal FontPt,
    bool Bold,
    bool Italic,
    bool Underline,
    string HorizontalAlign,
    string VerticalAlign,
    bool AutoFit,
    int MaxLines,
    decimal LineSpacingMm,
    bool Ellipsis,
    string? FrameStyle,
    decimal FrameWidthMm,
    decimal FramePaddingMm) : CompiledTemplateElement(Id, XMm, YMm, WidthMm, HeightMm, Rotation);
