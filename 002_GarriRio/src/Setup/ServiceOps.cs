using System.ServiceProcess;

namespace GarriRio.Setup;

/// <summary>Operations on the connector's own Windows service.</summary>
public static class ServiceOps
{
    /// <summary>
    /// The service name lookups and the controller are keyed on; it has to match the name the
    /// service is installed under.
    /// </summary>
    public const string ServiceName = "SolsanexIncidentConnector";

    public static bool Exists()
    {
        // Any failure to enumerate services is reported as "not installed" rather than thrown.
        try { return ServiceController.GetServices().Any(s => s.ServiceName == ServiceName); }
        catch { return false; }
    }

    /// <summary>Stop (if starting or running) and start the connector service so new config takes effect.</summary>
    public static void Restart(TimeSpan timeout)
    {
        using var svc = new ServiceController(ServiceName);
        svc.Refresh();
        // Only a starting or running service is stopped; a stopped or paused service goes straight
        // to Start, and Start throws if the service is not stopped.
        if (svc.Status is ServiceControllerStatus.StartPending or ServiceControllerStatus.Running)
        {
            svc.Stop();
            // WaitForStatus throws a timeout exception if Stopped is not reached within the
            // timeout, so Start is never attempted on a service still stopping.
            svc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
        }
        svc.Start();
        // Throws on timeout; the caller sees a failed restart rather than a silent one.
        svc.WaitForStatus(ServiceControllerStatus.Running, timeout);
    }
}
