/*
 * Decides whether an existing Helper installation can be replaced by proving that each startup
 * command, native-host registration, manifest and bridge configuration it finds belongs to the
 * expected install. Inspect threads three shared collections through the helper methods: release
 * directories referenced by owned executables, extension IDs, and rejection codes. Ownership means
 * resolving to a correctly named executable directly inside installDirectory\releases, with
 * matching configuration and metadata and a valid signature from the expected publisher. After
 * that, each release directory is tested for deletability; referenced ones report failures, while
 * unreferenced ones are checked silently. The returned plan is safe only when no rejection was
 * recorded.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
namespace IxnoLia.PrintService;
public sealed record OwnedHelperReplacementPlan(bool ExistingState, bool SafeToReplace, bool RetireDevelopmentHost,
    IReadOnlyList<string> ExistingExtensionIds, IReadOnlyList<string> ObsoleteReleaseDirectories, IReadOnlyList<string> Rejections)
{
    /// <summary>
    /// Throws only when prior state was found and at least one rejection exists; with no existing
    /// state it passes whatever SafeToReplace says.
    /// </summary>
    public void RequireSafe()
    {
        if (ExistingState && !SafeToReplace)
            throw new InvalidOperationException("Existing Helper ownership could not be proven: " + string.Join(", ", Rejections));
    }
}
public sealed class OwnedHelperRuntimeInspector(IAuthenticodeVerifier authenticode)
{
    public const string ApprovedProductionExtensionId = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
    /// <summary>
    /// SignatureValid accepts a file only when the verifier reports this exact publisher string
    /// under case-sensitive ordinal comparison.
    /// </summary>
    internal const string ExpectedPublisher = "Example Signing Publisher, Inc.";
    public OwnedHelperReplacementPlan Inspect(
        string dataDirectory, string installDirectory, string? startupCommand, string? productionRegistration, string? developmentRegistration)
    {
        // All paths are normalized with GetFullPath so the later case-insensitive equality checks
        // compare like with like.
        var releaseRoot = Path.GetFullPath(Path.Combine(installDirectory, "releases"));
        var productionPath = Path.GetFullPath(Path.Combine(dataDirectory, "native-host.json"));
        var developmentPath = Path.GetFullPath(Path.Combine(dataDirectory, "native-host-development.json"));
        // Release paths compare case-insensitively as file paths, while extension IDs compare
        // ordinally.
        var releases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var extensionIds = new HashSet<string>(StringComparer.Ordinal);
        var rejections = new List<string>();
        // Any registration value or any of the four manifest and configuration files counts as
        // existing state.
        var existing = startupCommand is not null || productionRegistration is not null || developmentRegistration is not null
            || File.Exists(productionPath) || File.Exists(developmentPath)
            || File.Exists(Path.Combine(dataDirectory, "native-bridge.json")) || File.Exists(Path.Combine(dataDirectory, "native-bridge-development.json"));
        if (startupCommand is not null)
        {
            // The startup command must be exactly one quoted path with nothing after it; a command
            // carrying arguments parses to null and is rejected.
            var startupPath = ParseExactStartupCommand(startupCommand);
            if (startupPath is null || !TryOwnedExecutable(startupPath, releaseRoot, "IxnoLia.PrintHelper.exe", out var startupRelease))
                rejections.Add("startup_registration_unowned");
            else
            {
                releases.Add(startupRelease);
                VerifyExistingExecutable(startupPath, rejections, "startup_signature_invalid");
            }
        }
        InspectRegistration(productionRegistration, productionPath, "com.ixnolia.live_v2", Path.Combine(dataDirectory, "native-bridge.json"), releaseRoot, releases, extensionIds, rejections, "production");
        // The development registration may also point at the production manifest path, in which
        // case the production configuration file is checked against it.
        InspectRegistration(developmentRegistration, developmentPath, "com.ixnolia.live_v2_dev", Path.Combine(dataDirectory, "native-bridge-development.json"), releaseRoot, releases, extensionIds, rejections, "development", productionPath, Path.Combine(dataDirectory, "native-bridge.json"));
        // Manifests on disk that no registration names are still inspected; the production one is
        // skipped when the development registration already covered it.
        if (productionRegistration is null && !string.Equals(developmentRegistration, productionPath, StringComparison.OrdinalIgnoreCase) && File.Exists(productionPath))
            InspectManifest(productionPath, "com.ixnolia.live_v2", Path.Combine(dataDirectory, "native-bridge.json"), releaseRoot, releases, extensionIds, rejections, "production");
        if (developmentRegistration is null && File.Exists(developmentPath))
            InspectManifest(developmentPath, "com.ixnolia.live_v2_dev", Path.Combine(dataDirectory, "native-bridge-development.json"), releaseRoot, releases, extensionIds, rejections, "development");
        // A configuration file without its manifest still contributes its extension ID, or a
        // rejection if it cannot be read.
        InspectConfigurationOnly(Path.Combine(dataDirectory, "native-bridge.json"), File.Exists(productionPath), extensionIds, rejections, "production");
        InspectConfigurationOnly(Path.Combine(dataDirectory, "native-bridge-development.json"), File.Exists(developmentPath), extensionIds, rejections, "development");
        var deletable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var release in releases)
            if (ReleaseIsDeletable(release, releaseRoot, rejections, registered: true))
                deletable.Add(release);
        // Unregistered releases get a throwaway rejection list, so they can become deletable but
        // can never block replacement.
        if (Directory.Exists(releaseRoot))
            foreach (var release in Directory.EnumerateDirectories(releaseRoot))
                if (!releases.Contains(release) && ReleaseIsDeletable(release, releaseRoot, [], registered: false))
                    deletable.Add(Path.GetFullPath(release));
        return new OwnedHelperReplacementPlan(
            existing,
            rejections.Count == 0,
            developmentRegistration is not null || File.Exists(developmentPath),
            [.. extensionIds.OrderBy(value => value, StringComparer.Ordinal)],
            [.. deletable.OrderBy(value => value, StringComparer.OrdinalIgnoreCase)],
            rejections);
    }
    /// <summary>
    /// A null registration means nothing is registered; a registered path must normalize to the
    /// expected manifest or, for development, the production one.
    /// </summary>
    private void InspectRegistration(
        string? registeredPath,
        string expectedPath,
        string hostName,
        string configurationPath,
        string releaseRoot,
        HashSet<string> releases,
        HashSet<string> extensionIds,
        List<string> rejections,
        string label,
        string? legacyPath = null,
        string? legacyConfigurationPath = null)
    {
        if (registeredPath is null)
            return;
        string absolute;
        try { absolute = Path.GetFullPath(registeredPath); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        { rejections.Add(label + "_registration_path_invalid"); return; }
        var usesLegacyNameForProduction = legacyPath is not null
            && string.Equals(absolute, legacyPath, StringComparison.OrdinalIgnoreCase);
        if (!string.Equals(absolute, expectedPath, StringComparison.OrdinalIgnoreCase) && !usesLegacyNameForProduction)
        { rejections.Add(label + "_registration_unowned"); return; }
        // A registration pointing at a missing file adds no rejection; there is nothing on disk to
        // verify.
        if (!File.Exists(absolute))
            return;
        InspectManifest(
            absolute,
            hostName,
            usesLegacyNameForProduction ? legacyConfigurationPath! : configurationPath,
            releaseRoot,
            releases,
            extensionIds,
            rejections,
            label);
    }
    /// <summary>
    /// Each failed ownership check adds one code and returns early, so IDs and releases are
    /// recorded only after the name, type, single origin, broker path, configuration and metadata
    /// all agree.
    /// </summary>
    private void InspectManifest(
        string manifestPath,
        string hostName,
        string configurationPath,
        string releaseRoot,
        HashSet<string> releases,
        HashSet<string> extensionIds,
        List<string> rejections,
        string label)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(manifestPath));
            var root = document.RootElement;
            var origins = root.GetProperty("allowed_origins");
            var brokerPath = root.GetProperty("path").GetString();
            // The broker path must name IxnoLia.PrintService.exe inside a direct child of the
            // release root, and exactly one allowed origin is accepted.
            if (root.GetProperty("name").GetString() != hostName || root.GetProperty("type").GetString() != "stdio"
                || origins.GetArrayLength() != 1 || brokerPath is null || !TryExtensionId(origins[0].GetString(), out var extensionId)
                || !TryOwnedExecutable(brokerPath, releaseRoot, "IxnoLia.PrintService.exe", out var release))
            { rejections.Add(label + "_manifest_unowned"); return; }
            if (!TryReadConfigurationExtension(configurationPath, out var configurationExtensionId) || configurationExtensionId != extensionId)
            { rejections.Add(label + "_configuration_mismatch"); return; }
            var metadata = HelperPackageMetadata.Read(release);
            if (metadata is null)
            { rejections.Add(label + "_metadata_invalid"); return; }
            // Only the production host also requires PRODUCTION metadata whose extension ID equals
            // the manifest's.
            if (hostName == "com.ixnolia.live_v2" && (metadata.PackageMode != "PRODUCTION" || metadata.ExtensionId != extensionId))
            { rejections.Add("production_metadata_identity_mismatch"); return; }
            extensionIds.Add(extensionId);
            releases.Add(release);
            // The signature check runs after the release is recorded, so a bad signature adds a
            // rejection while the release stays in the set.
            VerifyExistingExecutable(brokerPath, rejections, label + "_broker_signature_invalid");
        }
        catch (Exception exception) when (exception is IOException or JsonException or InvalidOperationException or KeyNotFoundException or ArgumentException)
        {
            rejections.Add(label + "_manifest_invalid");
        }
    }
    private static void InspectConfigurationOnly(string path, bool manifestExists, HashSet<string> extensionIds, List<string> rejections, string label)
    {
        if (!File.Exists(path) || manifestExists)
            return;
        if (TryReadConfigurationExtension(path, out var extensionId))
            extensionIds.Add(extensionId);
        else
            rejections.Add(label + "_configuration_invalid");
    }
    /// <summary>
    /// Deletable means a direct child of the root with readable metadata, both executables present
    /// and both signatures valid. Missing metadata is a rejection only for registered releases that
    /// still hold an executable; a release lacking an executable is skipped silently.
    /// </summary>
    private bool ReleaseIsDeletable(string release, string releaseRoot, List<string> rejections, bool registered)
    {
        var helper = Path.Combine(release, "IxnoLia.PrintHelper.exe");
        var broker = Path.Combine(release, "IxnoLia.PrintService.exe");
        if (!Directory.Exists(release))
            return false;
        if (!IsDirectChild(release, releaseRoot))
        { if (registered) rejections.Add("release_path_unowned"); return false; }
        if (HelperPackageMetadata.Read(release) is null)
        {
            if (registered && (File.Exists(helper) || File.Exists(broker))) rejections.Add("release_metadata_invalid");
            return false;
        }
        if (!File.Exists(helper) || !File.Exists(broker))
            return false;
        if (!SignatureValid(helper) || !SignatureValid(broker))
        { if (registered) rejections.Add("release_signature_invalid"); return false; }
        return true;
    }
    private void VerifyExistingExecutable(string path, List<string> rejections, string code)
    { if (File.Exists(path) && !SignatureValid(path)) rejections.Add(code); }
    private bool SignatureValid(string path)
    {
        var verification = authenticode.Verify(path);
        return verification.Valid && string.Equals(verification.Publisher, ExpectedPublisher, StringComparison.Ordinal);
    }
    /// <summary>
    /// For root C:\App\releases, C:\App\releases\r1\IxnoLia.PrintService.exe yields release
    /// C:\App\releases\r1, while a file one level deeper fails the direct-child test.
    /// </summary>
    private static bool TryOwnedExecutable(string path, string releaseRoot, string expectedName, out string release)
    {
        release = "";
        try
        {
            var absolute = Path.GetFullPath(path);
            if (!string.Equals(Path.GetFileName(absolute), expectedName, StringComparison.OrdinalIgnoreCase)) return false;
            var candidate = Path.GetDirectoryName(absolute);
            if (candidate is null || !IsDirectChild(candidate, releaseRoot)) return false;
            release = candidate;
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }
    private static bool IsDirectChild(string path, string root)
        => string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase);
    private static string? ParseExactStartupCommand(string command)
    {
        // Length of at least 3 allows a quoted path of one character or more; the first closing
        // quote must be the last character, so "\"a\"" yields a but "\"a\" x" yields null.
        if (command.Length < 3 || command[0] != '"') return null;
        var end = command.IndexOf('"', 1);
        return end == command.Length - 1 ? command[1..end] : null;
    }
    private static bool TryExtensionId(string? origin, out string extensionId)
    {
        extensionId = "";
        if (origin is null || !origin.StartsWith("chrome-extension://", StringComparison.Ordinal) || !origin.EndsWith("/", StringComparison.Ordinal)) return false;
        var value = origin["chrome-extension://".Length..^1];
        if (!Regex.IsMatch(value, "^[a-p]{32}$", RegexOptions.CultureInvariant)) return false;
        extensionId = value;
        return true;
    }
    /// <summary>
    /// A configuration counts only if it deserializes with a well-formed extension ID and a
    /// non-blank PipeName and ProtectedCapability; read or JSON errors return false.
    /// </summary>
    private static bool TryReadConfigurationExtension(string path, out string extensionId)
    {
        extensionId = "";
        if (!File.Exists(path)) return false;
        try
        {
            var configuration = JsonSerializer.Deserialize<NativeBridgeConfiguration>(File.ReadAllText(path), JsonDefaults.Options);
            if (configuration is null || !Regex.IsMatch(configuration.ExtensionId, "^[a-p]{32}$", RegexOptions.CultureInvariant)
                || string.IsNullOrWhiteSpace(configuration.PipeName) || string.IsNullOrWhiteSpace(configuration.ProtectedCapability))
                return false;
            extensionId = configuration.ExtensionId;
            return true;
        }
        catch (Exception exception) when (exception is IOException or JsonException) { return false; }
    }
}
