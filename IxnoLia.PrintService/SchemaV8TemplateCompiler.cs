/*
 * Checks a schema-version-8 JSON template definition and compiles it into a CompiledTemplate. Each
 * element becomes an image element when its field is "logo" and a text element otherwise. Images
 * must match an asset by element id. Any broken rule throws TemplateCompilationException with a
 * short code. IsCurrent tells whether a cached compile still matches the cache version, the schema
 * version, the content hash and a fresh canonical hash of the definition.
 */
using System.Text.Json;

namespace IxnoLia.PrintService;

public sealed class SchemaV8TemplateCompiler
{
    /// <summary>
    /// Ordinal sets, so names are case-sensitive; for example "arial" is rejected as an unsupported
    /// font.
    /// </summary>
    private static readonly HashSet<string> TextFields = new(StringComparer.Ordinal) { "eventNumber", "eventTypeNumber", "price", "item", "winner", "quantity", "auctionType", "saleDateTime", "showTitle", "sellerHandle", "itemType", "text", "title" };
    private static readonly HashSet<string> Fonts = new(StringComparer.Ordinal) { "Arial", "Arial Narrow", "Helvetica", "Verdana", "Tahoma", "Trebuchet MS", "Georgia", "Garamond", "Palatino Linotype", "Times New Roman", "Courier New", "Impact" };
    private static readonly HashSet<string> Frames = new(StringComparer.Ordinal) { "none", "box", "rounded", "double" };
    /// <summary>
    /// One CSS pixel in millimetres at 96 pixels per inch, used to convert legacy pixel frame
    /// values.
    /// </summary>
    private static readonly decimal CssPixelMm = 25.4M / 96M;
    /// <summary>
    /// Compiled output carries this number, so raising it makes IsCurrent reject every cached
    /// compile.
    /// </summary>
    public const int CacheVersion = 2;
    /// <summary>
    /// Hashes the definition again on every call. All four checks must match.
    /// </summary>
    public bool IsCurrent(CompiledTemplate value, string contentHash, JsonElement definition) => value.CompiledCacheVersion == CacheVersion && value.SourceSchemaVersion == 8 && value.SourceContentHash == contentHash && value.SourceDefinitionHash == LiveTemplateCanonicalJson.Hash(definition);

    public CompiledTemplate Compile(JsonElement definition, string role, string templateId, string contentHash, IReadOnlyList<ValidatedTemplateAsset> assets)
    {
        // A missing or non-integer version gives template_contract_invalid; any integer other than
        // 8 gives template_schema_version_invalid.
        if (Integer(definition, "version") != 8) Fail("template_schema_version_invalid");
        // The label width and height inside physicalSize are read only after all elements, so
        // their geometry errors come last.
        var physical = Object(definition, "physicalSize");
        if (!definition.TryGetProperty("elements", out var source) || source.ValueKind != JsonValueKind.Array) Fail("template_elements_invalid");
        var elements = new List<CompiledTemplateElement>();
        var index = 0;
        foreach (var element in source.EnumerateArray())
        {
            index++;
            // Ids default to a one-based position, so an unnamed third element becomes
            // "element-3". That id is also the key used to find its asset.
            var id = OptionalString(element, "id") ?? $"element-{index}";
            var field = String(element, "field");
            var x = Decimal(element, "xMm");
            var y = Decimal(element, "yMm");
            var width = Decimal(element, "widthMm");
            var height = Decimal(element, "heightMm");
            // Rotation is required, like the four box values, and is folded into (-180, 180].
            var rotation = NormalizeRotation(Decimal(element, "rotation"));
            elements.Add(field == "logo"
                ? CompileImage(element, id, field, x, y, width, height, rotation, assets, null)
                : CompileText(element, id, field, x, y, width, height, rotation));
        }
        return new CompiledTemplate(role, templateId, Decimal(physical, "widthMm"), Decimal(physical, "heightMm"), elements, CacheVersion, 8, contentHash, LiveTemplateCanonicalJson.Hash(definition));
    }

    private static CompiledTextElement CompileText(JsonElement source, string id, string field, decimal x, decimal y, decimal width, decimal height, decimal rotation)
    {
        if (!TextFields.Contains(field)) Fail("unsupported_template_field");
        var requestedFont = OptionalString(source, "fontFamily") ?? "Arial";
        if (!Fonts.Contains(requestedFont)) Fail("unsupported_font");
        // The requested name is kept alongside the mapped one; Helvetica is rendered as Arial.
        var fontFamily = requestedFont == "Helvetica" ? "Arial" : requestedFont;
        var fontPt = OptionalDecimal(source, "fontSize") ?? 9M;
        if (fontPt <= 0 || fontPt > 512) Fail("unsupported_template_style");
        var horizontal = OptionalString(source, "textAlign") ?? "left";
        if (horizontal is not ("left" or "center" or "right")) Fail("unsupported_template_style");
        var vertical = OptionalString(source, "verticalAlign") ?? "middle";
        if (vertical is not ("top" or "middle" or "bottom")) Fail("unsupported_template_style");
        var frame = OptionalString(source, "frameStyle") ?? "none";
        if (!Frames.Contains(frame)) Fail("unsupported_template_frame");
        // Millimetre values win over legacy pixel values. For example, a legacy frameWidth of 3
        // becomes 3 × 0.2646 ≈ 0.794 mm.
        decimal frameWidth = OptionalDecimal(source, "frameWidthMm") ?? (OptionalDecimal(source, "frameWidth") is { } legacyWidth ? legacyWidth * CssPixelMm : 0.2646M);
        decimal framePadding = OptionalDecimal(source, "framePaddingMm") ?? (OptionalDecimal(source, "framePadding") is { } legacyPadding ? legacyPadding * CssPixelMm : 0M);
        if (frameWidth < 0 || frameWidth > 10 || framePadding < 0 || framePadding > 50) Fail("unsupported_template_frame");
        var weight = OptionalString(source, "fontWeight") ?? "normal";
        // Bold when the weight is "bold" or a number of at least 600, so "600" is bold and
        // "bolder" is not.
        bool bold = weight == "bold" || (int.TryParse(weight, out var numericWeight) && numericWeight >= 600);
        bool italic = OptionalString(source, "fontStyle") == "italic";
        bool underline = OptionalString(source, "textDecoration") == "underline";
        // The designer line height is floored at 1 mm.
        var lineSpacing = Math.Max(1M, GdiTextLayout.DesignerLineHeightMm(fontPt));
        // The line count follows from the box height. For example, a 10 mm box with 4.2 mm lines
        // allows floor(2.38) = 2 lines; a box shorter than one line still gets 1.
        var maximumLines = Math.Max(1, (int)Math.Floor(height / lineSpacing));
        // Auto-fit and ellipsis are on only when the JSON holds the literal true.
        return new CompiledTextElement(id, field, OptionalString(source, "text"), x, y, width, height, rotation, requestedFont, fontFamily, fontPt, bold, italic, underline, horizontal, vertical, OptionalBool(source, "autoFit") == true, maximumLines, 0, OptionalBool(source, "ellipsis") == true, frame, frameWidth, framePadding);
    }

    private static CompiledImageElement CompileImage(JsonElement source, string id, string field, decimal x, decimal y, decimal width, decimal height, decimal rotation, IReadOnlyList<ValidatedTemplateAsset> assets, Func<ValidatedTemplateAsset, string>? path)
    {
        if (field != "logo") Fail("unsupported_template_field");
        // SingleOrDefault throws InvalidOperationException if more than one asset shares the
        // element id. No match gives missing_template_asset.
        var asset = assets.SingleOrDefault(value => value.ElementId == id) ?? throw new TemplateCompilationException("missing_template_asset");
        var fit = OptionalString(source, "imageFit") ?? "contain";
        // "fit" is accepted as an alias; only "contain" passes.
        if (fit == "fit") fit = "contain";
        if (fit != "contain") Fail("unsupported_template_image_fit");
        bool watermark = OptionalBool(source, "watermark") == true;
        // A watermark forces grayscale and ignores any imageMode.
        var mode = watermark ? "grayscale" : OptionalString(source, "imageMode") ?? "threshold";
        if (mode is not ("black-white" or "grayscale" or "threshold")) Fail("unsupported_template_image_mode");
        // Non-integer or out-of-range numbers read as absent and fall back to the default (225 for
        // watermarks, 150 otherwise); for example 150.5 becomes 150.
        var threshold = OptionalInteger(source, "threshold") ?? (watermark ? 225 : 150);
        if (threshold is < 0 or > 255) Fail("unsupported_template_image_mode");
        // Without a path delegate or result, the path is built from the content hash minus its
        // first seven characters. Alignment values are passed through unchecked.
        return new CompiledImageElement(id, field, x, y, width, height, rotation, asset.ContentHash, path?.Invoke(asset) ?? $"assets/{asset.ContentHash[7..]}.bin", asset.MimeType, asset.WidthPx, asset.HeightPx, fit, mode, threshold, OptionalString(source, "textAlign") ?? "center", OptionalString(source, "verticalAlign") ?? "middle", watermark, watermark ? 0.14M : 1M);
    }

    /// <summary>
    /// Decimal remainder keeps the sign of the input: 270 becomes -90, 540 becomes 180, and -180
    /// becomes 180.
    /// </summary>
    private static decimal NormalizeRotation(decimal value) { var normalized = value % 360M; if (normalized > 180) normalized -= 360M; if (normalized <= -180) normalized += 360M; return normalized; }
    /// <summary>
    /// DoesNotReturn lets flow analysis treat code after Fail as unreachable.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.DoesNotReturn] private static void Fail(string code) => throw new TemplateCompilationException(code);
    private static JsonElement Object(JsonElement root, string name) { if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Object) throw new TemplateCompilationException("template_contract_invalid"); return value; }
    private static string String(JsonElement root, string name) => OptionalString(root, name) ?? throw new TemplateCompilationException("template_contract_invalid");
    private static string? OptionalString(JsonElement root, string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    private static decimal Decimal(JsonElement root, string name) => OptionalDecimal(root, name) ?? throw new TemplateCompilationException("template_geometry_invalid");
    /// <summary>
    /// Accepts only JSON numbers that fit a decimal; the string "5" reads as absent.
    /// </summary>
    private static decimal? OptionalDecimal(JsonElement root, string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var decimalValue) ? decimalValue : null;
    private static int Integer(JsonElement root, string name) => OptionalInteger(root, name) ?? throw new TemplateCompilationException("template_contract_invalid");
    private static int? OptionalInteger(JsonElement root, string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var intValue) ? intValue : null;
    /// <summary>
    /// Only JSON true and false count; the string "true" reads as absent.
    /// </summary>
    private static bool? OptionalBool(JsonElement root, string name) => root.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null;
}
