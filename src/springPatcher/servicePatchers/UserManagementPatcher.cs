/*
 * Adds an embedded compiled class to the user-management .war under a given root, through the
 * IPatcher contract. A patch is skipped when the unpacked user-management folder already contains
 * the class; otherwise the folder is removed and the class, loaded from the assembly's manifest
 * resources, is written into the archive at the same relative path. With dry run set, nothing on
 * disk is changed and only the intended actions are logged.
 */
using ICSharpCode.SharpZipLib.Zip;
using Serilog;
using springPatcher.utils;
using System.Reflection;

namespace springPatcher.servicePatchers
{
    public class UserManagementPatcher : IPatcher
    {
        private readonly string _patchFilePath;
        private readonly bool _dryRun;
        private const string PatchFileName = "UserManagementBinderControllerConfigurationAdvice.class";
        private readonly ILogger _logger;
        private readonly string _webAppFolder = Path.Combine("YPS", "webapps", "user-management");

        public UserManagementPatcher(string root, bool dryRun, ILogger logger)
        {
            _logger = logger;
            _dryRun = dryRun;
            _patchFilePath = Path.Combine("WEB-INF", "classes", "com", "torletec", "safeq", "usermanagement");
            _webAppFolder = Path.Combine(root, _webAppFolder);
        }

        public void PatchService()
        {
            // Presence of the class in the unpacked folder is the only patched test; the archive
            // itself is not inspected.
            if (IsServicePatched())
            {
                _logger.Information("User management is already patched. Another fix will not be applied.");
                return;
            }

            if (Directory.Exists(_webAppFolder))
            {
                try
                {
                    _logger.Debug("Deleting user_management folder.");
                    // Not removed in dry-run mode, so the debug confirmation is skipped there.
                    if (!_dryRun) Directory.Delete(_webAppFolder, true);
                    if (!Directory.Exists(_webAppFolder)) _logger.Debug("user_management folder successfully deleted.");
                }
                catch (IOException e)
                {
                    Console.WriteLine("Files are protected against access. Make sure you close all of their instances.");
                    Console.WriteLine(e);
                    throw;
                }
            }
            else
            {
                _logger.Warning(_webAppFolder + " folder does not exist. Application can continue.");
            }

            using ZipFile fileZip = new ZipFile(_webAppFolder + ".war");

            var assembly = typeof(ClassPatch).GetTypeInfo().Assembly;
            // Null when no resource has this name; then the archive is left unchanged.
            var stream = assembly.GetManifestResourceStream("springPatcher.res." + PatchFileName);

            if (stream != null)
            {
                string entryName = Path.Combine(_patchFilePath, PatchFileName);
                var inMemoryData = new CustomStaticDataSource(stream);

                if (!_dryRun)
                {
                    // BeginUpdate must precede Add, and the entry reaches the file only at
                    // CommitUpdate.
                    fileZip.BeginUpdate();
                    fileZip.Add(inMemoryData, entryName);

                    fileZip.CommitUpdate();
                    fileZip.Close();
                    _logger.Information("User-management patch file was successfully applied.");
                }
                else
                {
                    _logger.Information("User-management patch would be applied.");
                }
            }
            else
            {
                _logger.Error("Cannot load User-management patch file. Program will be terminated");
            }
        }

        private bool IsServicePatched() => File.Exists(Path.Combine(_webAppFolder, _patchFilePath, PatchFileName));
    }
}
