/*
 * Stores and finds the per-user native messaging identity that links a Chrome extension to the
 * broker. That identity is a JSON configuration (extension ID, pipe name, capability protected
 * with Windows DPAPI) plus a host manifest that names the broker executable and one allowed
 * origin. Production and development families share the data directory, each with its own file
 * pair and host name. Static helpers decide which family is installed, move a development identity
 * out of the production file names, and resolve which family answers an origin or a registered
 * manifest. Files are replaced by writing a temporary file and moving it over the target.
 */
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Tracing;
using System.Drawing.Printing;
using System.IO.Pipes;
using System.Management;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace IxnoLia.PrintService;

/// <summary>
/// RuntimeStatus is a delegate, so the status is computed each time it is invoked rather than
/// captured when the record is built.
/// </summary>
public sealed record ServiceMetadata(
    string Version,
    string BuildCommit,
    DateTimeOffset StartedAt,
    string PrintMode = "fake",
    string? ConfiguredPrinter = null,
    string TemplateId = "system-basic-v1",
    Func<HelperRuntimeStatus>? RuntimeStatus = null,
    string? InstanceId = null);

/// <summary>
/// Shape of the configuration JSON; ProtectedCapability is the base64 text of the capability bytes
/// after DPAPI protection for the current user.
/// </summary>
public sealed record NativeBridgeConfiguration(
    string ExtensionId,
    string PipeName,
    string ProtectedCapability);

public sealed record ActiveNativeBridgeRuntime(
    NativeBridgeConfigurationStore Store,
    string ManifestPath,
    string ResidentPath);

/// <summary>
/// A store is only a set of paths derived from dataDirectory and the two flags; nothing is read
/// until a member touches the files, and several stores over the same directory are built freely.
/// </summary>
public sealed class NativeBridgeConfigurationStore(
    string dataDirectory,
    bool production = false,
    bool developmentHost = false)
{
    public const string DevelopmentHostName = "com.ixnolia.live_v2_dev";
    public const string ProductionHostName = "com.ixnolia.live_v2";

    /// <summary>
    /// developmentHost overrides production: (true, true) and the default (false, false) both
    /// select the development family.
    /// </summary>
    public bool IsProductionHost => production && !developmentHost;

    public string HostName => IsProductionHost
        ? ProductionHostName
        : DevelopmentHostName;

    /// <summary>
    /// For example, a production store over C:\Data resolves to C:\Data\native-host.json, a
    /// development store to C:\Data\native-host-development.json.
    /// </summary>
    public string ManifestPath => Path.Combine(dataDirectory, IsProductionHost
        ? "native-host.json"
        : "native-host-development.json");

    public string ConfigurationPath => Path.Combine(dataDirectory,
        IsProductionHost ? "native-bridge.json" : "native-bridge-development.json");

    public bool Exists => File.Exists(ConfigurationPath);

    /// <summary>
    /// Returns true when a manifest naming the development host is found, either in the development
    /// file or in the production-named file, unless the production-named file names the production
    /// host.
    /// </summary>
    public static bool InstalledDevelopmentHost(string dataDirectory)
    {
        var production = Path.Combine(dataDirectory, "native-host.json");
        if (ManifestHasName(production, ProductionHostName))
        {
            // Production is the default. A development build may not demote it
            // merely by having been launched outside `deploy`.
            return false;
        }

        // Development manifest file is authoritative; a residual root
        // development manifest (written by an older non-Production test run,
        // for example) is also recognised so we don't restart into the wrong
        // build.
        return ManifestHasName(Path.Combine(dataDirectory,
            "native-host-development.json"), DevelopmentHostName)
            || ManifestHasName(production, DevelopmentHostName);
    }

    /// <summary>
    /// Copies a development identity that sits under the production file names into the development
    /// file names. It requires the manifest to name the development host, the configuration to
    /// exist, and the manifest's single origin to match the configuration's extension ID. Existing
    /// development files are kept, so it can return true without copying anything; the source files
    /// stay until RemoveLegacyDevelopmentIdentityFiles deletes them.
    /// </summary>
    public static bool MigrateLegacyDevelopmentIdentity(string dataDirectory)
    {
        // production: true makes this store's paths native-host.json and native-bridge.json, the
        // files being migrated from.
        var legacy = new NativeBridgeConfigurationStore(dataDirectory, true);
        if (!ManifestHasName(legacy.ManifestPath, DevelopmentHostName)
            || !legacy.Exists)
        {
            return false;
        }

        NativeBridgeConfiguration configuration;
        try
        {
            // Load throws InvalidDataException for a malformed configuration, which the filter
            // below turns into a false result.
            configuration = legacy.Load();
            using var document = JsonDocument.Parse(File.ReadAllText(legacy.ManifestPath));
            var origins = document.RootElement.GetProperty("allowed_origins");
            if (origins.GetArrayLength() != 1
                || origins[0].GetString() != "chrome-extension://"
                    + configuration.ExtensionId + "/")
            {
                return false;
            }
        }
        catch (Exception exception) when (exception is IOException
            or JsonException or InvalidOperationException
            or KeyNotFoundException or InvalidDataException)
        {
            return false;
        }

        // The default constructor gives the development family paths, the migration target.
        var target = new NativeBridgeConfigurationStore(dataDirectory);
        Directory.CreateDirectory(dataDirectory);
        if (!target.Exists)
        {
            // The configuration text is copied verbatim, so the DPAPI-protected capability is
            // carried over without being unprotected.
            WriteAtomically(target.ConfigurationPath,
                File.ReadAllText(legacy.ConfigurationPath));
        }

        // Installation is the switch boundary: a half-migrated Production
        // manifest is recovery evidence, not a production bridge identity.
        if (!File.Exists(target.ManifestPath))
        {
            WriteAtomically(target.ManifestPath,
                File.ReadAllText(legacy.ManifestPath));
        }
        return true;
    }

    public static bool IsLegacyDevelopmentIdentity(string dataDirectory) =>
        ManifestHasName(Path.Combine(dataDirectory, "native-host.json"),
            DevelopmentHostName);

    /// <summary>
    /// Deletes both production-named files, but only while native-host.json names the development
    /// host, so a production identity is never removed here.
    /// </summary>
    public static void RemoveLegacyDevelopmentIdentityFiles(string dataDirectory)
    {
        if (!IsLegacyDevelopmentIdentity(dataDirectory))
        {
            return;
        }

        var legacy = new NativeBridgeConfigurationStore(dataDirectory, true);
        if (File.Exists(legacy.ManifestPath))
        {
            File.Delete(legacy.ManifestPath);
        }
        if (File.Exists(legacy.ConfigurationPath))
        {
            File.Delete(legacy.ConfigurationPath);
        }
    }

    /// <summary>
    /// Prefers the family whose configuration exists and whose manifest carries its own host name,
    /// production first. Otherwise it falls back on the configuration alone: if native-bridge.json
    /// exists but its manifest names the development host and no development configuration exists,
    /// the production store is still returned.
    /// </summary>
    public static NativeBridgeConfigurationStore ForResident(string dataDirectory)
    {
        var production = new NativeBridgeConfigurationStore(dataDirectory, true);
        if (production.Exists
            && ManifestHasName(production.ManifestPath, ProductionHostName))
        {
            return production;
        }

        var development = new NativeBridgeConfigurationStore(dataDirectory);
        if (development.Exists
            && ManifestHasName(development.ManifestPath, DevelopmentHostName))
        {
            return development;
        }

        return production.Exists ? production : development;
    }

    public static NativeBridgeConfigurationStore ForOrigin(string dataDirectory,
        string origin)
    {
        foreach (var candidate in new[]
        {
            new NativeBridgeConfigurationStore(dataDirectory, true),
            new NativeBridgeConfigurationStore(dataDirectory),
        })
        {
            if (!candidate.Exists || !candidate.ManifestIsValid())
            {
                continue;
            }
            var configuration = candidate.Load();
            if (origin == "chrome-extension://" + configuration.ExtensionId + "/")
            {
                return candidate;
            }
        }
        throw new UnauthorizedAccessException("native_extension_origin_mismatch");
    }

    /// <summary>
    /// Validation runs before LoadOrCreateCapability, so bad input never reads or creates a
    /// capability. An existing configuration keeps its capability, so rerunning with a new
    /// extension ID or path keeps the same secret.
    /// </summary>
    public NativeBridgeConfiguration Configure(string extensionId,
        string pipeName, string executablePath)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                "Native bridge configuration requires Windows DPAPI.");
        }

        // Chrome extension IDs are 32 characters drawn from a to p; the pattern rejects anything
        // else, including uppercase letters.
        if (!System.Text.RegularExpressions.Regex.IsMatch(extensionId,
            "^[a-p]{32}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)
            || string.IsNullOrWhiteSpace(pipeName)
            || pipeName.Length > 128)
        {
            throw new ArgumentException(
                "An exact Chrome extension ID and bounded pipe name are required.");
        }

        var capability = LoadOrCreateCapability();
        try
        {
            return Configure(extensionId, pipeName, executablePath, capability);
        }
        finally
        {
            // The capability array is zeroed even when writing fails, so the plain secret does not
            // stay in managed memory.
            CryptographicOperations.ZeroMemory(capability);
        }
    }

    /// <summary>
    /// Rewrites the existing per-user native host files without replacing the
    /// installed broker. The resident bridge identity must already be installed.
    /// </summary>
    public NativeBridgeConfiguration ConfigureDevelopmentRepair(
        string extensionId, string pipeName, string executablePath)
    {
        // Repair only rewrites development files; on a production store it throws before touching
        // anything.
        if (IsProductionHost)
        {
            throw new InvalidOperationException(
                "development_bridge_required");
        }

        // The capability comes from whichever family ForResident picks, possibly production, so
        // repaired development files share the resident broker's secret.
        var resident = ForResident(dataDirectory);
        if (!resident.Exists || !resident.ManifestIsValid())
        {
            throw new InvalidDataException(
                "resident_bridge_identity_unavailable");
        }
        var configuration = resident.Load();
        // An ordinal pipe-name mismatch stops the repair, since the rewritten files would name a
        // pipe the resident broker does not serve.
        if (!string.Equals(configuration.PipeName, pipeName, StringComparison.Ordinal))
        {
            throw new InvalidDataException("resident_bridge_pipe_mismatch");
        }

        var capability = resident.UnprotectCapability(configuration);
        try
        {
            return Configure(extensionId, pipeName, executablePath, capability);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(capability);
        }
    }

    /// <summary>
    /// Writes the configuration first and the manifest second. If the process stops between the
    /// two, ManifestIsValid reports false until a later Configure completes.
    /// </summary>
    private NativeBridgeConfiguration Configure(string extensionId,
        string pipeName, string executablePath, byte[] capability)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                "Native bridge configuration requires Windows DPAPI.");
        }

        if (!System.Text.RegularExpressions.Regex.IsMatch(extensionId,
            "^[a-p]{32}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)
            || string.IsNullOrWhiteSpace(pipeName)
            || pipeName.Length > 128)
        {
            throw new ArgumentException(
                "An exact Chrome extension ID and bounded pipe name are required.");
        }

        // DPAPI with CurrentUser scope and no extra entropy; only the same Windows user can
        // unprotect the result.
        var protectedCapability = Convert.ToBase64String(
            ProtectedData.Protect(capability, null,
                DataProtectionScope.CurrentUser));
        var configuration = new NativeBridgeConfiguration(extensionId, pipeName,
            protectedCapability);
        Directory.CreateDirectory(dataDirectory);
        WriteAtomically(ConfigurationPath, JsonSerializer.Serialize(configuration,
            JsonDefaults.Options));

        // The manifest path is made absolute against the current directory. allowed_origins always
        // holds exactly the one origin that ManifestIsValid and the resolvers later require.
        var manifest = new
        {
            name = HostName,
            description = IsProductionHost
                ? "IxnoLia Live v2 native broker"
                : "IxnoLia Live v2 development native broker",
            path = Path.GetFullPath(executablePath),
            type = "stdio",
            allowed_origins = new[] { "chrome-extension://" + extensionId + "/" },
        };
        WriteAtomically(ManifestPath, JsonSerializer.Serialize(manifest,
            JsonDefaults.Options));
        return configuration;
    }

    /// <summary>
    /// A JSON literal null deserializes to null and is rejected. The capability string is not
    /// checked here; bad base64 surfaces later as a FormatException in UnprotectCapability.
    /// </summary>
    public NativeBridgeConfiguration Load()
    {
        var configuration = JsonSerializer.Deserialize<NativeBridgeConfiguration>(
            File.ReadAllText(ConfigurationPath), JsonDefaults.Options) ??
            throw new InvalidDataException("native_bridge_configuration_invalid");
        if (!System.Text.RegularExpressions.Regex.IsMatch(configuration.ExtensionId,
            "^[a-p]{32}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)
            || string.IsNullOrWhiteSpace(configuration.PipeName))
        {
            throw new InvalidDataException("native_bridge_configuration_invalid");
        }
        return configuration;
    }

    /// <summary>
    /// The caller owns the returned plain bytes; callers in this class zero them when done. Data
    /// protected by another user fails with a CryptographicException.
    /// </summary>
    public byte[] UnprotectCapability(NativeBridgeConfiguration value) =>
        ProtectedData.Unprotect(Convert.FromBase64String(value.ProtectedCapability),
            null, DataProtectionScope.CurrentUser);

    /// <summary>
    /// A browser can only use a host entry if the manifest has not drifted from
    /// the native-bridge identity that the protected pipe expects.
    /// </summary>
    public bool ManifestIsValid()
    {
        if (!Exists || !File.Exists(ManifestPath))
        {
            return false;
        }

        try
        {
            var configuration = Load();
            using var document = JsonDocument.Parse(File.ReadAllText(ManifestPath));
            var root = document.RootElement;
            var origins = root.GetProperty("allowed_origins");
            return root.GetProperty("name").GetString() == HostName
                && root.GetProperty("type").GetString() == "stdio"
                && origins.GetArrayLength() == 1
                && origins[0].GetString() == "chrome-extension://"
                    + configuration.ExtensionId + "/";
        }
        catch (Exception exception) when (exception is IOException
            or JsonException or InvalidOperationException
            or KeyNotFoundException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Order: this family's own capability, then the other family's, then 32 fresh random bytes.
    /// Seeding from the other family lets production and development share one secret.
    /// </summary>
    private byte[] LoadOrCreateCapability()
    {
        if (Exists)
        {
            return UnprotectCapability(Load());
        }

        // A first credential is seeded from the other bridge family when one
        // is installed; otherwise a fresh one is generated.
        var source = IsProductionHost
            ? new NativeBridgeConfigurationStore(dataDirectory)
            : new NativeBridgeConfigurationStore(dataDirectory, true);
        return source.Exists ? source.UnprotectCapability(source.Load())
            : RandomNumberGenerator.GetBytes(32);
    }

    /// <summary>
    /// A missing file, unreadable JSON, a missing name or a non-string name all return false rather
    /// than throw.
    /// </summary>
    internal static bool ManifestHasName(string path, string expected)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            return document.RootElement.GetProperty("name").GetString() == expected;
        }
        catch (Exception exception) when (exception is IOException
            or JsonException or InvalidOperationException or KeyNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// The GUID-suffixed temporary file sits beside the target, so the overwriting move stays in
    /// the same directory. After a successful move the temporary file no longer exists; the finally
    /// block only cleans up after a failed write or move. UTF8Encoding(false) writes no byte-order
    /// mark.
    /// </summary>
    internal static void WriteAtomically(string path, string text)
    {
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temporary, text, new UTF8Encoding(false));
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Resolves the configuration family actually installed at the registered
    /// broker launcher. Residency metadata cannot redirect a translator to a
    /// different bridge or to its children.
    /// </summary>
    public static ActiveNativeBridgeRuntime? ResolveRegisteredRuntime(
        string dataDirectory, string? registeredResidentPath,
        params string[] registeredManifestPaths)
    {
        string? normalizedResident = registeredResidentPath is null
            ? null : Path.GetFullPath(registeredResidentPath);
        foreach (var manifestPath in registeredManifestPaths.Where(
            path => !string.IsNullOrWhiteSpace(path)).Distinct(
            StringComparer.OrdinalIgnoreCase))
        {
            if (manifestPath is null || !File.Exists(manifestPath))
            {
                continue;
            }

            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(
                    manifestPath));
                var root = document.RootElement;
                // The resident is always IxnoLia.PrintHelper.exe beside the manifest's executable:
                // a path of C:\App\broker.exe gives C:\App\IxnoLia.PrintHelper.exe. An empty path
                // makes GetFullPath throw ArgumentException, which skips this manifest.
                var resident = Path.Combine(Path.GetDirectoryName(
                    Path.GetFullPath(root.GetProperty("path").GetString() ?? ""))!,
                    "IxnoLia.PrintHelper.exe");
                // When a resident path was registered, only manifests pointing beside that same
                // executable are accepted, compared case-insensitively after both are made
                // absolute.
                if (normalizedResident is not null
                    && !string.Equals(normalizedResident, resident,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var origins = root.GetProperty("allowed_origins");
                if (origins.GetArrayLength() != 1)
                {
                    continue;
                }
                var origin = origins[0].GetString();
                // The manifest's host name only sets which family is tried first; any existing
                // family whose extension ID produces the origin is accepted.
                var candidateOrder = root.GetProperty("name").GetString()
                    == DevelopmentHostName
                    ? new[]
                    {
                        new NativeBridgeConfigurationStore(dataDirectory),
                        new NativeBridgeConfigurationStore(dataDirectory, true),
                    }
                    : new[]
                    {
                        new NativeBridgeConfigurationStore(dataDirectory, true),
                        new NativeBridgeConfigurationStore(dataDirectory),
                    };
                foreach (var candidate in candidateOrder)
                {
                    if (!candidate.Exists)
                    {
                        continue;
                    }
                    // A configuration that fails to load throws out of the candidate loop, so the
                    // remaining family for this manifest is not tried and the next manifest is.
                    var configuration = candidate.Load();
                    if (origin == "chrome-extension://"
                        + configuration.ExtensionId + "/")
                    {
                        return new ActiveNativeBridgeRuntime(candidate,
                            Path.GetFullPath(manifestPath), resident);
                    }
                }
            }
            catch (Exception exception) when (
                exception is IOException or JsonException
                or InvalidOperationException or KeyNotFoundException
                or InvalidDataException or ArgumentException)
            {
                continue;
            }
        }

        return null;
    }

}
