using CommandLine;

/// <summary>
/// Command-line options; every option is optional, and the defaults give a real run with no service
/// management.
/// </summary>
public class Parameters
{
    /// <summary>
    /// Root path of the installation, will be read from the registry if not supplied at the command line
    /// </summary>
    [Option('p', "path", Required = false, HelpText = "OPTIONAL, The installation root (if not supplied value is read from the registry)")]
    public string Root { get; set; } = "";

    /// <summary>
    /// if true, the tool will run but not modify anything - outputting a report of what would be done instead
    /// </summary>
    [Option("dry-run", Required = false, HelpText = "OPTIONAL, When present the tool will be just logging - use this to see what will happen before you apply the patch")]
    public bool DryRun { get; set; } = false;

    /// <summary>
    /// if true, the tool will stop any running TorleTec SafeQ services before it starts and restart them once it is done
    /// </summary>
    [Option("manage-services", Required = false, HelpText = "OPTIONAL, When present the tool will attempt to stop running services, apply the patch, and restart the appropriate services")]
    public bool ManageServices { get; set; } = false;

    /// <summary>
    /// This also lowers the log level, so Debug messages from the patchers become visible.
    /// </summary>
    [Option("verbose", Required = false, HelpText = "OPTIONAL, When present every scanned jar/war file will be logged, without this option only vulnerable files are logged")]
    public bool Verbose { get; set; } = false;

}
