/*
 * An immutable plan entry for an image placed on a label. The first eight constructor values go to
 * the LabelPlanElement base; the rest carry the asset and how to render it. The explicit
 * Deconstruct exposes all twenty values in constructor order for positional patterns.
 */
namespace IxnoLia.PrintService;
    public sealed record LabelPlanImageElement : LabelPlanElement
    {
    /// <summary>
    /// Parameter order must match Deconstruct, since positional deconstruction relies on the same
    /// sequence.
    /// </summary>
    public LabelPlanImageElement(string SourceId, decimal XMm, decimal YMm, decimal WidthMm, decimal HeightMm, decimal Rotation, LabelClip Clip, bool Clipped, string AssetHash, string AssetPath, string MimeType, int SourceWidthPx, int SourceHeightPx, string Fit, string Mode, int Threshold, string HorizontalAlign, string VerticalAlign, bool Watermark, decimal Opacity) : base(SourceId, XMm, YMm, WidthMm, HeightMm, Rotation, Clip, Clipped)
    {
        this.AssetHash = AssetHash;
        this.AssetPath = AssetPath;
        this.MimeType = MimeType;
        this.SourceWidthPx = SourceWidthPx;
        this.SourceHeightPx = SourceHeightPx;
        this.Fit = Fit;
        this.Mode = Mode;
        this.Threshold = Threshold;
        this.HorizontalAlign = HorizontalAlign;
        this.VerticalAlign = VerticalAlign;
        this.Watermark = Watermark;
        // The compiler sets opacity to 0.14 for watermarks and to 1 otherwise.
        this.Opacity = Opacity;
    }
    /// <summary>
    /// Init-only properties let a with-expression change single values without rebuilding through
    /// the constructor.
    /// </summary>
    public string AssetHash { get; init; }
    public string AssetPath { get; init; }
    public string MimeType { get; init; }
    public int SourceWidthPx { get; init; }
    public int SourceHeightPx { get; init; }
    public string Fit { get; init; }
    public string Mode { get; init; }
    /// <summary>
    /// The compiler accepts only values from 0 to 255.
    /// </summary>
    public int Threshold { get; init; }
    public string HorizontalAlign { get; init; }
    public string VerticalAlign { get; init; }
    public bool Watermark { get; init; }
    public decimal Opacity { get; init; }

    /// <summary>
    /// Returns the eight base values first, then the image values, matching the constructor
    /// signature.
    /// </summary>
    public void Deconstruct(out string SourceId, out decimal XMm, out decimal YMm, out decimal WidthMm, out decimal HeightMm, out decimal Rotation, out LabelClip Clip, out bool Clipped, out string AssetHash, out string AssetPath, out string MimeType, out int SourceWidthPx, out int SourceHeightPx, out string Fit, out string Mode, out int Threshold, out string HorizontalAlign, out string VerticalAlign, out bool Watermark, out decimal Opacity)
    {
        SourceId = this.SourceId;
        XMm = this.XMm;
        YMm = this.YMm;
        WidthMm = this.WidthMm;
        HeightMm = this.HeightMm;
        Rotation = this.Rotation;
        Clip = this.Clip;
        Clipped = this.Clipped;
        AssetHash = this.AssetHash;
        AssetPath = this.AssetPath;
        MimeType = this.MimeType;
        SourceWidthPx = this.SourceWidthPx;
        SourceHeightPx = this.SourceHeightPx;
        Fit = this.Fit;
        Mode = this.Mode;
        Threshold = this.Threshold;
        HorizontalAlign = this.HorizontalAlign;
        VerticalAlign = this.VerticalAlign;
        Watermark = this.Watermark;
        Opacity = this.Opacity;
    }
    }
