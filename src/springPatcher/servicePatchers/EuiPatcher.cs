/*
 * Swaps BinderControllerAdvice.class inside end-user.war for the copy embedded in this assembly.
 * The unpacked end-user folder serves as the marker: when it already holds the class, nothing is
 * done. Otherwise the folder is removed and the class is added to the war. In a dry run only log
 * lines are produced, though the war is still opened.
 */
using ICSharpCode.SharpZipLib.Zip;
using Serilog;
using System.Reflection;
using springPatcher.utils;

namespace springPatcher.servicePatchers
{
    public class EuiPatcher : IPatcher
    {
        private readonly string _webAppFolder = Path.Combine("SPOC", "EUI", "webapps", "end-user");
        private readonly string _patchFilePath;
        private readonly bool _dryRun;

        private const string PatchFileName = "BinderControllerAdvice.class";
        private readonly ILogger _logger;

        public EuiPatcher(string root, bool dryRun, ILogger logger)
        {
            _logger = logger;
            _dryRun = dryRun;
            _patchFilePath = Path.Combine("WEB-INF", "classes", "com", "torletec", "ui", "web", "ui");
            // Rebases the relative initializer value under root, giving
            // <root>\SPOC\EUI\webapps\end-user, and the war path adds .war to it.
            _webAppFolder = Path.Combine(root, _webAppFolder);
        }

        public void PatchService()
        {
            // Because the marker lives in the unpacked folder, a second run while that folder is
            // still absent finds no marker and writes the class into the war again.
            if (IsServicePatched())
            {
                _logger.Information("End User Interface is already patched. Another fix will not be applied.");
                return;
            }

            if (Directory.Exists(_webAppFolder))
            {
                try
                {
                    _logger.Debug("Deleting end-user folder.");

                    if (!_dryRun)
                    {
                        Directory.Delete(_webAppFolder, true);
                    }

                    // This is skipped in a dry run, where the folder is left in place.
                    if (!Directory.Exists(_webAppFolder))
                    {
                        _logger.Debug("end-user folder successfully deleted.");
                    }
                }
                catch (IOException exception)
                {
                    Console.WriteLine("Files are protected against access. Make sure you close all of their instances.");
                    Console.WriteLine(exception);
                    // The exception is rethrown after printing, so no further patcher runs in this
                    // pass.
                    throw;
                }
            }
            else
            {
                _logger.Warning(_webAppFolder + " folder does not exist. Application can continue.");
            }

            // The war must exist; the constructor throws otherwise.
            using var zip = new ZipFile(_webAppFolder + ".war");
            IStaticDataSource patchDataSource;
            // specifying the IStaticDataSource tell the library what it's doing the reading and wat it is reading
            Assembly assembly = typeof(ClassPatch).GetTypeInfo().Assembly;
            // Resolved as springPatcher.res.BinderControllerAdvice.class, and null when the
            // assembly carries no such resource.
            var patchFileStream = assembly.GetManifestResourceStream("springPatcher.res." + PatchFileName);
            if (patchFileStream != null)
            {
                var filePath = Path.Combine(_patchFilePath, PatchFileName);

                patchDataSource = new CustomStaticDataSource(patchFileStream);
                if (!_dryRun)
                {
                    zip.BeginUpdate();
                    // Adds the stream under the WEB-INF/classes path kept in _patchFilePath, and
                    // the archive is only rewritten at CommitUpdate.
                    zip.Add(patchDataSource, filePath);
                    zip.CommitUpdate();
                    zip.Close();
                    _logger.Information("EUI patch file was successfully applied.");
                }
                else
                {
                    _logger.Information("EUI patch would be applied.");
                }
            }
            else
            {
                // This only logs: nothing is thrown and ClassPatch carries on.
                _logger.Error("Cannot load EUI patch file. Program will be terminated");
            }
        }

        private bool IsServicePatched()
        {
            return File.Exists(Path.Combine(_webAppFolder, _patchFilePath, PatchFileName));
        }
    }
}
