/*
 * Entry point with three modes. A single account flag pairs or unpairs, prints a JSON result and
 * exits 0 or 1. A test data directory runs the resident helper without UI. With no arguments, the
 * tray runs while HelperTrayRuntimeHost runs the resident helper. Once the tray loop ends, the
 * host's completion result becomes the exit code, with RestartAsync supplied for relaunching.
 */
using System.Diagnostics;
using System.Text.Json;
using IxnoLia.PrintService;

namespace IxnoLia.PrintHelper;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // The account flags are recognised only as the sole argument.
        bool pairCommand = args.Length == 1 &&
            (args[0] == "--pair-account" || args[0] == "--unpair-account");
        if (pairCommand)
        {
            HelperAccountCoordinator coordinator = HelperAccountCoordinator.Production(HelperPaths.DataDirectory);
            HelperAccountResult result = (args[0] == "--pair-account"
                ? coordinator.PairAsync()
                : coordinator.UnpairAsync()).GetAwaiter().GetResult();
            // Only Ok and Code are written, as one JSON object on standard output.
            Console.WriteLine(JsonSerializer.Serialize(new { result.Ok, result.Code }, JsonDefaults.Options));
            return result.Ok ? 0 : 1;
        }

        string? testDataDirectory = null;
        if (args.Length > 0)
        {
            // Any other argument shape throws, so the only other accepted form is exactly
            // --test-data-dir followed by a path.
            if (args.Length != 2 || args[0] != "--test-data-dir")
            {
                throw new ArgumentException("Supported options are --test-data-dir <path>, --pair-account, or --unpair-account.");
            }

            testDataDirectory = args[1];
        }

        if (testDataDirectory is not null)
        {
            return ResidentHelper.RunAsync(testDataDirectory).GetAwaiter().GetResult();
        }

        ApplicationConfiguration.Initialize();
        using HelperTrayRuntimeHost host = new(
            token => ResidentHelper.RunAsync(null, token));
        using HelperTrayApplicationContext context = new(
            host,
            new NamedPipeHelperTrayClient(HelperPaths.DataDirectory),
            new ExistingHelperAccountPairer(HelperAccountCoordinator.Production(HelperPaths.DataDirectory)));
        Application.Run(context);
        // Blocks until the host finishes; the host is handed RestartAsync for relaunching.
        return host.CompleteAsync(RestartAsync).GetAwaiter().GetResult();
    }

    private static Task RestartAsync()
    {
        // When the process path is unavailable, nothing is launched and the returned task still
        // completes.
        string? path = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(path))
        {
            // Under Mono the process is the runtime, which is given this program to run again.
            Process.Start(OperatingSystem.IsWindows()
                ? new ProcessStartInfo { FileName = path, UseShellExecute = true }
                : new ProcessStartInfo(path, "\"" + typeof(Program).Assembly.Location + "\""));
        }
        return Task.CompletedTask;
    }
}
