using System.Diagnostics;

namespace IxnoLia.PrintService;

/// <summary>
/// On Windows the shell opens the URI. Elsewhere the URI is quoted so that xdg-open gets it as one
/// argument.
/// </summary>
public sealed class ShellHelperUrlLauncher : IHelperUrlLauncher
{
    // Mono's shell execute looks xdg-open up but never runs it for a URL, so there it is run by name.
    public void Open(string uri) =>
        Process.Start(OperatingSystem.IsWindows()
            ? new ProcessStartInfo(uri) { UseShellExecute = true }
            : new ProcessStartInfo("xdg-open", "\"" + uri + "\""));
}
