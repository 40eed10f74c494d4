/*
 * Reads and checks the helper package's publish metadata, names the installer file and hashes
 * files, and defines small setup types. HelperPackageMetadata.Read returns null for a missing,
 * oversized, unparsable or invalid metadata file. PrintPipelineSlot holds a replaceable pipeline
 * reference, and SetupReadiness is a plain record of setup state.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace IxnoLia.PrintService;

public sealed record HelperPackageMetadata(
    string ProductVersion,
    string HelperVersion,
    string BuildCommit,
    string TargetRid,
    bool SelfContained,
    string PackageMode,
    string ExtensionId)
{
    public const string FileName = "publish-metadata.json";
    private const long MaximumBytes = 64 * 1024;

    /// <summary>
    /// Collects JSON properties that match no positional parameter.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; init; }

    /// <summary>
    /// The null checks come first so the regex calls never get null. Since &amp;&amp; binds tighter
    /// than ||, each PackageMode test pairs with its own "-dev" check. For example, HelperVersion
    /// "1.2.3" with ProductVersion "1.2.3-dev.4" passes only in DEVELOPMENT mode, "1.2.3" passes
    /// only in PRODUCTION mode, and "1.2.4" fails.
    /// </summary>
    public void Validate()
    {
        if (ProductVersion is null
            || HelperVersion is null
            || BuildCommit is null
            || ExtensionId is null
            || !Regex.IsMatch(ProductVersion,
                "^[0-9]+\\.[0-9]+\\.[0-9]+(?:-[a-zA-Z0-9.-]+)?$",
                RegexOptions.CultureInvariant)
            || !Regex.IsMatch(HelperVersion,
                "^[0-9]+\\.[0-9]+\\.[0-9]+$",
                RegexOptions.CultureInvariant)
            || (ProductVersion != HelperVersion
                && !ProductVersion.StartsWith(
                    HelperVersion + "-",
                    StringComparison.Ordinal))
            || !Regex.IsMatch(BuildCommit,
                "^(?:[0-9a-f]{8}|[0-9a-f]{40}|unknown)$",
                RegexOptions.CultureInvariant)
            || TargetRid != "win-x64"
            || !SelfContained
            || PackageMode is not ("DEVELOPMENT" or "PRODUCTION")
            || PackageMode == "DEVELOPMENT"
            && !ProductVersion.Contains("-dev", StringComparison.Ordinal)
            || PackageMode == "PRODUCTION"
            && ProductVersion.Contains("-dev", StringComparison.Ordinal)
            || !Regex.IsMatch(ExtensionId,
                "^[a-p]{32}$",
                RegexOptions.CultureInvariant))
            throw new InvalidDataException("helper_package_metadata_invalid");
    }

    public static HelperPackageMetadata? Read(string directory)
    {
        var path = Path.Combine(directory, FileName);
        if (!File.Exists(path)) return null;
        try
        {
            // The size is checked before reading, so a file over 64 KiB is never loaded.
            if (new FileInfo(path).Length > MaximumBytes) return null;
            var metadata = JsonSerializer.Deserialize<HelperPackageMetadata>(
                File.ReadAllText(path),
                JsonDefaults.Options);
            // Deserialize yields null for a JSON literal null, which is returned as is.
            metadata?.Validate();
            return metadata;
        }
        catch (Exception exception) when (exception is JsonException
            or InvalidDataException)
        {
            return null;
        }
    }

    public static string InstallerFileName(string productVersion)
        => $"IxnoLia-Print-Helper-Setup-{productVersion}.exe";

    /// <summary>
    /// Produces 64 lowercase hex characters for any file.
    /// </summary>
    public static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}

public sealed class HelperSetupException(string code) : Exception(code)
{
    /// <summary>
    /// Holds the same string that is passed to Exception as the message.
    /// </summary>
    public string Code { get; } = code;
}

public sealed class PrintPipelineSlot(PrintPipeline current)
{
    private PrintPipeline _current = current;

    /// <summary>
    /// With volatile access, readers on other threads see the latest pipeline stored by Replace
    /// without taking a lock.
    /// </summary>
    public PrintPipeline Current => Volatile.Read(ref _current);

    /// <summary>
    /// Only the reference is swapped; the previous pipeline is not touched here.
    /// </summary>
    public void Replace(PrintPipeline next) => Volatile.Write(ref _current, next);
}

/// <summary>
/// The trailing flags default to false when callers omit them.
/// </summary>
public sealed record SetupReadiness(
    string State,
    string Reason,
    string? PrinterName,
    string? TemplateId,
    decimal? WidthMm,
    decimal? HeightMm,
    int? Dpi,
    bool Landscape,
    bool LogoConfigured,
    bool AllowLiveEvents,
    bool CapabilityReady,
    string? PendingTestJobId,
    string? PendingTestJobState,
    bool PrinterConfigured = false,
    bool PrinterAvailable = false,
    bool TemplateConfigured = false,
    bool ReadyForLiveEvents = false);
