using System.Drawing;
using IxnoLia.PrintService.LabelCore;

namespace IxnoLia.PrintService;

/// <summary>GDI+ fonts, formats and measurements shared by template compilation, layout and rendering.</summary>
public static class GdiTextLayout
{
    /// <summary>
    /// 25.4 mm per inch over 72 points per inch, so 1 pt is about 0.3528 mm.
    /// </summary>
    private static readonly decimal MmPerPoint = 25.4M / 72M;
    private static readonly decimal DesignerLineHeight = 1.2M;

    public static Font Font(string family, decimal pt, bool bold, bool italic, bool underline) =>
        new(family, (float)pt,
            (bold ? FontStyle.Bold : FontStyle.Regular) | (italic ? FontStyle.Italic : FontStyle.Regular) | (underline ? FontStyle.Underline : FontStyle.Regular),
            GraphicsUnit.Point);

    public static StringFormat Format(string horizontalAlign, string verticalAlign, bool noWrap, bool lineLimit)
    {
        // GenericTypographic adds no padding. Trailing spaces are measured so widths include them.
        var format = new StringFormat(StringFormat.GenericTypographic)
        {
            Alignment = Alignment(horizontalAlign),
            LineAlignment = Alignment(verticalAlign),
            Trimming = StringTrimming.None
        };
        format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces
            | (noWrap ? StringFormatFlags.NoWrap : 0) | (lineLimit ? StringFormatFlags.LineLimit : 0);
        return format;
    }

    /// <summary>
    /// Example: 10 pt gives 10 × 0.3528 × 1.2 ≈ 4.23 mm per line.
    /// </summary>
    public static decimal DesignerLineHeightMm(decimal pt) => pt * MmPerPoint * DesignerLineHeight;

    public static decimal MeasureWidthMm(string value, string fontFamily, decimal pt, bool bold, bool italic, bool underline)
    {
        using var font = Font(fontFamily, pt, bold, italic, underline);
        // No wrapping, so the result is the width of a single line.
        using var format = Format("left", "top", true, false);
        return TextMeasurement.WidthMm(value, font, format);
    }

    /// <summary>
    /// Unknown values fall back to Near, meaning left or top.
    /// </summary>
    private static StringAlignment Alignment(string value) => value switch
    {
        "center" or "middle" => StringAlignment.Center,
        "right" or "bottom" => StringAlignment.Far,
        _ => StringAlignment.Near
    };
}
