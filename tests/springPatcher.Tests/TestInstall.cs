/*
 * Builds the install layout in a fresh temporary folder and gives the tests checks on it: the
 * bytes of a war entry, whether an unpacked folder exists, and a snapshot of every file for
 * before-and-after comparison. Version files are written only for components given a build, so
 * null stands for an install whose build cannot be read.
 */
using System.IO.Compression;

namespace springPatcher.Tests;

/// <summary>
/// A temporary install folder with all seven components: each war a zip holding one other entry,
/// each unpacked folder present.
/// </summary>
internal sealed class TestInstall : IDisposable
{
    /// <summary>
    /// Each web app path is relative to Root; its war is the same path plus ".war", next to the
    /// unpacked folder.
    /// </summary>
    public static readonly (string WebApp, string Entry)[] Components =
    {
        ("Management/tomcat/webapps/ROOT", "WEB-INF/classes/com/torletec/safeq/management/web/controller/binding/BinderControllerConfigurationAdvice.class"),
        ("YPS/webapps/ROOT", "WEB-INF/classes/com/torletec/vault/PaymentBinderControllerConfigurationAdvice.class"),
        ("YPS/webapps/user-management", "WEB-INF/classes/com/torletec/safeq/usermanagement/UserManagementBinderControllerConfigurationAdvice.class"),
        ("YPS/webapps/dibs-integration", "WEB-INF/classes/com/torletec/vault/dibs/DibsBinderControllerConfigurationAdvice.class"),
        ("YPS/webapps/ogone-integration", "WEB-INF/classes/com/torletec/vault/ogone/OgoneBinderControllerConfigurationAdvice.class"),
        ("YPS/webapps/paypal-integration", "WEB-INF/classes/com/torletec/vault/paypal/PaypalBinderControllerConfigurationAdvice.class"),
        ("SPOC/EUI/webapps/end-user", "WEB-INF/classes/com/torletec/ui/web/ui/BinderControllerAdvice.class"),
    };

    /// <summary>
    /// Every war starts with this entry, so tests can check that patching keeps existing entries.
    /// </summary>
    public const string OldEntry = "index.html";

    /// <summary>
    /// Each instance gets its own folder, so tests never share files.
    /// </summary>
    public readonly string Root = Directory.CreateTempSubdirectory("install").FullName;

    /// <param name="management">Management's VERS_PATCH, or null for no version file</param>
    /// <param name="spoc">the Site Server's VERS_PATCH, or null for no version file</param>
    public TestInstall(string management = "45", string spoc = null)
    {
        // With the defaults, only Management gets a version file, with VERS_PATCH=45.
        foreach (var (component, build) in new[] { ("Management", management), ("SPOC", spoc) })
        {
            if (build == null)
                continue;
            Directory.CreateDirectory(Path.Combine(Root, component, "conf"));
            // Writes, for example, Management/conf/safeq.version holding VERS_MAJOR=6 and
            // VERS_PATCH=45.
            File.WriteAllText(Path.Combine(Root, component, "conf", "safeq.version"), $"VERS_MAJOR=6\nVERS_PATCH={build}\n");
        }

        foreach (var (webApp, _) in Components)
        {
            Directory.CreateDirectory(Path.Combine(Root, webApp));
            // The writer is disposed before the archive, so the entry's text is flushed before the
            // zip is closed and written.
            using var war = ZipFile.Open(Path.Combine(Root, webApp + ".war"), ZipArchiveMode.Create);
            using var writer = new StreamWriter(war.CreateEntry(OldEntry).Open());
            writer.Write("<html/>");
        }
    }

    public byte[] EntryBytes(string webApp, string entry)
    {
        using var war = ZipFile.OpenRead(Path.Combine(Root, webApp + ".war"));
        // GetEntry gives null for a missing entry, so stream is null and the method returns null,
        // which HasEntry relies on.
        using var stream = war.GetEntry(entry)?.Open();
        return stream == null ? null : Read(stream);
    }

    public bool HasEntry(string webApp, string entry) => EntryBytes(webApp, entry) != null;

    public bool AllPatched() => Components.All(c => HasEntry(c.WebApp, c.Entry));

    public bool Unpacked(string webApp) => Directory.Exists(Path.Combine(Root, webApp));

    /// <summary>Every folder and file below the root, with the files' bytes.</summary>
    public string Snapshot() => string.Join("\n", Directory.GetFileSystemEntries(Root, "*", SearchOption.AllDirectories).Order()
        .Select(p => p + (File.Exists(p) ? " " + Convert.ToHexString(File.ReadAllBytes(p)) : "/")));

    /// <summary>
    /// For example, Resource("applicationContext.xml") reads the manifest resource
    /// "springPatcher.res.applicationContext.xml" from the program's assembly.
    /// </summary>
    public static byte[] Resource(string file) => Read(typeof(ClassPatch).Assembly.GetManifestResourceStream("springPatcher.res." + file));

    private static byte[] Read(Stream stream)
    {
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>
    /// Deletes the whole tree, including anything the patch added.
    /// </summary>
    public void Dispose() => Directory.Delete(Root, true);
}
