/*
 * Renders a label into a one-bit BMP and returns its bytes with a lowercase hex SHA-256 hash of
 * those bytes. A label is drawn either from one of four built-in layouts chosen by template id, or
 * from a compiled plan of image and text elements placed in millimetres. Both paths draw onto a
 * white 32-bit ARGB bitmap sized from the template's millimetre size and dpi. They then clone it
 * through MonochromeBitmap, rewrite each row's padding bits to white, and save it as BMP. The
 * optional logo data URL is kept once and decoded again on every brand-mark draw; a line-drawn
 * glyph replaces it when it is absent or undecodable.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using IxnoLia.PrintService.Templates;

namespace IxnoLia.PrintService;

/// <summary>
/// Sealed renderer; all work is synchronous, and both render methods return an already completed
/// ValueTask.
/// </summary>
public sealed class WindowsLabelRenderer(string? logoDataUrl = null) : ILabelRenderer
{
    /// <summary>
    /// Logo as a data URL; only the text after its first comma is base64-decoded, and null means
    /// the fallback glyph.
    /// </summary>
    private string? brandMark = logoDataUrl;

    /// <summary>
    /// Largest difference allowed between a plan's size and its template's size, e.g. 50.805 mm
    /// against 50.8 mm passes, 50.82 mm fails.
    /// </summary>
    private static readonly decimal CompiledStockToleranceMm = 0.01m;

    public ValueTask<RenderArtifact> RenderAsync(
        CanonicalEvent value, TemplateSnapshot template, CancellationToken cancellationToken)
    {
        // Cancellation is checked only here; the built-in layouts then draw without further
        // checks.
        cancellationToken.ThrowIfCancellationRequested();
        var width = PhysicalSize.Pixels(template.WidthMm, template.Dpi);
        var height = PhysicalSize.Pixels(template.HeightMm, template.Dpi);
        // The product is taken in long so large sides cannot overflow int; e.g. 5000 x 4000 =
        // 20,000,000 passes, 5000 x 4001 fails, capping the ARGB buffer near 80 MB.
        if ((long)width * height > 20_000_000) throw new InvalidOperationException("render_dimensions_too_large");
        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        bitmap.SetResolution(template.Dpi, template.Dpi);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            // Single-bit grid-fitted text and no smoothing keep glyph and line edges pure black or
            // white, so the later one-bit conversion does not have to threshold grey fringes.
            graphics.Clear(Color.White); graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit; graphics.SmoothingMode = SmoothingMode.None;
            // Ids are matched exactly; the three newer layouts check their own fixed geometry,
            // while the legacy one lays out against whatever pixel size was computed here.
            if (template.Id is "system-basic-2x1-v1") DrawTwoByOne(graphics, value, template);
            else if (template.Id is "system-small-slab-v1") DrawSmallSlab(graphics, value, template);
            else if (template.Id is "system-flip-2x2-v1") DrawFlipTwoByTwo(graphics, value, template);
            else if (template.Id is "system-basic") DrawLegacy(graphics, value, template, width, height);
            else throw new InvalidOperationException($"unknown_template: {template.Id}");
        }
        // The dpi is set again on the converted copy so the saved BMP carries the template
        // resolution.
        using var monochrome = MonochromeBitmap.Clone(bitmap, new Rectangle(0,0,width,height)); monochrome.SetResolution(template.Dpi, template.Dpi);
        // Padding bits are rewritten before saving so leftover data in unused row bits does not
        // reach the saved bytes or the hash.
        NormalizeMonochromePadding(monochrome);
        using var stream = new MemoryStream();
        monochrome.Save(stream, ImageFormat.Bmp);
        // The hash covers the exact saved BMP bytes, header included.
        var bytes = stream.ToArray(); var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        return ValueTask.FromResult(new RenderArtifact(bytes, "image/bmp;depth=1", hash, width, height, template.Dpi,
            template.WidthMm, template.HeightMm, template.Landscape));
    }

    /// <summary>
    /// Draws a compiled plan against a template that only supplies dpi and stock size; every
    /// element position and size is in millimetres and is converted with MmPixels.
    /// </summary>
    public ValueTask<RenderArtifact> RenderCompiledTemplateAsync(
        LabelPlan plan,
        TemplateSnapshot template,
        ILabelPlanAssetSource assets,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Landscape templates are always rejected here, so the artifact below reports landscape as
        // false.
        if (Math.Abs(plan.WidthMm - template.WidthMm) > CompiledStockToleranceMm ||
            Math.Abs(plan.HeightMm - template.HeightMm) > CompiledStockToleranceMm ||
            template.Landscape)
        {
            throw new InvalidOperationException("template_stock_mismatch");
        }
        // Pixel size comes from the plan, which the check above keeps within 0.01 mm of the
        // template.
        var width = PhysicalSize.Pixels(plan.WidthMm, template.Dpi);
        var height = PhysicalSize.Pixels(plan.HeightMm, template.Dpi);
        if ((long)width * height > 20_000_000) throw new InvalidOperationException("render_dimensions_too_large");
        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        bitmap.SetResolution(template.Dpi, template.Dpi);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.White);
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
            graphics.SmoothingMode = SmoothingMode.None;
            graphics.CompositingMode = CompositingMode.SourceOver;
            // All image elements are drawn before any text element, whatever their order in
            // Elements, so text always lands on top; elements of other types are ignored.
            foreach (var image in plan.Elements.OfType<LabelPlanImageElement>())
            {
                // Cancellation is checked before each element, so a long plan can stop between
                // elements.
                cancellationToken.ThrowIfCancellationRequested();
                DrawCompiledImage(graphics, image, template.Dpi, assets);
            }
            foreach (var text in plan.Elements.OfType<LabelPlanTextElement>())
            {
                cancellationToken.ThrowIfCancellationRequested();
                DrawCompiledText(graphics, text, template.Dpi);
            }
        }
        using var monochrome = MonochromeBitmap.Clone(bitmap, new Rectangle(0, 0, width, height));
        monochrome.SetResolution(template.Dpi, template.Dpi);
        NormalizeMonochromePadding(monochrome);
        using var stream = new MemoryStream();
        monochrome.Save(stream, ImageFormat.Bmp);
        var bytes = stream.ToArray();
        return ValueTask.FromResult(new RenderArtifact(bytes, "image/bmp;depth=1",
            Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), width, height, template.Dpi,
            plan.WidthMm, plan.HeightMm, false));
    }

    /// <summary>
    /// Draws one text element inside its clip rectangle, rotated about its own centre, with an
    /// optional frame, leaving the graphics state as it found it.
    /// </summary>
    private static void DrawCompiledText(Graphics graphics, LabelPlanTextElement element, int dpi)
    {
        // A clip with zero or negative width or height makes the element invisible, so nothing is
        // drawn.
        if (element.Clip.WidthMm <= 0 || element.Clip.HeightMm <= 0) return;
        // Clip and rotation are undone in the finally block, including on the early return below,
        // so they never leak into the next element.
        var oldState = graphics.Save();
        try
        {
            graphics.SetClip(PixelRectangle(element.Clip.XMm, element.Clip.YMm,
                element.Clip.WidthMm, element.Clip.HeightMm, dpi));
            var bounds = PixelRectangle(element.XMm, element.YMm, element.WidthMm, element.HeightMm, dpi);
            // The clip was set before rotating, so it stays in unrotated label coordinates while
            // the text and frame turn.
            RotateAround(graphics, bounds, element.Rotation);
            DrawFrame(graphics, bounds, element, dpi);
            // Text is inset by frame padding plus frame width when a frame is drawn; e.g. 1 mm
            // padding and 0.5 mm width at 203 dpi give about 11.99 px on each side.
            var frameInset = MmPixels(element.FrameStyle == "none" ? 0 :
                element.FramePaddingMm + element.FrameWidthMm, dpi);
            var textBounds = RectangleF.Inflate(bounds, -frameInset, -frameInset);
            // A frame thicker than the box leaves no room, and the text is dropped rather than
            // drawn outside it.
            if (textBounds.Width <= 0 || textBounds.Height <= 0) return;
            using var font = GdiTextLayout.Font(element.FontFamily, element.FontPt,
                element.Bold, element.Italic, element.Underline);
            using var brush = new SolidBrush(Color.Black);
            // Native rendering keeps the caller's authored line breaks.
            var lines = element.Text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
            // A single line is laid out by one DrawString with the element's vertical alignment;
            // several lines go through the per-line layout.
            if (lines.Length == 1)
            {
                using var format = GdiTextLayout.Format(element.HorizontalAlign,
                    element.VerticalAlign, false, true);
                graphics.DrawString(element.Text, font, brush, textBounds, format);
            }
            else
            {
                DrawDesignerWrappedText(graphics, lines, font, brush, textBounds,
                    element, dpi);
            }
        }
        catch (ArgumentException)
        {
            throw new InvalidDataException("template_font_unavailable");
        }
        finally
        {
            graphics.Restore(oldState);
        }
    }

    /// <summary>
    /// Stacks authored lines at a fixed pitch derived from the font size plus the element's extra
    /// line spacing, rather than from GDI+ line metrics.
    /// </summary>
    private static void DrawDesignerWrappedText(
        Graphics graphics, IReadOnlyList<string> lines, Font font, Brush brush,
        RectangleF bounds, LabelPlanTextElement element, int dpi)
    {
        var lineHeight = MmPixels(
            GdiTextLayout.DesignerLineHeightMm(element.FontPt) + element.LineSpacingMm, dpi);
        // If the stack is taller than the box it starts at the top and the element clip cuts the
        // overflow; e.g. 3 lines x 20 px in 50 px start at Top, while 30 px in 50 px with middle
        // alignment start at Top + 10.
        var contentHeight = lineHeight * lines.Count;
        var y = contentHeight > bounds.Height
            ? bounds.Top
            : element.VerticalAlign switch
            {
                "bottom" => bounds.Bottom - contentHeight,
                "middle" => bounds.Top + ((bounds.Height - contentHeight) / 2f),
                _ => bounds.Top,
            };
        // Each line box is at least the font's glyph height so tall glyphs are not cut when the
        // pitch is smaller, while lines still advance by lineHeight.
        var glyphHeight = font.GetHeight(graphics);
        using var lineFormat = GdiTextLayout.Format(element.HorizontalAlign, "top", true, false);
        for (var i = 0; i < lines.Count; i++)
        {
            var lineBounds = new RectangleF(bounds.Left, (y + (i * lineHeight)), bounds.Width,
                Math.Max(lineHeight, glyphHeight));
            graphics.DrawString(lines[i], font, brush, lineBounds, lineFormat);
        }
    }

    /// <summary>
    /// Loads, checks and converts one image asset, then draws it fitted into its element box under
    /// the element clip and rotation.
    /// </summary>
    private static void DrawCompiledImage(
        Graphics graphics, LabelPlanImageElement element, int dpi, ILabelPlanAssetSource assets)
    {
        if (element.Clip.WidthMm <= 0 || element.Clip.HeightMm <= 0) return;
        Image source;
        try
        {
            // The asset stream is read-only and disposed once the image has been copied out.
            using var asset = new MemoryStream(assets.Read(element.AssetPath, element.AssetHash), writable: false);
            using var decoded = Image.FromStream(asset, useEmbeddedColorManagement: false,
                validateImageData: true);
            // The decoded size must equal the size recorded in the plan, so a changed asset is
            // rejected instead of being drawn.
            if (decoded.Width != element.SourceWidthPx || decoded.Height != element.SourceHeightPx)
                throw new InvalidDataException("template_asset_dimensions_changed");
            // The copy owns its pixels, so it stays usable after the stream and decoded image are
            // disposed.
            source = new Bitmap(decoded);
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException or IOException)
        {
            throw new InvalidDataException("template_asset_unreadable", ex);
        }
        using (source)
        using (var thermal = ThermalImage(source, element.Mode, element.Threshold, element.Opacity))
        {
            var oldState = graphics.Save();
            try
            {
                graphics.SetClip(PixelRectangle(element.Clip.XMm, element.Clip.YMm, element.Clip.WidthMm, element.Clip.HeightMm, dpi));
                var bounds = PixelRectangle(element.XMm, element.YMm, element.WidthMm, element.HeightMm, dpi);
                RotateAround(graphics, bounds, element.Rotation);
                // The placement is rounded to whole pixels before drawing.
                var fitted = LogoLayout.Contain(new SizeF(thermal.Width, thermal.Height), bounds, true);
                // Interpolation settings are set inside the saved state, so they are restored with
                // the clip and transform.
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.DrawImage(thermal, Rectangle.Round(fitted), 0, 0, thermal.Width, thermal.Height,
                    GraphicsUnit.Pixel);
            }
            finally
            {
                graphics.Restore(oldState);
            }
        }
    }

    /// <summary>
    /// Returns a new opaque greyscale copy of the image, hard-thresholded for the threshold and
    /// black-white modes and otherwise lightened by opacity; the caller disposes it.
    /// </summary>
    private static Bitmap ThermalImage(Image source, string mode, int threshold, decimal opacity)
    {
        // Drawing onto a white-cleared copy flattens transparency onto white and fixes the byte
        // layout at BGRA.
        var copy = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(copy))
        {
            graphics.Clear(Color.White);
            graphics.CompositingMode = CompositingMode.SourceOver;
            graphics.DrawImage(source, 0, 0, source.Width, source.Height);
        }
        var data = copy.LockBits(new Rectangle(0, 0, copy.Width, copy.Height),
            System.Drawing.Imaging.ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try
        {
            // Works on a managed copy of the locked pixels, written back before unlocking.
            var length = Math.Abs(data.Stride) * copy.Height;
            var pixels = new byte[length];
            Marshal.Copy(data.Scan0, pixels, 0, length);
            for (var y = 0; y < copy.Height; y++)
            {
                for (var x = 0; x < copy.Width; x++)
                {
                    var offset = (y * data.Stride) + (x * 4);
                    // Each channel is blended toward white by alpha; e.g. black at alpha 128 gives
                    // 0 x 0.502 + 255 x 0.498, about 127.
                    var alpha = pixels[offset + 3] / 255.0;
                    var blue = (pixels[offset] * alpha) + (255 * (1 - alpha));
                    var green = (pixels[offset + 1] * alpha) + (255 * (1 - alpha));
                    var red = (pixels[offset + 2] * alpha) + (255 * (1 - alpha));
                    // Rec. 601 luma weights on the blue, green and red bytes.
                    var luminance = (0.114 * blue) + (0.587 * green) + (0.299 * red);
                    // In threshold modes, luminance 127 with threshold 128 becomes black and 128
                    // becomes white. Other modes scale darkness by opacity, e.g. luminance 55 at
                    // opacity 0.5 gives 255 - 200 x 0.5 = 155. The checked cast throws
                    // OverflowException if a value leaves 0..255, e.g. opacity 2 on black.
                    byte value = mode is "threshold" or "black-white"
                        ? (luminance < threshold ? (byte)0 : (byte)255)
                        : checked((byte)Math.Round(255 - ((255 - luminance) * (double)opacity),
                            MidpointRounding.AwayFromZero));
                    pixels[offset] = value;
                    pixels[offset + 1] = value;
                    pixels[offset + 2] = value;
                    // Alpha is forced to opaque so the result composes as solid pixels.
                    pixels[offset + 3] = 255;
                }
            }
            Marshal.Copy(pixels, 0, data.Scan0, length);
        }
        finally
        {
            copy.UnlockBits(data);
        }
        return copy;
    }

    /// <summary>
    /// Draws the element frame inside bounds; the text inset in DrawCompiledText is the matching
    /// space it reserves.
    /// </summary>
    private static void DrawFrame(Graphics graphics, RectangleF bounds, LabelPlanTextElement element, int dpi)
    {
        if (element.FrameStyle == "none") return;
        // Pen width is at least one pixel even for very thin or zero frame widths.
        var pen = Math.Max(1, MmPixels(element.FrameWidthMm, dpi));
        // Insetting by half the pen keeps the whole stroke inside the element bounds instead of
        // straddling its edge.
        var inset = pen / 2f;
        var rect = RectangleF.Inflate(bounds, -inset, -inset);
        using var outline = new Pen(Color.Black, pen);
        if (element.FrameStyle == "rounded")
        {
            // Corner radius is the larger of two pen widths and 1.5 mm, so thick frames still get
            // visible rounding.
            using var path = RoundedRectangle(rect,
                Math.Max(pen * 2, MmPixels(1.5m, dpi)));
            graphics.DrawPath(outline, path);
        }
        else if (element.FrameStyle == "double")
        {
            graphics.DrawRectangle(outline, rect.X, rect.Y, rect.Width, rect.Height);
            // The inner rectangle sits two pen widths inside the outer one and is skipped once the
            // box is too small to hold it.
            var gap = pen * 2f;
            var inner = RectangleF.Inflate(rect, -gap, -gap);
            if (inner.Width > 0 && inner.Height > 0)
                graphics.DrawRectangle(outline, inner.X, inner.Y, inner.Width, inner.Height);
        }
        else
        {
            // Any style other than none, rounded or double draws a single rectangle.
            graphics.DrawRectangle(outline, rect.X, rect.Y, rect.Width, rect.Height);
        }
    }

    private static GraphicsPath RoundedRectangle(RectangleF bounds, float radius)
    {
        // The arc diameter is clamped to the shorter side so the corners never overlap on small
        // boxes.
        var diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
        var path = new GraphicsPath();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Rotates by the given degrees about the centre of bounds; zero leaves the transform
    /// untouched.
    /// </summary>
    private static void RotateAround(Graphics graphics, RectangleF bounds, decimal rotation)
    {
        if (rotation == 0) return;
        // Moving the centre to the origin, rotating and moving back gives rotation about the
        // centre instead of about the page corner.
        graphics.TranslateTransform(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
        graphics.RotateTransform((float)rotation);
        graphics.TranslateTransform(-(bounds.Left + bounds.Width / 2), -(bounds.Top + bounds.Height / 2));
    }

    private static RectangleF PixelRectangle(decimal x, decimal y, decimal width, decimal height, int dpi) =>
        new(MmPixels(x, dpi), MmPixels(y, dpi), MmPixels(width, dpi), MmPixels(height, dpi));

    /// <summary>
    /// Converts millimetres to pixels at 25.4 mm per inch, e.g. 50.8 mm at 203 dpi is 406 px; the
    /// result is a float and is not rounded.
    /// </summary>
    private static float MmPixels(decimal value, int dpi) =>
        (float)(value * dpi / 25.4m);

    /// <summary>
    /// Makes the bytes past the last pixel of each one-bit row white, whichever palette index is
    /// white.
    /// </summary>
    private static void NormalizeMonochromePadding(Bitmap bitmap)
    {
        var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, PixelFormat.Format1bppIndexed);
        try
        {
            // Despite its name, unusedBits holds the pixel bits in the last partial byte; e.g.
            // width 406 gives totalBytes 51 and unusedBits 6, leaving the low 2 bits as padding.
            var length = Math.Abs(data.Stride); var totalBytes = (bitmap.Width + 7) / 8; var unusedBits = bitmap.Width % 8;
            var paletteColors = bitmap.Palette.Entries;
            // White is the palette entry with the larger RGB sum, so this works whether white is
            // index 0 or 1.
            var whiteIndex = paletteColors[1].R + paletteColors[1].G + paletteColors[1].B > paletteColors[0].R + paletteColors[0].G + paletteColors[0].B ? 1 : 0;
            byte paddingValue = whiteIndex == 1 ? (byte)0xFF : (byte)0;
            var row = new byte[length];
            for (var y = 0; y < bitmap.Height; y++)
            {
                var rowPointer = IntPtr.Add(data.Scan0, y * data.Stride);
                Marshal.Copy(rowPointer, row, 0, length);
                if (unusedBits != 0)
                {
                    // One-bit rows store pixels from the most significant bit, so the low 8 -
                    // unusedBits bits are padding; 6 used bits give mask 0b11.
                    byte mask = (byte)((1 << (8 - unusedBits)) - 1);
                    row[totalBytes - 1] = whiteIndex == 1 ? (byte)(row[totalBytes - 1] | mask) : (byte)(row[totalBytes - 1] & ~mask);
                }
                // Whole bytes from the end of the pixels to the stride are filled with the white
                // value.
                Array.Fill(row, paddingValue, totalBytes, length - totalBytes);
                Marshal.Copy(row, 0, rowPointer, length);
            }
        }
        finally { bitmap.UnlockBits(data); }
    }

    /// <summary>
    /// Accepts only an unrotated 50.8 x 25.4 mm stock before drawing the single panel.
    /// </summary>
    private void DrawTwoByOne(Graphics graphics, CanonicalEvent value, TemplateSnapshot template)
    {
        if (template.WidthMm is not 50.8m || template.HeightMm is not 25.4m || template.Landscape) throw new InvalidOperationException("two_by_one_template_geometry_invalid");
        DrawTwoByOnePanel(graphics, value, template);
    }

    /// <summary>
    /// Draws one panel: a bold heading beside a square brand mark, then title, party and footer
    /// lines, each single-line and ellipsis-trimmed.
    /// </summary>
    private void DrawTwoByOnePanel(Graphics graphics, CanonicalEvent value, TemplateSnapshot template)
    {
        var fields = TwoByOneFields.From(value, template);
        var layout = TwoByOneLayout.AtDpi(template.Dpi);
        using var heading = new Font(FontFamily.GenericSansSerif, 14, FontStyle.Bold, GraphicsUnit.Point);
        using var metadata = new Font(FontFamily.GenericSansSerif, 9, FontStyle.Regular, GraphicsUnit.Point);
        using var footer = new Font(FontFamily.GenericSansSerif, 9, FontStyle.Bold, GraphicsUnit.Point);
        using var ink = new SolidBrush(Color.Black);
        using var format = new StringFormat(StringFormatFlags.NoWrap | StringFormatFlags.LineLimit) { Trimming = StringTrimming.EllipsisCharacter };
        // The mark is the heading row's height, capped at 5 mm, and the heading text stops 0.8 mm
        // short of it.
        var logo = Math.Min(layout.Heading.Height, PhysicalSize.Pixels(5, template.Dpi));
        var headingArea = new RectangleF(layout.Heading.X, layout.Heading.Y,
            layout.Heading.Width - logo - PhysicalSize.Pixels(0.8m, template.Dpi), layout.Heading.Height);
        graphics.DrawString(fields.Heading, heading, ink, headingArea, format);
        DrawBrandMark(graphics, new RectangleF(layout.Heading.Right - logo, layout.Heading.Top, logo, logo));
        // Missing fields are skipped, leaving their layout slots blank.
        if (fields.Title is not null) graphics.DrawString(fields.Title, metadata, ink, layout.Title, format);
        if (fields.Party is not null) graphics.DrawString(fields.Party, metadata, ink, layout.Party, format);
        if (fields.Footer is not null) graphics.DrawString(fields.Footer, footer, ink, layout.Footer, format);
    }

    /// <summary>
    /// Fits heading, title, party and footer into four equal rows on 25 x 12.5 mm stock with a 0.6
    /// mm margin.
    /// </summary>
    private void DrawSmallSlab(Graphics graphics, CanonicalEvent value, TemplateSnapshot template)
    {
        if (template.WidthMm is not 25m || template.HeightMm is not 12.5m || template.Landscape) throw new InvalidOperationException("small_slab_template_geometry_invalid");
        var fields = TwoByOneFields.From(value, template);
        var width = PhysicalSize.Pixels(25m, template.Dpi);
        var height = PhysicalSize.Pixels(12.5m, template.Dpi);
        var inset = PhysicalSize.Pixels(0.6m, template.Dpi);
        // Row height is the height left after both margins, divided by four.
        var row = (float)(height - inset * 2) / 4;
        using var title = new Font(FontFamily.GenericSansSerif, 7, FontStyle.Bold, GraphicsUnit.Point);
        using var small = new Font(FontFamily.GenericSansSerif, 6, FontStyle.Regular, GraphicsUnit.Point);
        using var ink = new SolidBrush(Color.Black);
        using var format = new StringFormat(StringFormatFlags.NoWrap | StringFormatFlags.LineLimit) { Trimming = StringTrimming.EllipsisCharacter };
        var lines = new[] { fields.Heading, fields.Title, fields.Party, fields.Footer };
        // The mark is at most one row or 2.4 mm high and sits top-right; only the heading row is
        // narrowed to make room for it.
        var logo = Math.Min(row, PhysicalSize.Pixels(2.4m, template.Dpi));
        DrawBrandMark(graphics, new RectangleF(width - inset - logo, inset, logo, logo));
        for (var i = 0; i < lines.Length; i++)
            if (lines[i] is not null)
                graphics.DrawString(lines[i], i == 0 ? title : small, ink,
                    new RectangleF(inset, inset + i * row, width - inset * 2 - (i == 0 ? logo : 0), row), format);
    }

    /// <summary>
    /// Draws the same panel twice on 50.8 mm square stock, the second copy turned upside down.
    /// </summary>
    private void DrawFlipTwoByTwo(Graphics graphics, CanonicalEvent value, TemplateSnapshot template)
    {
        if (template.WidthMm is not 50.8m || template.HeightMm is not 50.8m || template.Landscape) throw new InvalidOperationException("flip_two_by_two_template_geometry_invalid");
        DrawTwoByOnePanel(graphics, value, template);
        var state = graphics.Save();
        // Translating by the full label size and turning 180 degrees maps (x, y) to (W - x, H -
        // y), so the second copy mirrors the first from the opposite corner.
        graphics.TranslateTransform(PhysicalSize.Pixels(50.8m, template.Dpi), PhysicalSize.Pixels(50.8m, template.Dpi));
        graphics.RotateTransform(180);
        DrawTwoByOnePanel(graphics, value, template);
        graphics.Restore(state);
    }

    /// <summary>
    /// Stacks heading, item title, party and price down the label within a 2.5 mm margin, with the
    /// brand mark in the top-right corner.
    /// </summary>
    private void DrawLegacy(Graphics graphics, CanonicalEvent value, TemplateSnapshot template, int width, int height)
    {
        using var heading = new Font(FontFamily.GenericSansSerif, 11, FontStyle.Bold, GraphicsUnit.Point);
        using var body = new Font(FontFamily.GenericSansSerif, 8, FontStyle.Regular, GraphicsUnit.Point);
        using var price = new Font(FontFamily.GenericSansSerif, 10, FontStyle.Bold, GraphicsUnit.Point);
        using var ink = new SolidBrush(Color.Black);
        var fields = LabelFields.From(value);
        var outerMargin = PhysicalSize.Pixels(2.5m, template.Dpi);
        // Gap between lines is dpi / 100 pixels but at least 2, e.g. 3 px at 300 dpi.
        var gap = Math.Max(2, template.Dpi / 100);
        float x = outerMargin;
        float y = outerMargin;
        var printableWidth = width - (outerMargin * 2);
        var printableBottom = height - outerMargin;
        // The mark is capped at 5 mm and at the printable height, but is never smaller than 1 px.
        var logoSize = Math.Min(PhysicalSize.Pixels(5.0m, template.Dpi), Math.Max(1, height - (2 * outerMargin)));
        DrawBrandMark(graphics, new RectangleF(width - outerMargin - logoSize, outerMargin, logoSize, logoSize));
        // Line boxes are dpi / 5 or dpi / 4 pixels, i.e. 0.2 or 0.25 inch, each cut to the space
        // left; the price gets everything remaining.
        DrawLine(fields.Heading, heading, Math.Min(template.Dpi / 5f, printableBottom - y), logoSize + gap);
        DrawLine(fields.ItemTitle, body, Math.Min(template.Dpi / 4f, printableBottom - y));
        DrawLine(fields.Party, body, Math.Min(template.Dpi / 5f, printableBottom - y));
        DrawLine(fields.Price, price, printableBottom - y);
        return;

        // Captures x and y from the method; each drawn line moves y down, while skipped blank
        // lines leave it, so later lines move up.
        void DrawLine(string? text, Font font, float heightAvailable, float markWidth = 0)
        {
            if (string.IsNullOrWhiteSpace(text) || heightAvailable <= 0) return;
            // Unlike the fixed layouts, text here may wrap inside its box, and LineLimit shows
            // only lines that fit whole.
            using var format = new StringFormat(StringFormatFlags.LineLimit) { Trimming = StringTrimming.EllipsisCharacter };
            var bounds = new RectangleF(x, y, printableWidth - markWidth, heightAvailable);
            graphics.DrawString(text, font, ink, bounds, format);
            y += heightAvailable + gap;
        }
    }

    /// <summary>
    /// Draws the configured logo on a white square, or the fallback glyph when there is none.
    /// </summary>
    private void DrawBrandMark(Graphics graphics, RectangleF bounds)
    {
        // The logo is decoded on each call, so the flip layout decodes it twice per label.
        using var logo = DecodeLogo();
        if (logo is not null)
        {
            // Clearing to white first keeps ink already under the mark from showing through a
            // transparent logo.
            using var white = new SolidBrush(Color.White);
            graphics.FillRectangle(white, bounds);
            var state = graphics.Save();
            graphics.CompositingMode = CompositingMode.SourceOver;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.DrawImage(logo, LogoLayout.Contain(new SizeF(logo.Width, logo.Height), bounds, false));
            graphics.Restore(state);
            return;
        }
        // Without a configured logo data URL a fallback glyph is drawn.
        using var pen = new Pen(Color.Black, Math.Max(1, bounds.Width / 12)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        var x = bounds.Left; var y = bounds.Top; var w = bounds.Width; var h = bounds.Height;
        graphics.DrawLine(pen, x + w * .10f, y + h * .25f, x + w * .70f, y + h * .25f);
        graphics.DrawRectangle(pen, x + w * .25f, y + h * .04f, w * .34f, h * .20f);
        graphics.DrawEllipse(pen, x + w * .25f, y + h * .28f, w * .38f, h * .35f);
        graphics.DrawArc(pen, x + w * .08f, y + h * .58f, w * .72f, h * .35f, 190, 160);
        graphics.DrawLine(pen, x + w * .58f, y + h * .60f, x + w * .90f, y + h * .90f);
        graphics.DrawLine(pen, x + w * .72f, y + h * .55f, x + w * .95f, y + h * .78f);
    }

    /// <summary>
    /// Decodes the data URL into a standalone bitmap, returning null when none is set or decoding
    /// fails; the caller disposes it.
    /// </summary>
    private Image? DecodeLogo()
    {
        if (brandMark is null) return null;
        try
        {
            // Takes the text after the first comma; with no comma IndexOf returns -1 and the whole
            // string is decoded.
            var payload = brandMark[(brandMark.IndexOf(',') + 1)..];
            using var stream = new MemoryStream(Convert.FromBase64String(payload), writable: false);
            using var source = Image.FromStream(stream, useEmbeddedColorManagement: false, validateImageData: true);
            // Own a standalone copy independent of the source stream.
            return new Bitmap(source);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or OutOfMemoryException)
        {
            // A bad local logo must not make every label unprintable;
            // use the fallback mark and continue.
            return null;
        }
    }
}
