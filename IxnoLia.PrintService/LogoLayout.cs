/*
 * Fits a source size inside a bounding rectangle without changing its aspect ratio, and centres
 * the result on both axes. By default it only shrinks the source, never enlarges it.
 */
using System.Drawing;

namespace IxnoLia.PrintService;

public static class LogoLayout
{
    public static RectangleF Contain(SizeF source, RectangleF bounds, bool allowUpscale = false)
    {
        if (!float.IsFinite(source.Width) || !float.IsFinite(source.Height) || source.Width <= 0 || source.Height <= 0 ||
            !float.IsFinite(bounds.Width) || !float.IsFinite(bounds.Height) || bounds.Width <= 0 || bounds.Height <= 0)
            throw new ArgumentOutOfRangeException(nameof(source), "Logo and logo bounds must have positive finite dimensions.");
        // The smaller of the two axis ratios wins, so both sides fit. For example, 200×100 in
        // 100×100 bounds gives ratios 0.5 and 1, so the scale is 0.5. That yields 100×50, offset
        // 25 down. The cap of 1 blocks growth unless upscaling is allowed.
        var scale = Math.Min(allowUpscale ? float.PositiveInfinity : 1, Math.Min(bounds.Width / source.Width, bounds.Height / source.Height));
        var width = source.Width * scale; var height = source.Height * scale;
        return new(bounds.X + (bounds.Width - width) / 2, bounds.Y + (bounds.Height - height) / 2, width, height);
    }
}
