/*
 * Validates one embedded logo image in a live template against the template's asset manifest, and
 * returns the decoded bytes with their hash, type and dimensions.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace IxnoLia.PrintService;

public sealed partial class LiveTemplateContractValidator
{
    private static ValidatedTemplateAsset ValidateAsset(string elementId, string dataUrl, JsonElement element, IReadOnlyList<LiveTemplateAsset> assets)
    {
        if (RequireString(element, "field") != "logo") throw new ValidationException("unsupported_template_field");
        if (!DataUrlPattern.IsMatch(dataUrl)) throw new ValidationException("image_data_url_invalid");
        // The declared type sits between "data:", which is five characters, and the first
        // semicolon. For example, "data:image/PNG;base64,..." gives "image/png".
        var declared = dataUrl.Substring(5, dataUrl.IndexOf(';') - 5).ToLowerInvariant();
        // image/jpg is normalized to image/jpeg, so both forms match a manifest entry of
        // image/jpeg.
        var mimeType = declared is "image/jpeg" or "image/jpg" ? "image/jpeg" : declared == "image/png" ? "image/png" : throw new ValidationException("unsupported_image_type");
        var bytes = Convert.FromBase64String(dataUrl.Substring(dataUrl.IndexOf(',') + 1));
        if (bytes.Length > MaximumImageBytes) throw new ValidationException("image_too_large");
        // The bytes must carry the signature of the declared type, so a PNG labelled as JPEG
        // fails.
        var (width, height) = mimeType == "image/png"
            ? IsPng(bytes) ? PngDimensions(bytes) : throw new ValidationException("image_decode_invalid")
            : IsJpeg(bytes) ? JpegDimensions(bytes) : throw new ValidationException("image_decode_invalid");
        // The pixel product is computed as long, so two large dimensions can't overflow int.
        if (width > MaximumImageDimension || height > MaximumImageDimension || (long)width * height > MaximumImagePixels) throw new ValidationException("image_dimensions_invalid");
        var contentHash = "sha256:" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // SingleOrDefault throws if two manifest entries share this element id.
        var manifest = assets.SingleOrDefault(item => item.ElementId == elementId);
        // The recomputed hash, type, width and height must all equal the manifest's values.
        if (manifest is null || manifest.ContentHash != contentHash || manifest.MimeType != mimeType || manifest.WidthPx != width || manifest.HeightPx != height)
            throw new ValidationException("template_asset_manifest_mismatch");
        return new ValidatedTemplateAsset(elementId, contentHash, mimeType, bytes, width, height);
    }
}
