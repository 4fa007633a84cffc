/*
 * Puts BinderControllerConfigurationAdvice.class into the management web application's ROOT.war
 * from an embedded resource. It treats the class file inside the unpacked ROOT folder as proof of
 * an earlier patch. Without it, the folder is deleted recursively and the war is updated in a
 * single BeginUpdate/CommitUpdate pass. Dry runs log the steps without deleting or writing.
 */
using ICSharpCode.SharpZipLib.Zip;
using Serilog;
using System.Reflection;
using springPatcher.utils;

namespace springPatcher.servicePatchers
{
    public class ManagementPatcher : IPatcher
    {
        /// <summary>
        /// This name is used for both the unpacked folder and, with .war appended, the archive.
        /// </summary>
        private const string FolderName = "ROOT";
        private readonly string _webAppFolder = Path.Combine("Management", "tomcat", "webapps", FolderName);
        private readonly string _patchFilePath;
        private readonly bool _dryRun;

        private const string PatchFileName = "BinderControllerConfigurationAdvice.class";
        private readonly ILogger _logger;

        public ManagementPatcher(string root, bool dryRun, ILogger logger)
        {
            _logger = logger;
            _dryRun = dryRun;
            _patchFilePath = Path.Combine("WEB-INF", "classes", "com", "torletec", "safeq", "management", "web", "controller", "binding");
            // The relative path from the initializer is joined under root, for example
            // <root>\Management\tomcat\webapps\ROOT.
            _webAppFolder = Path.Combine(root, _webAppFolder);
        }

        public void PatchService()
        {
            if (IsServicePatched())
            {
                _logger.Information("Management is already patched. Another fix will not be applied.");
                return;
            }

            // A missing folder is only a warning, since the war alone is needed for the update
            // below.
            if (Directory.Exists(_webAppFolder))
            {
                try
                {
                    _logger.Debug("Deleting ROOT folder.");

                    if (!_dryRun)
                    {
                        // Recursive delete: a file held open makes it fail with an IOException,
                        // which is handled below.
                        Directory.Delete(_webAppFolder, true);
                    }

                    if (!Directory.Exists(_webAppFolder))
                    {
                        _logger.Debug("ROOT folder successfully deleted.");
                    }
                }
                catch (IOException exception)
                {
                    Console.WriteLine("Files are protected against access. Make sure you close all of their instances.");
                    Console.WriteLine(exception);
                    // Rethrown, so the remaining patchers in ClassPatch.Exec do not run. With
                    // --manage-services, the services are restarted in the finally block of
                    // ModifyServices.
                    throw;
                }
            }
            else
            {
                _logger.Warning(_webAppFolder + " folder does not exist. Application can continue.");
            }

            // This throws if ROOT.war is absent.
            using var zip = new ZipFile(_webAppFolder + ".war");
            IStaticDataSource patchDataSource;

            // specifying the IStaticDataSource tell the library what it's doing the reading and wat it is reading
            Assembly assembly = typeof(ClassPatch).GetTypeInfo().Assembly;
            // Looks up springPatcher.res. plus the class file name. A null result means the
            // resource is absent, and the else branch logs an error.
            var patchFileStream = assembly.GetManifestResourceStream("springPatcher.res." + PatchFileName);
            if (patchFileStream != null)
            {
                var filePath = Path.Combine(_patchFilePath, PatchFileName);

                patchDataSource = new CustomStaticDataSource(patchFileStream);
                if (!_dryRun)
                {
                    zip.BeginUpdate();
                    // The class goes in under WEB-INF/classes at the binding path inside the war,
                    // and nothing is written until CommitUpdate.
                    zip.Add(patchDataSource, filePath);
                    zip.CommitUpdate();
                    zip.Close();
                    _logger.Information("Management patch file was successfully applied.");
                }
                else
                {
                    _logger.Information("Management patch would be applied.");
                }
            }
            else
            {
                _logger.Error("Cannot load Management patch file. Program will be terminated");
            }
        }

        private bool IsServicePatched()
        {
            return File.Exists(Path.Combine(_webAppFolder, _patchFilePath, PatchFileName));
        }
    }
}
