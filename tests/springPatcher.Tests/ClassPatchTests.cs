/*
 * Runs ClassPatch directly on a temporary install and checks the result through TestInstall: which
 * builds leave every file alone, which get the patched class added to each war, and how an
 * unpacked folder that already holds the class, or no unpacked folder, changes that.
 */
using Serilog;

namespace springPatcher.Tests;

public class ClassPatchTests
{
    /// <summary>
    /// No sink is configured, so the patch's log output goes nowhere.
    /// </summary>
    private static readonly ILogger Silent = new LoggerConfiguration().CreateLogger();

    [Theory]
    [InlineData("67", "29")]
    [InlineData(null, null)]
    public void UnaffectedOrUnknownBuild_LeavesInstallUntouched(string management, string spoc)
    {
        using var install = new TestInstall(management, spoc);
        var before = install.Snapshot();

        new ClassPatch(install.Root, false, Silent).Exec();

        // Snapshot lists every path with its file bytes, so any added, removed or changed file
        // fails the test.
        Assert.Equal(before, install.Snapshot());
    }

    [Theory]
    [InlineData("30", null)]
    [InlineData("67", "66")]
    public void AffectedBuild_AddsThePatchToEveryWarAndDeletesTheUnpackedFolders(string management, string spoc)
    {
        using var install = new TestInstall(management, spoc);

        new ClassPatch(install.Root, false, Silent).Exec();

        // Each war must hold the embedded resource named after the class file, must still hold
        // index.html, so it was extended rather than replaced, and must have lost its unpacked
        // folder.
        foreach (var (webApp, entry) in TestInstall.Components)
        {
            Assert.Equal(TestInstall.Resource(Path.GetFileName(entry)), install.EntryBytes(webApp, entry));
            Assert.True(install.HasEntry(webApp, TestInstall.OldEntry));
            Assert.False(install.Unpacked(webApp));
        }
        Assert.Equal(TestInstall.Resource("applicationContext.xml"), install.EntryBytes("YPS/webapps/ROOT", "WEB-INF/applicationContext.xml"));
    }

    [Fact]
    public void ComponentWhoseUnpackedFolderHoldsItsClass_IsLeftUntouched()
    {
        using var install = new TestInstall();
        // Components[3] is dibs-integration; its class file is put into the unpacked folder, and
        // the test expects that war alone to be skipped while Components[0] is still patched.
        var (webApp, entry) = TestInstall.Components[3];
        var marker = Path.Combine(install.Root, webApp, entry);
        Directory.CreateDirectory(Path.GetDirectoryName(marker));
        File.WriteAllText(marker, "");

        new ClassPatch(install.Root, false, Silent).Exec();

        Assert.False(install.HasEntry(webApp, entry));
        Assert.True(File.Exists(marker));
        Assert.True(install.HasEntry(TestInstall.Components[0].WebApp, TestInstall.Components[0].Entry));
    }

    [Fact]
    public void EndUserWarWithoutUnpackedFolder_GetsThePatch()
    {
        using var install = new TestInstall();
        // Components[6] is end-user; with its unpacked folder deleted, the war is still expected
        // to get the class.
        var (webApp, entry) = TestInstall.Components[6];
        Directory.Delete(Path.Combine(install.Root, webApp), true);

        new ClassPatch(install.Root, false, Silent).Exec();

        Assert.True(install.HasEntry(webApp, entry));
    }
}
