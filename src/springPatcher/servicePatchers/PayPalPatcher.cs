/*
 * Writes an embedded compiled class into the paypal-integration .war under a given root, unless
 * the unpacked application folder already holds it. PatchService checks that folder, deletes it,
 * then opens the archive and adds the class from the assembly's resources as a new entry. Dry-run
 * mode changes no files and only logs.
 */
using ICSharpCode.SharpZipLib.Zip;
using Serilog;
using springPatcher.utils;
using System.Reflection;

namespace springPatcher.servicePatchers
{
    public class PayPalPatcher
    {
        private readonly string _patchFilePath;
        private readonly bool _dryRun;
        private const string PatchFileName = "PaypalBinderControllerConfigurationAdvice.class";
        private readonly ILogger _logger;
        /// <summary>
        /// Relative to the install root; the constructor prefixes the root, e.g. root /opt/app
        /// gives /opt/app/YPS/webapps/paypal-integration.
        /// </summary>
        private readonly string _webAppFolder = Path.Combine("YPS", "webapps", "paypal-integration");

        public PayPalPatcher(string root, bool dryRun, ILogger logger)
        {
            _logger = logger;
            _dryRun = dryRun;
            // Class-file path inside the web application, used both for the unpacked-folder check
            // and as the archive entry path.
            _patchFilePath = Path.Combine("WEB-INF", "classes", "com", "torletec", "vault", "paypal");
            _webAppFolder = Path.Combine(root, _webAppFolder);
        }

        public void PatchService()
        {
            if (IsServicePatched())
            {
                _logger.Information("PayPal plugin is already patched. Another fix will not be applied.");
                return;
            }

            if (Directory.Exists(_webAppFolder))
            {
                try
                {
                    _logger.Debug("Deleting paypal-integration folder.");
                    // Recursive delete; in dry-run mode the folder stays, so the success message
                    // below is not logged.
                    if (!_dryRun) Directory.Delete(_webAppFolder, true);
                    if (!Directory.Exists(_webAppFolder)) _logger.Debug("Paypal-integration folder successfully deleted.");
                }
                catch (IOException e)
                {
                    Console.WriteLine("Files are protected against access. Make sure you close all of their instances.");
                    Console.WriteLine(e);
                    // Rethrows after printing, so the archive is never touched when the folder
                    // cannot be removed.
                    throw;
                }
            }
            else
            {
                _logger.Warning(_webAppFolder + " folder does not exist. Application can continue.");
            }

            using ZipFile fileZip = new(_webAppFolder + ".war");

            var assembly = typeof(ClassPatch).GetTypeInfo().Assembly;
            // Resource name is the prefix joined with the class file name; null when no such
            // resource is embedded.
            var stream = assembly.GetManifestResourceStream("springPatcher.res." + PatchFileName);

            if (stream != null)
            {
                string entryName = Path.Combine(_patchFilePath, PatchFileName);
                var inMemoryData = new CustomStaticDataSource(stream);

                if (!_dryRun)
                {
                    // Add only stages the entry; CommitUpdate writes the changed archive.
                    fileZip.BeginUpdate();
                    fileZip.Add(inMemoryData, entryName);

                    fileZip.CommitUpdate();
                    fileZip.Close();
                    _logger.Information("Paypal-integration patch file was successfully applied.");
                }
                else
                {
                    _logger.Information("Paypal-integration patch would be applied.");
                }
            }
            else
            {
                _logger.Error("Cannot load paypal-integration patch file. Program will be terminated");
            }
        }

        private bool IsServicePatched() => File.Exists(Path.Combine(_webAppFolder, _patchFilePath, PatchFileName));
    }
}
