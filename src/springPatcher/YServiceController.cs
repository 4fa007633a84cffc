using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using Serilog;

namespace springPatcher;

public static class YServiceController
{
    /// <summary>
    /// Anything not in the Stopped state counts, including services that are still starting or
    /// stopping.
    /// </summary>
    public static ICollection<ServiceController> RunningServices => InstalledServices.Where(s => s.Status != ServiceControllerStatus.Stopped).ToList();

    /// <summary>
    /// Only the services in the list below are considered; other services on the machine are
    /// ignored.
    /// </summary>
    private static ICollection<ServiceController> InstalledServices =>
        ServiceController.GetServices().Where(s => Services.Contains(s.ServiceName)).ToList();

    public static readonly ICollection<string> Services = new[]
    {
        "TorleTecSQ-Management",
        "TorleTecSQ-EUI",
        "TorleTecPS",
        "TorleTecSQ-SPOCGS",
    };

    /// <summary>
    /// Stops selected services, invokes provided action and restarts the services
    /// </summary>
    public static void ModifyServices(ILogger logger, bool dryRun, Action action)
    {
        // Records which services were running so that only those are started again afterwards.
        Dictionary<ServiceController, bool> servicesRunning = new();

        // stop selected services
        foreach (var s in InstalledServices)
        {
            // A paused service is stopped too, so the wait below ends, but is not restarted later;
            // one still changing state is neither stopped here nor restarted later.
            servicesRunning[s] = s.Status == ServiceControllerStatus.Running;
            if (servicesRunning[s] || s.Status == ServiceControllerStatus.Paused)
            {
                logger.Information("Stopping service " + s.ServiceName);
                if (!dryRun)
                    s.Stop();
            }
        }

        logger.Information("Waiting for all services to stop");
        
        // A fresh query is used here; WaitForStatus blocks with no timeout until each service
        // reaches Stopped.
        foreach (var s in InstalledServices)
        {
            if (!dryRun) s.WaitForStatus(ServiceControllerStatus.Stopped);
        }
        
        logger.Information("All services are stopped");

        // execute the patch invocation
        try
        {
            action.Invoke();
        }
        finally
        {
            // return the previously running services to their state, except for the distributed layer service,
            // also when the patch fails
            foreach (var (s, running) in servicesRunning)
            {
                if(running && s.ServiceName != "TorleTecSQ-SPOCGS")
                {
                    logger.Information("Starting service " + s.ServiceName);
                    if (!dryRun)
                        s.Start();
                }
            }
        }
    }
}
