/*
 * Lists Windows services and MSMQ queue depths on the local host through CIM, and starts local
 * services through ServiceController. Each public method runs a synchronous core on the thread
 * pool with Task.Run. Service rows are filtered by the caller's patterns and their state is
 * normalised by MapState. Queue depth tries each MSMQ performance class in turn and stops at the
 * first one that returns rows. Cancellation is rethrown. Other failures on a whole host come back
 * as a single "*" row carrying the error, not as an exception.
 */
using System.Runtime.Versioning;
using System.ServiceProcess;
using Microsoft.Management.Infrastructure;

namespace GarriRio.Health;

/// <summary>
/// Reads services and MSMQ queue depths on this host through CIM (root\cimv2 Win32_Service and the
/// MSMQ performance classes). Starting a service is the only mutation and is done locally via
/// ServiceController.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class LocalScmSource : IServiceHealthSource
{
    private readonly ILogger<LocalScmSource> _log;

    public LocalScmSource(ILogger<LocalScmSource> log)
    {
        _log = log;
    }

    public string Name => "local-scm";

    /// <inheritdoc />
    public Task<IReadOnlyList<ServiceStatus>> QueryAsync(
        IReadOnlyList<string> patterns, CancellationToken ct) =>
        Task.Run<IReadOnlyList<ServiceStatus>>(() => QueryCore(patterns, ct), ct);

    /// <summary>
    /// Reads every Win32_Service instance and keeps only those whose name or display name matches a
    /// pattern. If the query fails partway, rows already collected are discarded in favour of the
    /// error row.
    /// </summary>
    private IReadOnlyList<ServiceStatus> QueryCore(IReadOnlyList<string> patterns, CancellationToken ct)
    {
        var machine = Environment.MachineName;
        var list = new List<ServiceStatus>();
        try
        {
            // A null computer name opens the session on the local machine.
            using var session = CimSession.Create(null);
            var services = session.QueryInstances(
                @"root\cimv2", "WQL",
                "SELECT Name, DisplayName, State, Started, StartMode, ProcessId FROM Win32_Service");
            foreach (var inst in services)
            {
                ct.ThrowIfCancellationRequested();
                // Each CIM instance is disposed once its properties have been read.
                using (inst)
                {
                    var name = Prop<string>(inst, "Name");
                    var display = Prop<string>(inst, "DisplayName");
                    if (!ServicePattern.MatchesAny(patterns, name, display)) continue;

                    // ProcessId is kept only when it is greater than zero, so a zero or missing id
                    // is stored as null.
                    list.Add(new ServiceStatus
                    {
                        MachineName = machine,
                        ServiceName = name ?? "",
                        DisplayName = display,
                        State = MapState(Prop<string>(inst, "State"), Prop<bool?>(inst, "Started")),
                        StartMode = Prop<string>(inst, "StartMode"),
                        ProcessId = Prop<uint?>(inst, "ProcessId") is > 0 ? Prop<uint?>(inst, "ProcessId") : null
                    });
                }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // A cancellation was already rethrown above, so only real probe failures reach this
            // point. They become one Unreachable row with ServiceName "*".
            _log.LogWarning(ex, "Local service query failed on {Host}.", machine);
            return [new ServiceStatus { MachineName = machine, ServiceName = "*", State = ServiceHealthState.Unreachable, Detail = ex.Message }];
        }
        return list;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<ServiceStatus>> DiscoverAsync(CancellationToken ct) =>
        QueryAsync(new[] { "*" }, ct);

    /// <inheritdoc />
    public Task<ServiceActionResult> StartServiceAsync(
        string serviceName, string machineName, CancellationToken ct) =>
        Task.Run<ServiceActionResult>(() => StartCore(serviceName, machineName, ct), ct);

    private ServiceActionResult StartCore(string serviceName, string machineName, CancellationToken ct)
    {
        // An empty or whitespace machine name means this host, and host names are compared
        // case-insensitively.
        if (!string.IsNullOrWhiteSpace(machineName) &&
            !machineName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
        {
            return ServiceActionResult.Fail(
                $"This connector runs on {Environment.MachineName} and cannot start services on {machineName}.");
        }
        try
        {
            using var sc = new ServiceController(serviceName);
            // Refresh makes Status reflect the service's current state rather than a cached value.
            sc.Refresh();
            if (sc.Status == ServiceControllerStatus.Running)
                return ServiceActionResult.Ok(ServiceHealthState.Running);
            // A service that is stopping or pausing is not started now, and the result reports
            // Stopping.
            if (sc.Status is ServiceControllerStatus.StopPending or ServiceControllerStatus.PausePending)
                return ServiceActionResult.Fail($"{serviceName} is mid-transition ({sc.Status}); try again in a moment.", ServiceHealthState.Stopping);
            // A service already in StartPending is only waited on, so Start is not called a second
            // time.
            if (sc.Status != ServiceControllerStatus.StartPending)
                sc.Start();
            // Blocks for up to StartTimeout and throws TimeoutException if Running is not reached;
            // that exception is handled below and reported as Starting.
            sc.WaitForStatus(ServiceControllerStatus.Running, StartTimeout);
            sc.Refresh();
            return sc.Status == ServiceControllerStatus.Running
                ? ServiceActionResult.Ok(ServiceHealthState.Running)
                : ServiceActionResult.Fail($"{serviceName} did not reach Running within {StartTimeout.TotalSeconds:0}s (currently {sc.Status}).", ServiceHealthState.Stopped);
        }
        catch (System.ServiceProcess.TimeoutException)
        {
            return ServiceActionResult.Fail($"{serviceName} was still starting after {StartTimeout.TotalSeconds:0}s.", ServiceHealthState.Starting);
        }
        catch (InvalidOperationException ex)
        {
            _log.LogWarning(ex, "Could not start {Service}.", serviceName);
            // The inner exception's message is preferred because it is usually the more specific
            // system error behind the failed start.
            return ServiceActionResult.Fail($"Could not start {serviceName}: {ex.InnerException?.Message ?? ex.Message}");
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not start {Service}.", serviceName);
            return ServiceActionResult.Fail($"Could not start {serviceName}: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<QueueDepth>> QueryQueuesAsync(
        IReadOnlyList<string> patterns, CancellationToken ct) =>
        Task.Run<IReadOnlyList<QueueDepth>>(() => QueryQueuesCore(patterns, ct), ct);

    /// <summary>
    /// Reads MessagesInQueue for the queues matching the patterns from the MSMQ performance classes,
    /// raw first and formatted as the fallback. Without patterns nothing is queried. If MSMQ is not
    /// installed the classes are absent and no queue rows are produced.
    /// </summary>
    private IReadOnlyList<QueueDepth> QueryQueuesCore(IReadOnlyList<string> patterns, CancellationToken ct)
    {
        // Without patterns, no CIM session is opened and the result is empty.
        if (patterns is null || patterns.Count == 0) return Array.Empty<QueueDepth>();
        var machine = Environment.MachineName;
        var list = new List<QueueDepth>();
        try
        {
            using var session = CimSession.Create(null);
            // Classes are tried in the order of MsmqPerfClasses, raw data before formatted data.
            foreach (var cls in MsmqPerfClasses)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    foreach (var inst in session.QueryInstances(
                        @"root\cimv2", "WQL", "SELECT Name, MessagesInQueue FROM " + cls))
                    {
                        ct.ThrowIfCancellationRequested();
                        using (inst)
                        {
                            var name = Prop<string>(inst, "Name") ?? "";
                            if (name.Length == 0) continue;
                            // Instance names may carry a path prefix; match on both the bare queue name
                            // and the full instance name.
                            var queueName = name.Contains('\\')
                                ? name[(name.LastIndexOf('\\') + 1)..]
                                : name;
                            // For example, an instance named "HOST\private$\orders" gives
                            // queueName "orders" and QueuePath set to the full name. The instance
                            // named "Computer Queues" is never reported.
                            if (queueName.Equals("Computer Queues", StringComparison.OrdinalIgnoreCase)) continue;
                            if (!ServicePattern.MatchesAny(patterns, queueName, name)) continue;
                            list.Add(new QueueDepth
                            {
                                MachineName = machine,
                                QueueName = queueName,
                                QueuePath = name,
                                MessageCount = Prop<long?>(inst, "MessagesInQueue")
                            });
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // A class that cannot be queried is logged at debug level, and the loop moves
                    // on to the next class.
                    _log.LogDebug(ex, "MSMQ perf class {Class} unavailable.", cls);
                    continue;
                }
                // Stops at the first class that produced any rows, so the two classes are not both
                // reported.
                if (list.Count > 0) break; // the first class that yields rows wins
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Reached when, for example, the session itself cannot be created.
            _log.LogWarning(ex, "Queue depth query failed on {Host}.", machine);
            // A probe error is not an empty queue: a wildcard row carries the error with no depth.
            return [new QueueDepth { MachineName = machine, QueueName = "*", MessageCount = null, Detail = ex.Message }];
        }
        return list;
    }

    /// <summary>
    /// Returns the property value when it is already of type T. Otherwise it converts to T, or to
    /// T's underlying type if T is nullable. A null value or a failed conversion yields default.
    /// For example, a UInt32 value 5 read as long? becomes 5L.
    /// </summary>
    private static T? Prop<T>(CimInstance instance, string name)
    {
        var raw = instance.CimInstanceProperties[name]?.Value;
        if (raw is null) return default;
        if (raw is T typed) return typed;
        try { return (T?)Convert.ChangeType(raw, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T)); }
        catch { return default; }
    }

    /// <summary>
    /// Pending and paused states take priority over the Started flag, and the State text is used
    /// only when Started is null. For example, "Stop Pending" with Started true gives Stopping,
    /// "Running" with Started null gives Running, and an unrecognised text with Started null gives
    /// Unknown.
    /// </summary>
    private static ServiceHealthState MapState(string? state, bool? started)
    {
        var s = (state ?? "").Trim();
        if (s.Equals("Start Pending", StringComparison.OrdinalIgnoreCase)) return ServiceHealthState.Starting;
        if (s.Equals("Stop Pending", StringComparison.OrdinalIgnoreCase)) return ServiceHealthState.Stopping;
        if (s.Equals("Paused", StringComparison.OrdinalIgnoreCase)) return ServiceHealthState.Paused;
        if (started == true) return ServiceHealthState.Running;
        if (started == false) return ServiceHealthState.Stopped;
        if (s.Equals("Running", StringComparison.OrdinalIgnoreCase)) return ServiceHealthState.Running;
        if (s.Equals("Stopped", StringComparison.OrdinalIgnoreCase)) return ServiceHealthState.Stopped;
        return ServiceHealthState.Unknown;
    }

    /// <summary>
    /// The same timeout bounds WaitForStatus and appears in the failure messages as whole seconds.
    /// </summary>
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(25);

    /// <summary>
    /// The order matters, because QueryQueuesCore keeps the rows from the first class here that
    /// yields any.
    /// </summary>
    private static readonly string[] MsmqPerfClasses =
    [
        "Win32_PerfRawData_MSMQ_MSMQQueue",
        "Win32_PerfFormattedData_MSMQ_MSMQQueue"
    ];
}
