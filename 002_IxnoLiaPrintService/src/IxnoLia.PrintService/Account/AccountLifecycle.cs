using System.Diagnostics;

namespace IxnoLia.PrintService;

public sealed class ShellHelperUrlLauncher : IHelperUrlLauncher
{
    public void Open(string uri) =>
        Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
}
