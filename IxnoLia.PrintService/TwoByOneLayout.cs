/*
 * Splits a 50.8 × 25.4 mm label into four full-width bands stacked top to bottom: heading, title,
 * party and footer. The bands are separated by rules and surrounded by an inset, all converted to
 * pixels at the given DPI.
 */
using System.Drawing;

namespace IxnoLia.PrintService;

public sealed record TwoByOneLayout(RectangleF Heading, RectangleF Title, RectangleF Party, RectangleF Footer)
{
    public static TwoByOneLayout AtDpi(int dpi)
    {
        var width = PhysicalSize.Pixels(50.8m, dpi); var height = PhysicalSize.Pixels(25.4m, dpi);
        // Rules are at least 2 pixels thick, even at low DPI. Content width is the label width
        // minus the inset on both sides.
        var inset = PhysicalSize.Pixels(2m, dpi); var rule = Math.Max(2, PhysicalSize.Pixels(0.4m, dpi)); var content = width - inset * 2;
        var heading = PhysicalSize.Pixels(6m, dpi); var title = PhysicalSize.Pixels(6m, dpi); var party = PhysicalSize.Pixels(4.5m, dpi);
        // The footer gets whatever height remains after the top and bottom insets, the three fixed
        // bands and the three rules.
        var flexible = height - inset * 2 - heading - title - party - rule * 3;
        var rectHeading = new RectangleF(inset, inset, content, heading); var rectTitle = new RectangleF(inset, rectHeading.Bottom + rule, content, title);
        var rectParty = new RectangleF(inset, rectTitle.Bottom + rule, content, party); var rectFooter = new RectangleF(inset, rectParty.Bottom + rule, content, flexible);
        return new(rectHeading, rectTitle, rectParty, rectFooter);
    }
}
