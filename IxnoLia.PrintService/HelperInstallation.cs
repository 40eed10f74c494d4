using System.Text.Json;
using Microsoft.Win32;

namespace IxnoLia.PrintService;

/// <summary>One installed release and its per-user startup and Chrome Native Messaging registrations.</summary>
public sealed class HelperInstallation(string dataDirectory, string releaseDirectory, WindowsUserRegistration registration, bool developmentHost)
{
    private readonly NativeBridgeConfigurationStore store = new(dataDirectory, true, developmentHost);

    public string ResidentPath => Path.GetFullPath(Path.Combine(releaseDirectory, "IxnoLia.PrintHelper.exe"));

    private string BrokerPath => Path.GetFullPath(Path.Combine(releaseDirectory, "IxnoLia.PrintService.exe"));

    private string StartupCommand => "\"" + ResidentPath + "\"";

    private string PipeName => new HelperConfigurationStore(dataDirectory).Load().PipeName;

    public void Register(string extensionId)
    {
        store.Configure(extensionId, PipeName, BrokerPath);
        registration.NativeHostManifest = store.ManifestPath;
        registration.StartupCommand = StartupCommand;
    }

    public void RepairDevelopmentRegistration(string extensionId)
    {
        store.ConfigureDevelopmentRepair(extensionId, PipeName, BrokerPath);
        registration.NativeHostManifest = store.ManifestPath;
        registration.StartupCommand = StartupCommand;
    }

    public object RegistrationStatus() => new
    {
        autostartRegistered = string.Equals(registration.StartupCommand, StartupCommand, StringComparison.OrdinalIgnoreCase),
        nativeMessagingRegistered = string.Equals(registration.NativeHostManifest, store.ManifestPath, StringComparison.OrdinalIgnoreCase)
            && store.ManifestIsValid()
    };

    public void RemoveRegistrations(bool removeShared)
    {
        registration.NativeHostManifest = null;
        if (File.Exists(store.ManifestPath)) File.Delete(store.ManifestPath);
        if (removeShared) registration.StartupCommand = null;
    }

    public void RemoveCapability()
    {
        if (File.Exists(store.ConfigurationPath)) File.Delete(store.ConfigurationPath);
    }
}

/// <summary>The current user's Run entry for the Helper and the Chrome Native Messaging host key; null removes.</summary>
public sealed class WindowsUserRegistration(string hostName)
{
    internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private string HostKey => @"Software\Google\Chrome\NativeMessagingHosts\" + hostName;

    public string? StartupCommand
    {
        get => Read(RunKey, LegacyHelperMigration.DirectRunName);
        set => Write(RunKey, LegacyHelperMigration.DirectRunName, value);
    }

    public string? NativeHostManifest
    {
        get => Read(HostKey, "");
        set
        {
            if (value == null) Registry.CurrentUser.DeleteSubKeyTree(HostKey, false);
            else Write(HostKey, "", value);
        }
    }

    internal static string? Read(string key, string name)
    {
        using var opened = Registry.CurrentUser.OpenSubKey(key);
        return opened?.GetValue(name) as string;
    }

    internal static void Write(string key, string name, string? value)
    {
        if (value == null)
        {
            using var existing = Registry.CurrentUser.OpenSubKey(key, writable: true);
            existing?.DeleteValue(name, throwOnMissingValue: false);
            return;
        }
        using var created = Registry.CurrentUser.CreateSubKey(key);
        created.SetValue(name, value, RegistryValueKind.String);
    }
}

public sealed class HelperInstallException(string stage, string code, string message, Exception? inner, string? safeDetail, bool rollbackAttempted)
    : Exception(message, inner)
{
    public string Stage => stage;
    public string Code => code;
    public string? SafeDetail => safeDetail;
    public bool RollbackAttempted => rollbackAttempted;
}

/// <summary>The last install-helper outcome, kept in the data directory for support.</summary>
public static class HelperInstallDiagnostics
{
    private const string FileName = "helper-install-result.json";

    public static void WriteSuccess(string dataDirectory, string pairing, string printer)
        => Write(dataDirectory, new { result = "installed", recordedAt = DateTimeOffset.UtcNow, helperVersion = HelperBuildMetadata.Read().Version, pairing, printer });

    public static void WriteFailure(string dataDirectory, HelperInstallException exception, bool rollbackAttempted, bool rollbackSucceeded)
        => Write(dataDirectory, new
        {
            result = "failed", recordedAt = DateTimeOffset.UtcNow, helperVersion = HelperBuildMetadata.Read().Version,
            stage = exception.Stage, code = exception.Code, detail = exception.SafeDetail, rollbackAttempted, rollbackSucceeded
        });

    private static void Write(string dataDirectory, object value)
    {
        Directory.CreateDirectory(dataDirectory);
        NativeBridgeConfigurationStore.WriteAtomically(Path.Combine(dataDirectory, FileName), JsonSerializer.Serialize(value, JsonDefaults.Options));
    }
}

public static class PublishedPayload
{
    public static void Copy(string source, string releaseDirectory)
    {
        var root = Path.GetFullPath(source);
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(releaseDirectory, Path.GetRelativePath(root, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    public static void DeleteRelease(string releaseDirectory, string releasesRoot)
    {
        var release = Path.GetFullPath(releaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        if (!string.Equals(Path.GetDirectoryName(release), Path.GetFullPath(releasesRoot).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("release_path_unowned");
        if (Directory.Exists(release)) Directory.Delete(release, recursive: true);
    }
}

public static class InstallRollback
{
    public static void RestoreRegistration(WindowsUserRegistration registration, string? priorStartup, string? priorHost, string bridgeManifestPath, string? priorManifest)
    {
        registration.StartupCommand = priorStartup;
        registration.NativeHostManifest = priorHost;
        if (priorManifest != null) NativeBridgeConfigurationStore.WriteAtomically(bridgeManifestPath, priorManifest);
        else if (File.Exists(bridgeManifestPath)) File.Delete(bridgeManifestPath);
    }
}
