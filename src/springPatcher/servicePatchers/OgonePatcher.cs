/*
 * Adds OgoneBinderControllerConfigurationAdvice.class, taken from this assembly's resources, into
 * ogone-integration.war, and ClassPatch calls it only when that war exists. PatchService skips
 * everything when the unpacked ogone-integration folder already contains the class. Otherwise it
 * removes that folder and writes the class into the war, while a dry run logs instead of deleting
 * or writing.
 */
using ICSharpCode.SharpZipLib.Zip;
using Serilog;
using System.Reflection;
using springPatcher.utils;

namespace springPatcher.servicePatchers
{
    public class OgonePatcher : IPatcher
    {
        private readonly string _webAppFolder = Path.Combine("YPS", "webapps","ogone-integration");
        private readonly string _patchFilePath;
        private readonly bool _dryRun;

        private const string PatchFileName = "OgoneBinderControllerConfigurationAdvice.class";
        private readonly ILogger _logger;

        public OgonePatcher(string root, bool dryRun, ILogger logger)
        {
            _logger = logger;
            _dryRun = dryRun;
            _patchFilePath = Path.Combine("WEB-INF", "classes", "com", "torletec", "vault", "ogone");
            // Replaces the relative initializer value with the full path under root, and the war
            // sits next to it as <root>\YPS\webapps\ogone-integration.war.
            _webAppFolder = Path.Combine(root, _webAppFolder);
        }

        public void PatchService()
        {
            // The check reads the unpacked folder, not the war, so it says nothing about what the
            // war contains.
            if (IsServicePatched())
            {
                _logger.Information("Ogone plugin is already patched. Another fix will not be applied.");
                return;
            }

            if (Directory.Exists(_webAppFolder))
            {
                try
                {
                    _logger.Debug("Deleting ogone-integration folder.");

                    // There is no delete in a dry run, so the following Exists check stays true
                    // and the success message is not logged.
                    if (!_dryRun)
                    {
                        Directory.Delete(_webAppFolder, true);
                    }

                    if (!Directory.Exists(_webAppFolder))
                    {
                        _logger.Debug("ogone-integration folder successfully deleted.");
                    }
                }
                catch (IOException exception)
                {
                    Console.WriteLine("Files are protected against access. Make sure you close all of their instances.");
                    Console.WriteLine(exception);
                    // Printed to the console rather than the log, then rethrown to stop the
                    // remaining patchers.
                    throw;
                }
            }
            else
            {
                _logger.Warning(_webAppFolder + " folder does not exist. Application can continue.");
            }

            // Throws when the war is absent, also in a dry run, since the archive is opened before
            // the dry-run branch.
            using var zip = new ZipFile(_webAppFolder + ".war");
            IStaticDataSource patchDataSource;

            // specifying the IStaticDataSource tell the library what it's doing the reading and wat it is reading
            Assembly assembly = typeof(ClassPatch).GetTypeInfo().Assembly;
            var patchFileStream = assembly.GetManifestResourceStream("springPatcher.res." + PatchFileName);
            if (patchFileStream != null)
            {
                var filePath = Path.Combine(_patchFilePath, PatchFileName);

                patchDataSource = new CustomStaticDataSource(patchFileStream);
                if (!_dryRun)
                {
                    // All changes between BeginUpdate and CommitUpdate are written together, and
                    // the class lands under the WEB-INF/classes path in _patchFilePath.
                    zip.BeginUpdate();
                    zip.Add(patchDataSource, filePath);
                    zip.CommitUpdate();
                    zip.Close();
                    _logger.Information("Ogone-integration patch file was successfully applied.");
                }
                else
                {
                    _logger.Information("Ogone-integration patch would be applied.");
                }
            }
            else
            {
                // No exception is thrown here: the method returns and the next patcher runs.
                _logger.Error("Cannot load ogone-integration patch file. Program will be terminated");
            }
        }

        private bool IsServicePatched()
        {
            return File.Exists(Path.Combine(_webAppFolder, _patchFilePath, PatchFileName));
        }
    }
}
