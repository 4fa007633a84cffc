/*
 * Checks whether an installed build falls in the affected range and, if so, runs each
 * web-application patcher whose files are present. Every patcher gets the same root, dry-run flag
 * and logger. They are called in a fixed order: Management, the payment ROOT application, the
 * optional payment plugins, then the end-user interface. A patcher's exception is not caught here,
 * so it also stops the patchers that come after it.
 */
using Serilog;
using springPatcher.servicePatchers;

namespace springPatcher
{
    public class ClassPatch
    {
        private readonly string _root;
        private readonly bool _dryRun;
        private readonly ILogger _logger;

        public ClassPatch(string root, bool dryRun, ILogger logger)
        {
            _root = root;
            _dryRun = dryRun;
            _logger = logger;
        }


        public void Exec()
        {
            if (VersionCheck())
            {
                var management = new ManagementPatcher(_root, _dryRun, _logger);
                var userManagement = new UserManagementPatcher(_root, _dryRun, _logger);
                var payment = new PaymentPatcher(_root, _dryRun, _logger);
                var eui = new EuiPatcher(_root, _dryRun, _logger);
                var dibs = new DibsPatcher(_root, _dryRun, _logger);
                var ogone = new OgonePatcher(_root, _dryRun, _logger);
                var payPal = new PayPalPatcher(_root, _dryRun, _logger);


                // Management is gated on its folder only, and its patcher then needs
                // Management/tomcat/webapps/ROOT.war to exist.
                if (Directory.Exists(Path.Combine(_root, "Management")))
                {
                    management.PatchService();
                }
                
                if (Directory.Exists(Path.Combine(_root, "YPS")))
                {
                    // The payment patcher runs whenever the YPS folder exists, unlike the plugins,
                    // which are each gated on their own war file.
                    payment.PatchService();
                    if (File.Exists(Path.Combine(_root, "YPS", "webapps", "user-management.war")))
                    {
                        userManagement.PatchService();
                    }
                    if (File.Exists(Path.Combine(_root, "YPS", "webapps", "dibs-integration.war")))
                    {
                        dibs.PatchService();
                    }
                    if (File.Exists(Path.Combine(_root, "YPS", "webapps", "ogone-integration.war")))
                    {
                        ogone.PatchService();
                    }
                    if (File.Exists(Path.Combine(_root, "YPS", "webapps", "paypal-integration.war")))
                    {
                        payPal.PatchService();
                    }
                }

                // Gated on the war, like the YPS plugins, so a run after the unpacked folder was
                // deleted still checks the EUI.
                if (File.Exists(Path.Combine(_root, "SPOC", "EUI", "webapps", "end-user.war")))
                {
                    eui.PatchService();
                }
            }
            else
            {
                _logger.Information("Vulnerable version was not detected. Patcher will not run.");
            }
        }

        private bool VersionCheck()
        {
            _logger.Debug("Checking Management version.");

            var managementBuild = ParseVersionFile("Management");
            // The affected range is builds 30 through 66: build 66 is patched, 67 is not.
            // Management is checked first, and when it matches, the site server file is not read.
            if (managementBuild >= 30 && managementBuild < 67)
            {
                _logger.Debug($"Management version is Build {managementBuild} and will be patched.");
                return true;
            }

            _logger.Debug("Checking Site Server version.");

            var siteServerBuild = ParseVersionFile("SPOC");
            if (siteServerBuild >= 30 && siteServerBuild < 67)
            {
                _logger.Debug($"Site Server version is Build {siteServerBuild} and will be patched.");
                return true;
            }

            // Both values being -1 means neither version file gave a build. If one is readable but
            // out of range, for example Management 70 and site server -1, the run ends below as
            // not affected.
            if (siteServerBuild == -1 && managementBuild == -1)
            {
                _logger.Error("Cannot determine Build version. Patcher will not run.");
                return false;
            }

            _logger.Information("Installed components are not affected by vulnerability.");
            return false;
        }

        private int ParseVersionFile(string componentRoot)
        {
            try
            {
                // File.ReadLines reads lazily, so a missing file or folder throws during the loop,
                // which is still inside the try.
                var lines = File.ReadLines(Path.Combine(_root, componentRoot, "conf", "safeq.version"));

                foreach (var line in lines)
                {
                    // The first line with VERS_PATCH= whose value after the first = parses as an
                    // integer wins. For example, VERS_PATCH=45 yields 45, while a non-numeric
                    // value is skipped and the search goes on.
                    if (line.Contains("VERS_PATCH="))
                    {
                        var splitLine = line.Split("=");
                        if (int.TryParse(splitLine[1], out var build))
                        {
                            return build;
                        }
                    }
                }

            }
            catch (Exception)
            {
                // Any exception, not only a missing file, is reported at Debug level and turned
                // into -1.
                _logger.Debug("Cannot verify " + componentRoot + " version.");
            }

            return -1;
        }

    }
}
