using System.Diagnostics.CodeAnalysis;

namespace GarriRio.Health;

/// <summary>
/// One service's state on one host. A host that cannot be read is reported as a single
/// <see cref="ServiceHealthState.Unreachable"/> row with the error in <see cref="Detail"/>.
/// </summary>
public sealed record ServiceStatus
{
    public string MachineName { get; init; } = "";
    public string ServiceName { get; init; } = "";
    public string? DisplayName { get; init; }
    public ServiceHealthState State { get; init; }

    /// <summary>Raw Win32_Service.StartMode (e.g. "Auto (Delayed Start)", "Manual"), for operator context.</summary>
    public string? StartMode { get; init; }
    /// <summary>
    /// Null when the service has no live process; a WMI ProcessId of 0 is stored as null.
    /// </summary>
    public uint? ProcessId { get; init; }
    public string? Detail { get; init; }
}

/// <summary>Outcome of a service start request.</summary>
public sealed record ServiceActionResult
{
    public bool Success { get; init; }
    public ServiceHealthState State { get; init; }
    public string? Detail { get; init; }

    /// <summary>
    /// Success carries no Detail; callers read State.
    /// </summary>
    public static ServiceActionResult Ok(ServiceHealthState state) =>
        new() { Success = true, State = state };

    /// <summary>
    /// State defaults to Unknown when the failure leaves the service's state unread.
    /// </summary>
    public static ServiceActionResult Fail(string detail, ServiceHealthState state = ServiceHealthState.Unknown) =>
        new() { Success = false, State = state, Detail = detail };
}
