/*
 * Each test writes registry keys and service files into its own temporary folders, runs the
 * program's entry point or calls ModifyServices, and then compares the install snapshot and the
 * service status lines with what was set up. The constructor sets both environment variables
 * before any run, and Dispose clears them before deleting the folders and the install.
 */
using Serilog;

namespace springPatcher.Tests;

/// <summary>
/// Runs the program as a user does, with the registry and service stand-ins pointed at folders of
/// the test's own. These tests change environment variables and the console, so none runs in
/// parallel with another.
/// </summary>
[Collection("environment and console")]
public class ProgramTests : IDisposable
{
    private const string Management = "TorleTecSQ-Management";
    private const string DistributedLayer = "TorleTecSQ-SPOCGS";

    private readonly string _registry = Directory.CreateTempSubdirectory("registry").FullName;
    private readonly string _services = Directory.CreateTempSubdirectory("services").FullName;
    private readonly TestInstall _install = new();

    public ProgramTests()
    {
        Environment.SetEnvironmentVariable("STUB_REGISTRY", _registry);
        Environment.SetEnvironmentVariable("STUB_SERVICES", _services);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("STUB_REGISTRY", null);
        Environment.SetEnvironmentVariable("STUB_SERVICES", null);
        Directory.Delete(_registry, true);
        Directory.Delete(_services, true);
        _install.Dispose();
    }

    /// <summary>
    /// Returns everything the program wrote to the console, so tests can search it for messages.
    /// </summary>
    private static string Run(params string[] args)
    {
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            // The entry point takes one string array, so args is wrapped in an object array as its
            // single parameter.
            typeof(ClassPatch).Assembly.EntryPoint!.Invoke(null, new object[] { args });
        }
        finally
        {
            // Restoring the console in finally keeps later tests from writing into this run's
            // writer even when the program throws.
            Console.SetOut(console);
        }
        return output.ToString();
    }

    private void InstallDir(string key, string value)
    {
        var folder = Path.Combine(key.Split('\\', StringSplitOptions.RemoveEmptyEntries).Prepend(_registry).ToArray());
        Directory.CreateDirectory(folder);
        // The trailing newline is written because the registry reader trims it, so the value read
        // back equals the root path exactly.
        File.WriteAllText(Path.Combine(folder, "InstallDir"), value + "\n");
    }

    /// <summary>
    /// First line is the status as an enum name, parsed by ServiceController.Status; second line is
    /// the display name.
    /// </summary>
    private void Service(string name, string status) =>
        File.WriteAllText(Path.Combine(_services, name), $"{status}\n{name} service\n");

    /// <summary>
    /// Reads the status line that Stop and Start rewrite, so it returns names such as "Running" or
    /// "Stopped".
    /// </summary>
    private string Status(string name) => File.ReadLines(Path.Combine(_services, name)).First();

    [Theory]
    [InlineData(@"SOFTWARE\WOW6432Node\DradeVio\Dispatcher Paragon\")]
    [InlineData(@"SOFTWARE\WOW6432Node\TorleTec Corporation\TorleTec SafeQ 6\")]
    public void WithoutPath_TheInstallFolderIsReadFromTheRegistry(string key)
    {
        InstallDir(key, _install.Root);

        Run();

        Assert.True(_install.AllPatched());
    }

    [Fact]
    public void PathThatDoesNotExist_ChangesNothing()
    {
        InstallDir(@"SOFTWARE\WOW6432Node\DradeVio\Dispatcher Paragon", _install.Root);
        var before = _install.Snapshot();

        // The registry points at a valid install, so the unchanged snapshot shows that the missing
        // -p path is not replaced by the registry value.
        var output = Run("-p", _install.Root + "-missing");

        Assert.Contains("does not exist", output);
        Assert.Equal(before, _install.Snapshot());
    }

    [Fact]
    public void RunningServiceWithoutManageServices_PatchesNothing()
    {
        Service(Management, "Running");
        var before = _install.Snapshot();

        var output = Run("-p", _install.Root);

        Assert.Contains("Management service", output);
        Assert.Equal(before, _install.Snapshot());
        Assert.Equal("Running", Status(Management));
    }

    [Fact]
    public void ManageServices_PatchesAndStartsTheServiceAgain()
    {
        Service(Management, "Running");

        Run("-p", _install.Root, "--manage-services");

        Assert.True(_install.AllPatched());
        Assert.Equal("Running", Status(Management));
    }

    [Fact]
    public void ModifyServices_StopsAllRunningServicesButStartsOnlyManagementAgain()
    {
        Service(Management, "Running");
        Service(DistributedLayer, "Running");
        string statusDuringPatch = null;

        // The callback runs between stopping and restarting, so it records both statuses while the
        // patch would be applied.
        YServiceController.ModifyServices(new LoggerConfiguration().CreateLogger(), false,
            () => statusDuringPatch = Status(Management) + " " + Status(DistributedLayer));

        Assert.Equal("Stopped Stopped", statusDuringPatch);
        Assert.Equal("Running", Status(Management));
        Assert.Equal("Stopped", Status(DistributedLayer));
    }

    [Fact]
    public void ModifyServices_StopsAPausedServiceInsteadOfWaitingForItForever()
    {
        Service(Management, "Paused");

        var modify = Task.Run(() => YServiceController.ModifyServices(new LoggerConfiguration().CreateLogger(), false, () => { }));

        // A paused service never turns Stopped by waiting alone, so finishing within ten seconds
        // shows that ModifyServices stops it.
        Assert.True(modify.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal("Stopped", Status(Management));
    }

    [Fact]
    public void DryRunWithDistributedLayer_ShowsTheNoticeAndReportsEachPatchChangingNothing()
    {
        Service(DistributedLayer, "Running");
        var before = _install.Snapshot();

        var output = Run("-p", _install.Root, "--dry-run");

        Assert.Contains("near roaming cluster", output);
        // Splitting on the phrase gives one more piece than there are matches, so 8 pieces means 7
        // reports, the number of entries in Components.
        Assert.Equal(7, output.Split("patch would be applied").Length - 1);
        Assert.Equal(before, _install.Snapshot());
        Assert.Equal("Running", Status(DistributedLayer));
    }
}
