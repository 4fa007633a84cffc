/*
 * Parses the command-line options, sets up logging, finds the installation root and runs the class
 * patch, either wrapped in a stop-and-restart of the managed services or directly. The root comes
 * from the -p option first and otherwise from the InstallDir registry value. A missing or
 * nonexistent root ends the run before anything is touched. When services are still running and
 * --manage-services was not given, a real run stops, while a dry run lists them and carries on. In
 * a dry run the report banner is printed both before and after the log of intended actions.
 */
using System.ServiceProcess;
using CommandLine;
using Microsoft.Win32;
using Serilog;
using springPatcher;

internal class Program
{
    private static void Main(string[] args)
    {
        var assignments = Parser.Default.ParseArguments<Parameters>(args);
        assignments.WithParsed(p =>
        {
            LoggerInit(p.Verbose);
            if (p.DryRun)
                PrintDryRunReport();
            // The prompt for the distributed layer service comes before any path check. In a dry
            // run it is only printed and no key is read.
            if (YServiceController.RunningServices.Any(s => s.ServiceName == "TorleTecSQ-SPOCGS"))
                DistributionServicePresent(p.DryRun);

            var baseKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\DradeVio\Dispatcher Paragon\");
            var fallbackKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\TorleTec Corporation\TorleTec SafeQ 6\");
            // The second key is read only when the first cannot be opened. If the first opens but
            // has no InstallDir value, installDir is null.
            var installDir = ((baseKey ?? fallbackKey)?.GetValue("InstallDir")) as string;
            // A non-blank -p always wins over the registry, and a blank or whitespace-only -p
            // counts as absent.
            var root = !string.IsNullOrWhiteSpace(p.Root) ? p.Root : (!string.IsNullOrWhiteSpace(installDir) ? installDir : null);
            if (root == null)
            {
                Log.Logger.Information("The directory was not find in registry. It is necessary to specify it with -p \"<install folder>\"");
                return;
            }

            if (!Directory.Exists(root))
            {
                Log.Logger.Information(
                    "The directory {Root} does not exist. If you need help rerun the command with --help",
                    root);
                return;
            }

            if (!p.ManageServices && YServiceController.RunningServices.Any())
            {
                Log.Logger.Information(
                    "Some services are not stopped and the option to manage them was not used (--manage-services). Exiting the tool as this may break your installation");
                Log.Logger.Information("Not stopped services are:");
                Log.Logger.Information("{NotStoppedServices}\n",
                    string.Join("", YServiceController.RunningServices.Select(s => "\n > " + s.DisplayName)));
                // A dry run falls through so the report still shows what the patch would do.
                if (!p.DryRun)
                    return;
            }

            // This local function captures root and the parsed options, so it can be handed to
            // ModifyServices as the action run between stopping and restarting the services.
            void Exec()
            {
                var classPatch = new ClassPatch(root, p.DryRun, Log.Logger);
                classPatch.Exec();
            }

            if (p.ManageServices)
                YServiceController.ModifyServices(Log.Logger, p.DryRun, Exec);
            else
                Exec();

            if (p.DryRun)
                PrintDryRunReport();
        });
    }


    /// <summary>
    /// prints out the dry run report banner
    /// </summary>
    internal static void PrintDryRunReport()
    {
        Log.Logger.Information("\n*********************************************************************");
        Log.Logger.Information("* DRY RUN REPORT");
        Log.Logger.Information("* No action was taken, no files were modified. This is just a report");
        Log.Logger.Information("*********************************************************************\n");
    }

    /// <summary>
    /// prints out a notice that the distributed layer service (TorleTecSQ-SPOCGS) is running and waits for confirmation
    /// </summary>
    internal static void DistributionServicePresent(bool dryRun)
    {
        Log.Logger.Information("One of the services running is the distributed layer service, that probably means your are running a near roaming cluster");
        Log.Logger.Information("!!! It is important that you follow the proper procedure to restart the your NRG, otherwise you might brick your cluster");
        Log.Logger.Information("Are you sure you want to continue? [Y/n]: ");

        if (!dryRun)
        {
            // ReadKey(true) does not echo the key. Y or Enter continue, and any other key ends the
            // process with exit code 0.
            var key = Console.ReadKey(true);
            switch (key.Key)
            {
                case ConsoleKey.Y:
                case ConsoleKey.Enter:
                    break;
                default:
                    Log.Logger.Information("You selected {Key}, exiting", key.KeyChar);
                    Environment.Exit(0);
                    break;
            }

            Log.Logger.Information("Key {Key} selected continuing the execution", key.KeyChar);
        }
    }


    /// <summary>
    /// setups up the logger, ouputs to a log file and the console
    /// </summary>
    /// <param name="verbose">turns on/off debug output</param>
    internal static void LoggerInit(bool verbose)
    {
        // With --verbose the minimum level drops to Verbose, which lets the patchers' Debug
        // messages through. Otherwise only Information and above are written.
        var logger = new LoggerConfiguration().MinimumLevel.Is(verbose ? Serilog.Events.LogEventLevel.Verbose : Serilog.Events.LogEventLevel.Information)
            .WriteTo.Console(outputTemplate: "{Message:l}{NewLine}{Exception}");

        // The Unix-seconds suffix gives each run its own log file, and the file is capped at 1024
        // * 1024 * 1024 bytes, that is 1 GiB.
        Log.Logger = logger.WriteTo.File($"springPatcher_{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}.log", outputTemplate: "{Message:l}{NewLine}{Exception}", fileSizeLimitBytes: (1024 * 1024 * 1024)).CreateLogger();
    }
}
