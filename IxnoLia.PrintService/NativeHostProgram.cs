/*
 * Chooses the process role from the first argument: a chrome-extension origin runs the
 * native-messaging broker over stdin and stdout with that origin's stored configuration and
 * unprotected capability; any other argument goes to ProductionCommands.
 */
namespace IxnoLia.PrintService;

internal static class NativeHostProgram
{
    public static int Main(string[] args)
    {
        if (args.Length > 0 && args[0].StartsWith("chrome-extension://", StringComparison.Ordinal))
        {
            try
            {
                var store = NativeBridgeConfigurationStore.ForOrigin(HelperPaths.DataDirectory, args[0]);
                var configuration = store.Load();
                using var input = Console.OpenStandardInput();
                using var output = Console.OpenStandardOutput();
                new NativeMessagingBroker(configuration, store.UnprotectCapability(configuration))
                    .RunAsync(input, output, args[0], CancellationToken.None).GetAwaiter().GetResult();
                return 0;
            }
            catch (UnauthorizedAccessException exception)
            {
                // Stdout carries the messaging stream, so the denial goes to stderr with exit code
                // 1.
                Console.Error.WriteLine(exception.Message);
                return 1;
            }
        }
        // With no arguments the command is the empty string and the remaining argument list is
        // empty.
        return ProductionCommands.RunAsync(args.Length > 0 ? args[0] : "", args.Skip(1).ToArray()).GetAwaiter().GetResult();
    }
}
