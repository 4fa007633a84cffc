/*
 * Replaces one compiled class inside dibs-integration.war with a copy embedded in this assembly.
 * PatchService first asks IsServicePatched, which looks for the class in the unpacked folder
 * beside the war. If the class is absent, the folder is deleted and the class is written into the
 * war under WEB-INF/classes. A dry run deletes and writes nothing but still opens the war, so a
 * missing war throws in both modes.
 */
using ICSharpCode.SharpZipLib.Zip;
using Serilog;
using System.Reflection;
using springPatcher.utils;

namespace springPatcher.servicePatchers
{
    public class DibsPatcher : IPatcher
    {
        private readonly string _webAppFolder = Path.Combine("YPS", "webapps","dibs-integration");
        private readonly string _patchFilePath;
        private readonly bool _dryRun;

        private const string PatchFileName = "DibsBinderControllerConfigurationAdvice.class";
        private readonly ILogger _logger;

        public DibsPatcher(string root, bool dryRun, ILogger logger)
        {
            _logger = logger;
            _dryRun = dryRun;
            _patchFilePath = Path.Combine("WEB-INF", "classes", "com", "torletec", "vault", "dibs");
            // The field initializer holds the relative path, which is rebased here. Root C:\App
            // gives C:\App\YPS\webapps\dibs-integration, and the war path is that plus .war.
            _webAppFolder = Path.Combine(root, _webAppFolder);
        }

        public void PatchService()
        {
            if (IsServicePatched())
            {
                _logger.Information("Dibs is already patched. Another fix will not be applied.");
                return;
            }

            if (Directory.Exists(_webAppFolder))
            {
                try
                {
                    _logger.Debug("Deleting dibs-integration folder.");

                    if (!_dryRun)
                    {
                        Directory.Delete(_webAppFolder, true);
                    }

                    // In a dry run the folder still exists, so the success message is skipped.
                    if (!Directory.Exists(_webAppFolder))
                    {
                        _logger.Debug("dibs-integration folder successfully deleted.");
                    }
                }
                catch (IOException exception)
                {
                    Console.WriteLine("Files are protected against access. Make sure you close all of their instances.");
                    Console.WriteLine(exception);
                    // Rethrowing ends ClassPatch.Exec. When services are managed, the finally
                    // block in ModifyServices still restarts them.
                    throw;
                }
            }
            else
            {
                _logger.Warning(_webAppFolder + " folder does not exist. Application can continue.");
            }

            // Opening the archive throws if the war is missing.
            using var zip = new ZipFile(_webAppFolder + ".war");
            IStaticDataSource patchDataSource;

            // specifying the IStaticDataSource tell the library what it's doing the reading and wat it is reading
            Assembly assembly = typeof(ClassPatch).GetTypeInfo().Assembly;
            // The resource name is springPatcher.res. plus the class file name, and a missing
            // resource yields null.
            var patchFileStream = assembly.GetManifestResourceStream("springPatcher.res." + PatchFileName);
            if (patchFileStream != null)
            {
                var filePath = Path.Combine(_patchFilePath, PatchFileName);

                patchDataSource = new CustomStaticDataSource(patchFileStream);
                if (!_dryRun)
                {
                    zip.BeginUpdate();
                    // The entry path is relative to the war root, built from _patchFilePath and
                    // the class name, and CommitUpdate writes the changed archive.
                    zip.Add(patchDataSource, filePath);
                    zip.CommitUpdate();
                    zip.Close();
                    _logger.Information("Dibs-integration patch file was successfully applied.");
                }
                else
                {
                    _logger.Information("Dibs-integration patch would be applied.");
                }
            }
            else
            {
                // This is only logged: the method returns and ClassPatch goes on with the next
                // patcher.
                _logger.Error("Cannot load Dibs-integration patch file. Program will be terminated");
            }
        }

        private bool IsServicePatched()
        {
            return File.Exists(Path.Combine(_webAppFolder, _patchFilePath, PatchFileName));
        }
    }
}
