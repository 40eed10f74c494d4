using System.Reflection;
using System.Text.Json;

namespace IxnoLia.PrintService;

/// <summary>The camelCase JSON used on the pipe and in the Helper's own files.</summary>
public static class JsonDefaults
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}

/// <summary>The current user's Helper data and installation folders.</summary>
public static class HelperPaths
{
    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxnoLia", "LiveV2");

    public static string InstallDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "IxnoLia", "LiveV2");
}

/// <summary>Version and commit stamped into this build (InformationalVersion "x.y.z+commit").</summary>
public static class HelperBuildMetadata
{
    public static (string Version, string Commit) Read()
    {
        var informational = typeof(HelperBuildMetadata).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";
        var plus = informational.IndexOf('+');
        var version = plus < 0 ? informational : informational[..plus];
        var commit = plus < 0 ? "unknown" : informational[(plus + 1)..];
        return (version, commit.Length >= 8 ? commit : "unknown");
    }
}
