/*
 * Decides whether a Windows service matches any of a list of wildcard patterns. The patterns are
 * turned into anchored regular expressions that are cached across calls. MatchesAny tests each
 * non-blank pattern against the service name and then the display name, and stops at the first
 * hit. UnsupportedServiceHealthSource is the health source for other platforms: its queries return
 * nothing, it reports a single unreachable entry that carries the reason, and service starts fail.
 */
using System.Text.RegularExpressions;

namespace GarriRio.Health;

/// <summary>
/// Matches service names and display names against wildcard patterns (* and ?), case-insensitively.
/// </summary>
public static class ServicePattern
{
    /// <summary>
    /// Keys compare case-insensitively, so "Sql*" and "sql*" share one compiled Regex.
    /// </summary>
    private static readonly Dictionary<string, Regex> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Gate = new();

    public static bool MatchesAny(IReadOnlyList<string> patterns, string? serviceName, string? displayName)
    {
        // A null or empty pattern list matches nothing.
        if (patterns is null || patterns.Count == 0)
            return false;

        foreach (string pattern in patterns)
        {
            if (string.IsNullOrWhiteSpace(pattern))
                continue;

            Regex regex = Compile(pattern);
            if (!string.IsNullOrEmpty(serviceName) && regex.IsMatch(serviceName))
                return true;
            if (!string.IsNullOrEmpty(displayName) && regex.IsMatch(displayName))
                return true;
        }

        return false;
    }

    private static Regex Compile(string pattern)
    {
        // The lock guards the shared Dictionary, which is not safe for concurrent reads and
        // writes.
        lock (Gate)
        {
            if (Cache.TryGetValue(pattern, out Regex? cached))
                return cached;

            // Escaping first makes every other character literal. Only the escaped wildcards are
            // then restored, so "MSSQL$*" becomes "^MSSQL\$.*$".
            string expression = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            var regex = new Regex(expression, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            Cache[pattern] = regex;
            return regex;
        }
    }
}

public sealed class UnsupportedServiceHealthSource : IServiceHealthSource
{
    private const string Reason = "Windows service monitoring is not available on this operating system. Install the Agent on a Windows server to monitor Windows services.";

    public string Name => "unsupported-os";

    public Task<IReadOnlyList<ServiceStatus>> QueryAsync(IReadOnlyList<string> patterns, CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<ServiceStatus>>(Array.Empty<ServiceStatus>());

    /// <summary>
    /// A single placeholder row with an empty service name carries the reason, so discovery shows
    /// why nothing was found.
    /// </summary>
    public Task<IReadOnlyList<ServiceStatus>> DiscoverAsync(CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<ServiceStatus>>(new[]
        {
            new ServiceStatus { MachineName = Environment.MachineName, ServiceName = "", State = ServiceHealthState.Unreachable, Detail = Reason },
        });

    public Task<ServiceActionResult> StartServiceAsync(string serviceName, string? machineName, CancellationToken ct) =>
        Task.FromResult(ServiceActionResult.Fail(Reason, ServiceHealthState.Unknown));

    // Queue monitoring needs Windows too, so off this platform there is nothing to read.
    public Task<IReadOnlyList<QueueDepth>> QueryQueuesAsync(IReadOnlyList<string> patterns, CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<QueueDepth>>(Array.Empty<QueueDepth>());
}
