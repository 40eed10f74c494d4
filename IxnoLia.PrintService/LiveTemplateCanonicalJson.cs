using System.Security.Cryptography;
using System.Text.Json;
using IxnoLia.PrintService.Core.LiveTemplate;

namespace IxnoLia.PrintService;

/// <summary>
/// The one canonical form of template JSON: object keys in ordinal order, no whitespace,
/// numbers as sent, strings with minimal escaping. Content hashes, selection versions and
/// cached definitions all use it.
/// </summary>
public static class LiveTemplateCanonicalJson
{
    public static byte[] Serialize(JsonElement value) => CanonicalJsonWriter.Write(value);

    /// <summary>
    /// The result is "sha256:" plus lowercase hex, the form HashPattern in the validator requires.
    /// Changing Serialize changes every content hash and selection version.
    /// </summary>
    public static string Hash(JsonElement value) =>
        "sha256:" + Convert.ToHexString(SHA256.HashData(Serialize(value))).ToLowerInvariant();
}
