/*
 * Patches the payment service's ROOT.war with two embedded files, a compiled class and a
 * replacement applicationContext.xml. It counts as already patched only when both files are
 * present in the unpacked ROOT folder. Otherwise the folder is removed and both files are added to
 * the war in the same BeginUpdate/CommitUpdate pass. ClassPatch calls it whenever the YPS folder
 * exists, so ROOT.war has to be there.
 */
using ICSharpCode.SharpZipLib.Zip;
using Serilog;
using System.Reflection;
using springPatcher.utils;

namespace springPatcher.servicePatchers
{
    public class PaymentPatcher : IPatcher
    {
        private readonly string _webAppFolder = Path.Combine("YPS", "webapps", "ROOT");
        /// <summary>
        /// Relative path, inside the war and the unpacked folder, of the package folder that
        /// receives the class file.
        /// </summary>
        private readonly string _pathToPatchClass;
        /// <summary>
        /// applicationContext.xml sits directly in WEB-INF.
        /// </summary>
        private readonly string _pathToPatchContext;
        private readonly bool _dryRun;

        private const string PaymentPatchClassFile = "PaymentBinderControllerConfigurationAdvice.class";
        private const string PaymentPatchContextFile = "applicationContext.xml";
        private readonly ILogger _logger;

        public PaymentPatcher(string root, bool dryRun, ILogger logger)
        {
            _logger = logger;
            _dryRun = dryRun;
            _pathToPatchClass = Path.Combine("WEB-INF", "classes", "com", "torletec", "vault");
            _pathToPatchContext = "WEB-INF";
            // Rebases the relative initializer value under root, giving <root>\YPS\webapps\ROOT
            // with ROOT.war beside it.
            _webAppFolder = Path.Combine(root, _webAppFolder);
        }

        public void PatchService()
        {
            // If only one of the two files is in the unpacked folder, the service is treated as
            // unpatched and both are written again.
            if (IsServicePatched())
            {
                _logger.Information("Payment is already patched. Another fix will not be applied.");
                return;
            }

            if (Directory.Exists(_webAppFolder))
            {
                try
                {
                    _logger.Debug("Deleting ROOT folder.");

                    if (!_dryRun)
                    {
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
                    // Rethrown after printing, so the plugin patchers and the EUI patcher do not
                    // run in this pass.
                    throw;
                }
            }
            else
            {
                _logger.Warning(_webAppFolder + " folder does not exist. Application can continue.");
            }

            // Opening ROOT.war throws when it is missing, in dry runs too.
            using var zip = new ZipFile(_webAppFolder + ".war");
            IStaticDataSource patchClassDataSource, patchContextDataSource;

            // specifying the IStaticDataSource tell the library what it's doing the reading and wat it is reading
            Assembly assembly = typeof(ClassPatch).GetTypeInfo().Assembly;
            var patchClassFileStream = assembly.GetManifestResourceStream("springPatcher.res." + PaymentPatchClassFile);
            var patchContextFileStream = assembly.GetManifestResourceStream("springPatcher.res." + PaymentPatchContextFile);
            // Both resources must load. If either is null, neither file is added and only an error
            // is logged.
            if (patchContextFileStream != null && patchClassFileStream != null)
            {
                var pathToClassFile = Path.Combine(_pathToPatchClass, PaymentPatchClassFile);
                var pathToContextFile = Path.Combine(_pathToPatchContext, PaymentPatchContextFile);

                patchClassDataSource = new CustomStaticDataSource(patchClassFileStream);
                patchContextDataSource = new CustomStaticDataSource(patchContextFileStream);
                if (!_dryRun)
                {
                    zip.BeginUpdate();
                    zip.Add(patchClassDataSource, pathToClassFile);
                    // The context file goes in at WEB-INF/applicationContext.xml, and both entries
                    // are written at CommitUpdate.
                    zip.Add(patchContextDataSource, pathToContextFile);
                    zip.CommitUpdate();
                    zip.Close();
                    _logger.Information("Payment patch file was successfully applied.");
                }
                else
                {
                    _logger.Information("Payment patch would be applied.");
                }
            }
            else
            {
                _logger.Error("Cannot load Payment patch files. Program will be terminated");
            }
        }

        private bool IsServicePatched()
        {
            return File.Exists(Path.Combine(_webAppFolder, _pathToPatchClass, PaymentPatchClassFile)) &&
                   File.Exists(Path.Combine(_webAppFolder, _pathToPatchContext, PaymentPatchContextFile));
        }
    }
}
