using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace IxnoLia.PrintService.Templates;

/// <summary>
/// 1-bit copy of a rendered label. Built pixel by pixel because libgdiplus answers
/// Clone(…, Format1bppIndexed) with a 32bpp bitmap. libgdiplus also anti-aliases text whatever
/// the rendering hint, so grey above half coverage counts as ink to keep small text whole.
/// </summary>
public static class MonochromeBitmap
{
    /// <summary>
    /// On a 0–255 scale, luminance below 160 is ink. A 50% grey pixel composites to 127.5 and
    /// prints black.
    /// </summary>
    private const double BlackBelow = 160;

    public static Bitmap Clone(Bitmap source, Rectangle area)
    {
        var result = new Bitmap(area.Width, area.Height, PixelFormat.Format1bppIndexed);
        var palette = result.Palette.Entries;
        // The palette order is not assumed. This decides whether a white pixel sets its bit or
        // leaves it clear.
        var whiteIsOne = palette[1].GetBrightness() > palette[0].GetBrightness();
        var input = source.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var output = result.LockBits(new Rectangle(0, 0, area.Width, area.Height), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
            try
            {
                // Exactly Width × 4 bytes are read per row, skipping any stride padding in the
                // source.
                var pixels = new byte[area.Width * 4];
                var row = new byte[Math.Abs(output.Stride)];
                for (var y = 0; y < area.Height; y++)
                {
                    Marshal.Copy(IntPtr.Add(input.Scan0, y * input.Stride), pixels, 0, pixels.Length);
                    // Bits are only ever OR-ed in, so the row must start cleared.
                    Array.Clear(row, 0, row.Length);
                    for (var x = 0; x < area.Width; x++)
                    {
                        var alpha = pixels[x * 4 + 3] / 255.0;
                        // Bytes are BGRA. Alpha is composited over white, so a fully transparent
                        // pixel gives 255 and stays paper.
                        var luminance = (0.114 * pixels[x * 4] + 0.587 * pixels[x * 4 + 1] + 0.299 * pixels[x * 4 + 2]) * alpha + 255 * (1 - alpha);
                        // Pixels are packed MSB first: x = 10 goes to byte 1 with mask 0x20.
                        if (luminance >= BlackBelow == whiteIsOne) row[x >> 3] |= (byte)(0x80 >> (x & 7));
                    }
                    Marshal.Copy(row, 0, IntPtr.Add(output.Scan0, y * output.Stride), row.Length);
                }
            }
            finally { result.UnlockBits(output); }
        }
        finally { source.UnlockBits(input); }
        return result;
    }
}
