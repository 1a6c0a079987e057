/*
 * Converts a ServiceStatus to its transport DTO, copying fields directly except State, which
 * becomes its lowercased enum name ("Running" → "running").
 */
using GarriRio.Health;

namespace GarriRio.Cloud;

public static class ServiceStatusMapping
{
    public static ServiceStatusDto ToDto(this ServiceStatus s) => new()
    {
        MachineName = s.MachineName,
        ServiceName = s.ServiceName,
        DisplayName = s.DisplayName,
        State = s.State.ToString().ToLowerInvariant(),
        StartMode = s.StartMode,
        ProcessId = s.ProcessId,
        Detail = s.Detail,
    };
}
