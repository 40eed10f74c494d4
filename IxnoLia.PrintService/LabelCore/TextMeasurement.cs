using System.Drawing;

namespace IxnoLia.PrintService.LabelCore;

/// <summary>
/// One shared GDI+ surface for text measurement. It measures in pixels at its own resolution,
/// because libgdiplus answers in 96-dpi pixels whatever the page unit.
/// </summary>
internal static class TextMeasurement
{
    private static readonly object Gate = new();
    private static Graphics? surface;

    public static decimal WidthMm(string value, Font font, StringFormat format)
    {
        // GDI+ Graphics objects do not support concurrent use, so every measurement goes through
        // Gate.
        lock (Gate)
        {
            if (surface is null)
            {
                surface = Graphics.FromImage(new Bitmap(1, 1));
                surface.PageUnit = GraphicsUnit.Pixel;
                surface.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            }
            // Pixels to millimetres at the surface resolution: 192 px at 96 dpi gives 50.8 mm.
            return (decimal)surface.MeasureString(value, font, PointF.Empty, format).Width * 25.4M / (decimal)surface.DpiX;
        }
    }
}
