using GarriRio.Cloud;
using GarriRio.GoAnywhere;

namespace GarriRio.Worker;

/// <summary>
/// One GoAnywhere section pass: reads the server and builds a <see cref="GoAnywhereReport"/>.
///
///  * <b>Unresolved jobs</b> — one query. When it fails the report still answers, with the reason.
///
///  * <b>Job detail</b> — fetched only for job numbers not seen before and kept across cycles.
///    When a number leaves the unresolved list its detail is dropped. At most
///    <see cref="MaxEnrichPerCycle"/> per cycle, newest first.
///
///  * <b>Services</b> — read every cycle; a failure is reported with its message.
///
///  * <b>Certificates expiring</b> — only when requested.
///
///  * <b>Watched jobs</b> — the configured job numbers; one that cannot be read is skipped.
/// </summary>
public sealed class GoAnywhereCycle
{
    /// <summary>
    /// At most this many job details per cycle.
    /// </summary>
    public const int MaxEnrichPerCycle = 25;

    private const int MaxErrorLength = 500;

    private readonly IGoAnywhereClient _client;

    /// <summary>
    /// Detail by job number, held across cycles so a number already seen is not asked again.
    /// Numbers that leave the unresolved list are dropped.
    /// </summary>
    private readonly Dictionary<long, GoAnywhereJobDetail> _detail = [];

    private readonly string? _projectsFolder;

    public GoAnywhereCycle(IGoAnywhereClient client, string? projectsFolder)
    {
        _client = client;
        _projectsFolder = projectsFolder;
    }

    public async Task<GoAnywhereReport> RunAsync(
        GoAnywhereMonitorConfig config, bool withProbe, bool withCertificates,
        DateTimeOffset now, CancellationToken ct)
    {
        // Stays null when no probe is requested, so the report then omits the probe.
        GoAnywhereProbeDto? probe = null;
        if (withProbe)
        {
            var result = await _client.ProbeAsync(ct);
            probe = new GoAnywhereProbeDto
            {
                Reachable = result.Reachable,
                Authenticated = result.Authenticated,
                Version = result.Version,
                Product = result.Product,
                ServerUtcOffset = result.ServerUtcOffset,
                Detail = result.Detail,
                ProjectsFolderFound = GoAnywhereClient.ScanProjectsFolderExists(_projectsFolder).Exists,
            };
        }

        IReadOnlyList<GoAnywhereJob>? unresolved = null;
        string? unresolvedError = null;
        try
        {
            unresolved = (await _client.GetUnresolvedJobsAsync(ct)).Jobs;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            unresolvedError = Truncate(e.Message);
        }

        var jobs = new List<GoAnywhereJobDto>();
        if (unresolved is not null)
        {
            // Drop detail for jobs that have left the window.
            var current = unresolved.Select(j => j.JobNumber).ToHashSet();
            // ToList copies the stale keys first, because removing from the dictionary while
            // enumerating its Keys would throw.
            foreach (var stale in _detail.Keys.Where(k => !current.Contains(k)).ToList())
            {
                _detail.Remove(stale);
            }

            // Enrich new jobs, newest first, within the per-cycle budget.
            var enrichedThisCycle = 0;
            foreach (var job in unresolved.OrderByDescending(j => j.JobNumber))
            {
                // A job whose detail is already held costs nothing; once the budget is spent the
                // rest wait for a later cycle, and because the loop runs newest first those are
                // the lowest numbers. With 30 new jobs, the 25 highest are fetched now and the
                // other 5 next pass.
                if (_detail.ContainsKey(job.JobNumber) || enrichedThisCycle >= MaxEnrichPerCycle)
                {
                    continue;
                }
                enrichedThisCycle++;
                // A job whose detail cannot be read stays unenriched and is asked again next pass;
                // it must not sink the report.
                try
                {
                    _detail[job.JobNumber] = await _client.GetJobDetailAsync(job.JobNumber, ct);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                }
            }

            // Jobs with no detail yet, whether over budget or not fetched, still appear with
            // Enriched false.
            jobs = unresolved.Select(j => ToDto(j, _detail.GetValueOrDefault(j.JobNumber))).ToList();
        }

        // Always assigned below, either with items or with Ok false and the message, so the report
        // carries a services section every cycle.
        GoAnywhereServicesDto? services;
        try
        {
            var read = await _client.GetServicesAsync(ct);
            services = new GoAnywhereServicesDto
            {
                Ok = true,
                Items = read.Select(s => new GoAnywhereServiceDto
                {
                    Service = s.Service,
                    Status = s.Status,
                    ActiveSessions = s.ActiveSessions,
                }).ToList(),
            };
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            services = new GoAnywhereServicesDto { Ok = false, Error = Truncate(e.Message) };
        }

        GoAnywhereCertificatesDto? certificates = null;
        if (withCertificates)
        {
            try
            {
                var certs = await _client.GetExpiringCertificatesAsync(config.CertificateDays, ct);
                certificates = new GoAnywhereCertificatesDto
                {
                    Ok = true,
                    Days = config.CertificateDays,
                    Items = certs.Select(c => c.Fields.ToDictionary(kv => kv.Key, kv => kv.Value)).ToList(),
                };
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                certificates = new GoAnywhereCertificatesDto
                {
                    Ok = false,
                    Days = config.CertificateDays,
                    Error = Truncate(e.Message),
                };
            }
        }

        var watched = new List<GoAnywhereWatchedJobDto>();
        // Duplicates are removed before the cap, so up to 50 distinct numbers are read; entries
        // that do not parse as a long are dropped silently and still count toward the 50.
        foreach (var number in config.WatchJobs.Distinct().Take(50))
        {
            if (!long.TryParse(number, out var job))
            {
                continue;
            }
            try
            {
                var status = await _client.GetJobStatusAsync(job, ct);
                watched.Add(new GoAnywhereWatchedJobDto
                {
                    JobNumber = number,
                    Status = status?.Code,
                    Message = status?.Message,
                });
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // One job that cannot be read must not sink the section; it simply does not report.
            }
        }

        return new GoAnywhereReport
        {
            AgentVersion = ConnectorVersion.Current,
            SampledAtUtc = now,
            Query = new GoAnywhereQueryResultDto
            {
                Ok = unresolved is not null,
                Total = unresolved?.Count,
                Error = unresolved is null ? unresolvedError ?? "GoAnywhere returned nothing." : null,
            },
            Jobs = jobs,
            Services = services,
            Certificates = certificates,
            Watched = watched,
            Probe = probe,
        };
    }

    private static GoAnywhereJobDto ToDto(GoAnywhereJob job, GoAnywhereJobDetail? detail)
        => new()
        {
            JobNumber = job.JobNumber.ToString(),
            Status = job.Status,
            Project = job.Project,
            UserName = job.UserName,
            EndTime = job.EndTime,
            Enriched = detail is not null,
            ProjectPath = detail?.ProjectPath,
            Message = detail?.Message,
            SubmittedBy = detail?.SubmittedBy,
            SubmittedFrom = detail?.SubmittedFrom,
            Overrides = detail is { Overrides.Count: > 0 }
                ? detail.Overrides.ToDictionary(kv => kv.Key, kv => kv.Value)
                : null,
        };

    /// <summary>
    /// Keeps the first 500 characters; a 620-character message becomes 500.
    /// </summary>
    private static string Truncate(string s) => s.Length > MaxErrorLength ? s[..MaxErrorLength] : s;
}
