/*
 * Turns a compiled template into a print plan. Each element's box is clamped to the label bounds.
 * Image elements are copied across with that clip. Text elements get their field value resolved, a
 * font size possibly reduced to fit, and a wrapped or shortened string. All text measuring goes
 * through EstimateTextWidthMm, which Wrap, BreakWord and Ellipsize share; Wrap calls BreakWord for
 * words wider than the box and Ellipsize to cut overflow.
 */
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;

namespace IxnoLia.PrintService;

public static class LabelPlanBuilder
{
    /// <summary>
    /// Millimetres per typographic point, at 72 points to the inch (about 0.3528 mm).
    /// </summary>
    private static readonly decimal MmPerPoint = 25.4M / 72M;
    /// <summary>
    /// Auto-fit never goes below this size, even if the text then overflows.
    /// </summary>
    private static readonly decimal MinimumFontPt = 4.5M;

    public static LabelPlan Build(CompiledTemplate template, TemplateFieldContext context)
    {
        // Elements of any type other than image or text add nothing to the plan.
        var elements = new List<LabelPlanElement>(template.Elements.Count);
        foreach (var value in template.Elements)
        {
            var clip = Clip(value, template.WidthMm, template.HeightMm);
            // The clip is compared field by field with the original box, so any element reaching
            // past the label edge is marked clipped.
            var clipped = clip.XMm != value.XMm || clip.YMm != value.YMm || clip.WidthMm != value.WidthMm || clip.HeightMm != value.HeightMm;
            if (value is CompiledImageElement image) elements.Add(new LabelPlanImageElement(image.Id, image.XMm, image.YMm, image.WidthMm, image.HeightMm, image.Rotation, clip, clipped, image.AssetHash, image.AssetPath, image.MimeType, image.SourceWidthPx, image.SourceHeightPx, image.Fit, image.Mode, image.Threshold, image.HorizontalAlign, image.VerticalAlign, image.Watermark, image.Opacity));
            else if (value is CompiledTextElement text)
            {
                // The field value is resolved before measuring, so fitting and wrapping work on
                // the printed string rather than the template placeholder.
                var resolved = TemplateFieldResolver.Resolve(text, context);
                // Subtracts the gaps between lines from the box height. For example, height 10,
                // MaxLines 2 and spacing 1 leave 9 mm for glyphs.
                var availableHeight = Math.Max(0M, text.HeightMm - Math.Max(0, text.MaxLines - 1) * text.LineSpacingMm);
                // Measures the text at 1 pt and scales it linearly. For example, 20 mm at 1 pt in
                // a 40 mm box with 2 lines allows at most 4 pt. The 0.01 floor avoids dividing by
                // zero.
                var maximumFontForWidth = text.WidthMm * text.MaxLines / Math.Max(EstimateTextWidthMm(resolved, text.FontFamily, 1M, text.Bold, text.Italic, text.Underline), 0.01M);
                // Continuing the example, 9 mm / 2 lines / 0.3528 gives about 12.76 pt.
                var maximumFontForHeight = availableHeight / text.MaxLines / MmPerPoint;
                // Auto-fit only shrinks the font and never raises it above FontPt; in the example
                // min(4, 12.76) = 4 is raised to the 4.5 floor. A zero width or height skips
                // fitting.
                var fit = text.AutoFit && text.WidthMm > 0 && text.HeightMm > 0 ? Math.Max(MinimumFontPt, Math.Min(text.FontPt, Math.Min(maximumFontForWidth, maximumFontForHeight))) : text.FontPt;
                var wrapped = Wrap(resolved, text.FontFamily, fit, text.Bold, text.Italic, text.Underline, text.WidthMm, text.MaxLines, text.Ellipsis);
                // Marked clipped also when wrapping changed the text. The ellipsis flag is set
                // only when text was dropped and ellipsis was requested.
                elements.Add(new LabelPlanTextElement(text.Id, text.Field, wrapped.Text, text.XMm, text.YMm, text.WidthMm, text.HeightMm, text.Rotation, clip, clipped || wrapped.Changed, text.FontFamily, fit, text.Bold, text.Italic, text.Underline, text.HorizontalAlign, text.VerticalAlign, text.MaxLines, text.LineSpacingMm, wrapped.Changed && text.Ellipsis, text.FrameStyle, text.FrameWidthMm, text.FramePaddingMm));
            }
        }
        return new LabelPlan(template.WidthMm, template.HeightMm, new ReadOnlyCollection<LabelPlanElement>(elements));
    }

    /// <summary>
    /// Adds a fixed 25.4/406 mm to every measurement, which also keeps the width positive for empty
    /// text.
    /// </summary>
    public static decimal EstimateTextWidthMm(string value, string fontFamily, decimal fontPt, bool bold = false, bool italic = false, bool underline = false) => GdiTextLayout.MeasureWidthMm(value, fontFamily, fontPt, bold, italic, underline) + 25.4M / 406M;

    public static (string Text, bool Changed) Wrap(string value, string fontFamily, decimal fontPt, bool bold, bool italic, bool underline, decimal widthMm, int maxLines, bool ellipsis)
    {
        // Single-line mode never breaks text. It only reports overflow and, with ellipsis on,
        // shortens the text.
        if (maxLines <= 1)
        {
            var changed = EstimateTextWidthMm(value, fontFamily, fontPt, bold, italic, underline) > widthMm;
            return (ellipsis && changed ? Ellipsize(value, fontFamily, fontPt, bold, italic, underline, widthMm) : value, changed);
        }
        // Splitting on any whitespace with empty entries removed collapses runs of spaces and
        // existing newlines into single word gaps.
        var words = value.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        var lines = new List<string>(); var current = "";
        foreach (var word in words)
        {
            var candidate = current.Length > 0 ? current + " " + word : word;
            // Greedy wrap: once adding the next word overflows, the current line is closed and the
            // word starts a new one.
            if (current.Length > 0 && EstimateTextWidthMm(candidate, fontFamily, fontPt, bold, italic, underline) > widthMm) { lines.Add(current); current = ""; }
            if (current.Length == 0 && EstimateTextWidthMm(word, fontFamily, fontPt, bold, italic, underline) > widthMm)
            {
                var fragments = BreakWord(word, fontFamily, fontPt, bold, italic, underline, widthMm);
                // All fragments but the last become full lines. The last stays open so following
                // words can join it.
                lines.AddRange(fragments.Take(Math.Max(0, fragments.Count - 1)));
                current = fragments[^1];
            }
            else current = current.Length > 0 ? candidate : word;
        }
        if (current.Length > 0) lines.Add(current);
        // Changed is set only when lines exceed maxLines. Reflowing into more lines within the
        // limit does not count.
        var changedWrap = lines.Count > maxLines;
        // Without ellipsis, every line is returned, including those past maxLines.
        if (!changedWrap || !ellipsis) return (string.Join("\n", lines), changedWrap);
        var limited = lines.Take(maxLines).ToList();
        limited[^1] = Ellipsize(string.Join(" ", lines.Skip(maxLines - 1)), fontFamily, fontPt, bold, italic, underline, widthMm);
        return (string.Join("\n", limited), true);
    }
    private static IReadOnlyList<string> BreakWord(string value, string fontFamily, decimal fontPt, bool bold, bool italic, bool underline, decimal widthMm)
    {
        // Works on text elements (grapheme starts) so combining marks stay with their base
        // character.
        var characters = StringInfo.ParseCombiningCharacters(value);
        var fragments = new List<string>();
        var current = "";
        for (int i = 0; i < characters.Length; i++)
        {
            var nextIndex = i + 1 < characters.Length ? characters[i + 1] : value.Length;
            var character = value[characters[i]..nextIndex];
            var candidate = current + character;
            // A break only happens when the fragment is non-empty, so a single element wider than
            // the box still forms its own fragment.
            if (current.Length > 0 && EstimateTextWidthMm(candidate, fontFamily, fontPt, bold, italic, underline) > widthMm) { fragments.Add(current); current = character; }
            else current = candidate;
        }
        if (current.Length > 0) fragments.Add(current);
        // Empty input yields a one-item list, so Wrap's fragments[^1] always has an element.
        return fragments.Count > 0 ? fragments : new[] { value };
    }
    private static string Ellipsize(string value, string fontFamily, decimal fontPt, bool bold, bool italic, bool underline, decimal widthMm)
    {
        // Text that already fits is returned unchanged, without an ellipsis.
        if (EstimateTextWidthMm(value, fontFamily, fontPt, bold, italic, underline) <= widthMm) return value;
        var result = value.TrimEnd();
        while (result.Length > 0 && EstimateTextWidthMm(result + "…", fontFamily, fontPt, bold, italic, underline) > widthMm) result = result[..^1].TrimEnd();
        // If not even one character fits beside the ellipsis, "…" alone is returned, even if it is
        // wider than the box.
        return result.Length == 0 ? "…" : result + "…";
    }
    /// <summary>
    /// Clamps the origin into [0, size] and the size into the space left. For example, x 45 and
    /// width 10 on a 50 mm label give width 5. A negative x becomes 0 while the width stays 10.
    /// </summary>
    private static LabelClip Clip(CompiledTemplateElement value, decimal width, decimal height) { var x = Math.Max(0M, Math.Min(value.XMm, width)); var y = Math.Max(0M, Math.Min(value.YMm, height)); return new LabelClip(x, y, Math.Max(0M, Math.Min(value.WidthMm, width - x)), Math.Max(0M, Math.Min(value.HeightMm, height - y))); }
}
