/*
 * Checks a selected live label template, supplied as JSON with an asset manifest and a content
 * hash, against a fixed contract before it is used for printing. Validate runs the checks in a
 * fixed order: selection metadata, a recursive scan for remote URLs, schema version and unit,
 * physical size against optional stock size, then each element's id, field, geometry, style and
 * image data. Each helper reports a problem by throwing the private ValidationException with a
 * short code, which Validate catches and turns into a failure result, so the first broken rule
 * decides the reported code. On success the result carries a detached copy of the definition and
 * the assets collected from the elements.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace IxnoLia.PrintService;

public sealed partial class LiveTemplateContractValidator
{
    /// <summary>
    /// 2 MiB, that is 2 × 1,024 × 1,024 bytes.
    /// </summary>
    public const int MaximumImageBytes = 2_097_152;
    public const int MaximumImageDimension = 4_096;
    /// <summary>
    /// A 4,096 by 4,096 image would be 16,777,216 pixels, so this cap is tighter than the two
    /// dimension limits together.
    /// </summary>
    public const long MaximumImagePixels = 16_000_000L;
    /// <summary>
    /// Allowed difference per axis between the template's size and the loaded stock; 100.005 mm
    /// against 100 mm passes, while 100.02 mm fails.
    /// </summary>
    public static readonly decimal StockToleranceMm = 0.01m;

    /// <summary>
    /// Accepts only "sha256:" followed by exactly 64 lowercase hex digits; uppercase hex fails.
    /// </summary>
    private static readonly Regex HashPattern = new(@"^sha256:[0-9a-f]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Ids are 1 to 128 characters long and must start with a letter or digit.
    /// </summary>
    private static readonly Regex IdPattern = new(@"^[A-Za-z0-9][A-Za-z0-9._:-]{0,127}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Only base64 data URLs match, and IgnoreCase also lets "DATA:" through. The media type part
    /// may not contain ';' or ','.
    /// </summary>
    private static readonly Regex DataUrlPattern = new(@"^data:[^;,]+;base64,[A-Za-z0-9+/]*={0,2}$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// "qr" is listed so that Validate can report it as an unsupported feature rather than as an
    /// unknown field.
    /// </summary>
    private static readonly HashSet<string> Fields = new(StringComparer.Ordinal) { "eventNumber", "price", "showTitle", "item", "itemType", "winner", "auctionType", "quantity", "sellerHandle", "saleDateTime", "logo", "qr", "text", "eventTypeNumber", "title" };
    private static readonly HashSet<string> Fonts = new(StringComparer.Ordinal) { "Arial", "Arial Narrow", "Helvetica", "Verdana", "Tahoma", "Trebuchet MS", "Georgia", "Garamond", "Palatino Linotype", "Times New Roman", "Courier New", "Impact" };

    /// <summary>
    /// Helvetica is swapped for Arial before the set lookup. Every other name must match the set
    /// exactly, with ordinal case, or it throws InvalidDataException rather than
    /// ValidationException.
    /// </summary>
    public string ResolveFont(string font)
    {
        if (font == "Helvetica") return "Arial";
        if (!Fonts.Contains(font)) throw new InvalidDataException("unsupported_template_font");
        return font;
    }

    /// <summary>
    /// Builds a version string for a whole list of selections by hashing only role, state, id, raw
    /// update stamp and content hash of each one. A change to any of those fields changes the hash
    /// input.
    /// </summary>
    public static string SelectionVersion(IReadOnlyList<LiveTemplateSelection> templates) => LiveTemplateCanonicalJson.Hash(JsonSerializer.SerializeToElement(
        templates.Select(item => new Dictionary<string, object?>
        {
            ["role"] = item.Role,
            ["selectionState"] = item.SelectionState,
            ["templateId"] = item.TemplateId,
            ["updatedAt"] = item.RawUpdatedAt,
            ["contentHash"] = item.ContentHash
        }).ToArray(),
        JsonDefaults.Options));

    public LiveTemplateValidationResult Validate(
        LiveTemplateSelection selection,
        decimal? stockWidthMm,
        decimal? stockHeightMm)
    {
        if (!LiveTemplateContract.RoleEventTypes.TryGetValue(selection.Role, out var expectedEventType)) return LiveTemplateValidationResult.Failure("invalid_template_role");
        if (selection.SelectionState != "selected" || !selection.Definition.HasValue || selection.Definition.Value.ValueKind != JsonValueKind.Object) return LiveTemplateValidationResult.Failure("template_selection_missing");
        // A null TemplateName passes, because the lifted comparison null > 256 is false. A null
        // ContentHash is tested as "" and so fails the pattern.
        if (selection.TemplateSchemaVersion != LiveTemplateContract.RequiredSchemaVersion ||
            string.IsNullOrWhiteSpace(selection.TemplateId) ||
            selection.TemplateName?.Length > 256 ||
            !HashPattern.IsMatch(selection.ContentHash ?? "") ||
            selection.Assets is null)
            return LiveTemplateValidationResult.Failure("template_contract_invalid");

        var root = selection.Definition.Value;
        try
        {
            // Runs over the whole tree first, so an http or https URL anywhere, even in a property
            // the contract ignores, fails before any other structural check.
            RejectRemoteAssets(root);
            RequireInteger(root, "version", LiveTemplateContract.RequiredSchemaVersion);
            if (RequireString(root, "coordinateUnit") != "mm") throw new ValidationException("template_coordinate_unit_invalid");
            // eventType is optional, but when it is present it must be a string equal to the event
            // type mapped from the role.
            if (root.TryGetProperty("eventType", out var eventType) && (eventType.ValueKind != JsonValueKind.String || eventType.GetString() != expectedEventType)) throw new ValidationException("template_role_mismatch");
            var physical = RequireObject(root, "physicalSize");
            var width = RequireFiniteDecimal(physical, "widthMm");
            var height = RequireFiniteDecimal(physical, "heightMm");
            // Zero and negative sizes fail; sizes exactly at the renderer maximum pass.
            if (width <= 0m || height <= 0m || width > LiveSaleLabelRenderer.MaximumLabelWidthMm || height > LiveSaleLabelRenderer.MaximumLabelHeightMm)
                throw new ValidationException("template_physical_size_invalid");
            // The stock check applies only when both stock dimensions are given; one null value
            // skips it entirely.
            if (stockWidthMm is { } expectedWidth && stockHeightMm is { } expectedHeight && (Math.Abs(width - expectedWidth) > StockToleranceMm || Math.Abs(height - expectedHeight) > StockToleranceMm))
                throw new ValidationException("template_stock_mismatch");
            if (!root.TryGetProperty("elements", out var elements) || elements.ValueKind != JsonValueKind.Array) throw new ValidationException("template_elements_invalid");

            var ids = new HashSet<string>(StringComparer.Ordinal);
            var assets = new List<ValidatedTemplateAsset>();
            var index = 0;
            foreach (var element in elements.EnumerateArray())
            {
                index++;
                if (element.ValueKind != JsonValueKind.Object) throw new ValidationException("template_element_invalid");
                // An element with no string id gets a 1-based position id, for example "element-3"
                // for the third element. That name then counts toward uniqueness like any other
                // id.
                var id = element.TryGetProperty("id", out var idProperty) && idProperty.ValueKind == JsonValueKind.String ? idProperty.GetString()! : $"element-{index}";
                if (!IdPattern.IsMatch(id) || !ids.Add(id)) throw new ValidationException("template_element_id_invalid");
                var field = RequireString(element, "field");
                if (!Fields.Contains(field)) throw new ValidationException("unsupported_template_field");
                if (field == "qr") throw new ValidationException("unsupported_template_feature:qr");
                // Positions are only required to be numbers; no range is enforced on them.
                RequireFiniteDecimal(element, "xMm");
                RequireFiniteDecimal(element, "yMm");
                var elementWidth = RequireFiniteDecimal(element, "widthMm");
                var elementHeight = RequireFiniteDecimal(element, "heightMm");
                // A width or height of zero is allowed here; only negative values fail.
                if (elementWidth < 0m || elementHeight < 0m) throw new ValidationException("template_element_dimensions_invalid");
                var rotation = RequireFiniteDecimal(element, "rotation");
                if (rotation < -360m || rotation > 360m) throw new ValidationException("template_rotation_invalid");
                ValidateStyle(element);
                // Only a non-empty string imageData produces an asset, so the manifest count check
                // below effectively counts image-bearing elements.
                if (element.TryGetProperty("imageData", out var imageData) && imageData.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(imageData.GetString()))
                    assets.Add(ValidateAsset(id, imageData.GetString()!, element, selection.Assets));
            }

            // For example, a manifest that lists two assets while only one element carries
            // imageData fails here.
            if (assets.Count != selection.Assets.Count) throw new ValidationException("template_asset_manifest_mismatch");
            // Clone gives a JsonElement that no longer depends on the lifetime of the selection's
            // parent JsonDocument, so the result can outlive it.
            var ownedRoot = root.Clone();
            // The hash covers the schema version, the definition and the manifest together, so a
            // change to any of them breaks the match with ContentHash.
            var canonicalHash = LiveTemplateCanonicalJson.Hash(JsonSerializer.SerializeToElement(new
            {
                version = LiveTemplateContract.RequiredSchemaVersion,
                definition = ownedRoot,
                assets = selection.Assets
            }, JsonDefaults.Options));
            if (canonicalHash != selection.ContentHash) throw new ValidationException("template_content_hash_mismatch");
            return new LiveTemplateValidationResult(true, "valid", ownedRoot, assets);
        }
        catch (ValidationException exception)
        {
            return LiveTemplateValidationResult.Failure(exception.Code);
        }
        catch (Exception exception) when (exception is InvalidOperationException or FormatException or OverflowException)
        {
            return LiveTemplateValidationResult.Failure("template_contract_invalid");
        }
    }

    private static void ValidateStyle(JsonElement element)
    {
        if (element.TryGetProperty("fontFamily", out var font) && (font.ValueKind != JsonValueKind.String || !Fonts.Contains(font.GetString()!))) throw new ValidationException("unsupported_template_font");
        // fontSize must be a JSON number in the range (0, 512]; a numeric string such as "12"
        // fails.
        if (element.TryGetProperty("fontSize", out var size) && (size.ValueKind != JsonValueKind.Number || !size.TryGetDecimal(out var parsed) || parsed <= 0m || parsed > 512m)) throw new ValidationException("unsupported_template_style");
        CheckSet(element, "fontStyle", "normal", "italic");
        CheckSet(element, "textDecoration", "none", "underline", "line-through");
        CheckSet(element, "textAlign", "left", "center", "right");
        CheckBool(element, "autoFit");
        CheckBool(element, "ellipsis");
        // The weight must be a string; a JSON number 700 fails, and so do "100" to "300".
        if (element.TryGetProperty("fontWeight", out var weight) &&
            !(weight.ValueKind == JsonValueKind.String && weight.GetString() is "normal" or "bold" or "400" or "500" or "600" or "700" or "800" or "900"))
            throw new ValidationException("unsupported_template_style");
    }

    private static void CheckSet(JsonElement element, string property, params string[] values)
    {
        // An absent property passes. A present one must be a string in the list with exact case,
        // so "Italic" fails.
        if (element.TryGetProperty(property, out var value) && (value.ValueKind != JsonValueKind.String || !values.Contains(value.GetString(), StringComparer.Ordinal))) throw new ValidationException("unsupported_template_style");
    }

    private static void CheckBool(JsonElement element, string property)
    {
        // Only JSON true or false pass; the string "true" fails.
        if (element.TryGetProperty(property, out var value) && value.ValueKind is not JsonValueKind.True and not JsonValueKind.False) throw new ValidationException("unsupported_template_style");
    }

    private static void RejectRemoteAssets(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in value.EnumerateObject())
            {
                if (property.Name is "imageUrl" or "imageSourceUrl" or "src" or "url" && property.Value.ValueKind == JsonValueKind.String && Uri.TryCreate(property.Value.GetString(), UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https") throw new ValidationException("remote_template_asset_unsupported");
                RejectRemoteAssets(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array) foreach (var item in value.EnumerateArray()) RejectRemoteAssets(item);
    }

    private static bool IsPng(byte[] value) => value.AsSpan().StartsWith(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
    /// <summary>
    /// Requires at least four bytes that start with the JPEG start-of-image marker.
    /// </summary>
    private static bool IsJpeg(byte[] value) => value.Length >= 4 && value[0] == 0xFF && value[1] == 0xD8;

    private static (int width, int height) PngDimensions(byte[] value)
    {
        // Width and height are read at fixed offsets 16 and 20 after the IHDR chunk type at offset
        // 12, so at least 24 bytes are needed.
        if (value.Length < 24 || System.Text.Encoding.ASCII.GetString(value, 12, 4) != "IHDR") throw new ValidationException("image_decode_invalid");
        var width = BinaryPrimitives.ReadInt32BigEndian(value.AsSpan(16, 4));
        var height = BinaryPrimitives.ReadInt32BigEndian(value.AsSpan(20, 4));
        // Values of 2^31 or more read as negative through the signed big-endian read, and are
        // rejected here.
        if (width <= 0 || height <= 0) throw new ValidationException("image_dimensions_invalid");
        return (width, height);
    }

    private static (int width, int height) JpegDimensions(byte[] value)
    {
        // Scanning starts after the two-byte start-of-image marker. Bytes are skipped one at a
        // time until the next 0xFF, and repeated 0xFF fill bytes are consumed as padding.
        var offset = 2;
        while (offset + 8 < value.Length)
        {
            if (value[offset++] != 0xFF) continue;
            var marker = value[offset++];
            while (marker == 0xFF && offset < value.Length) marker = value[offset++];
            // Start, end and restart markers have no length field, so scanning goes on right after
            // them.
            if (marker is 0xD8 or 0xD9) continue;
            if (marker is >= 0xD0 and <= 0xD7) continue;
            if (offset + 2 > value.Length) break;
            // The big-endian segment length includes its own two bytes, so offset + length lands
            // on the next marker.
            var length = (value[offset] << 8) | value[offset + 1];
            if (length < 2 || offset + length > value.Length) break;
            // Frame markers exclude C4, C8 and CC, which share the range but carry no image size.
            var sof = marker is >= 0xC0 and <= 0xC3 or >= 0xC5 and <= 0xC7 or >= 0xC9 and <= 0xCB or >= 0xCD and <= 0xCF;
            if (sof)
            {
                if (length < 7) break;
                // After the length come one precision byte, then height and then width. A length
                // below 7 cannot hold them, and the earlier bound check keeps offset + 6 inside
                // the array.
                var height = (value[offset + 3] << 8) | value[offset + 4];
                var width = (value[offset + 5] << 8) | value[offset + 6];
                if (width <= 0 || height <= 0) break;
                return (width, height);
            }
            offset += length;
        }
        // Any early break, or running out of data without a frame header, ends up here.
        throw new ValidationException("image_decode_invalid");
    }

    private static JsonElement RequireObject(JsonElement root, string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object ? value : throw new ValidationException("template_contract_invalid");
    /// <summary>
    /// Whitespace-only strings count as missing.
    /// </summary>
    private static string RequireString(JsonElement root, string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()) ? value.GetString()! : throw new ValidationException("template_contract_invalid");
    private static void RequireInteger(JsonElement root, string name, int expected)
    {
        // A non-number version makes TryGetInt32 throw InvalidOperationException, which yields
        // template_contract_invalid instead of this code. A value of 2.0 returns false and lands
        // here.
        if (!root.TryGetProperty(name, out var value) || !value.TryGetInt32(out var actual) || actual != expected) throw new ValidationException("template_schema_version_invalid");
    }
    private static decimal RequireFiniteDecimal(JsonElement root, string name)
    {
        // TryGetDecimal returns false for numbers outside decimal range, such as 1e400, and those
        // report template_geometry_invalid.
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetDecimal(out var result)) throw new ValidationException("template_geometry_invalid");
        return result;
    }

    /// <summary>
    /// Carries the failure code as both Code and Message. Validate converts it into a failure
    /// result, so it never leaves this class.
    /// </summary>
    private sealed class ValidationException(string code) : Exception(code)
    {
        public string Code { get; } = code;
    }
}
