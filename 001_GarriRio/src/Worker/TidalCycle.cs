using System.Globalization;
using GarriRio.Cloud;
using GarriRio.Tidal;

namespace GarriRio.Worker;

/// <summary>
/// One pass of Tidal monitoring: an optional probe, every failed run for the
/// chosen statuses in one call, a capped diagnosis of runs not seen before,
/// and the runs the portal asked to watch.
/// </summary>
public sealed class TidalCycle
{
    /// <summary>Most diagnosis calls made in one pass.</summary>
    public const int MaxEnrichPerCycle = 25;
    /// <summary>
    /// Tidal error messages are cut to this many characters before they go into the report's query
    /// error.
    /// </summary>
    private const int MaxErrorLength = 500;

    private readonly ITidalClient _client;
    // What the diagnosis said about each run, keyed the way a run id is
    // always seen: the id plus its occurrence count.
    private readonly Dictionary<(long RunId, int Reruns), TidalRunDetail> _detail = new();

    public TidalCycle(ITidalClient client) => _client = client;

    public async Task<TidalReport> RunAsync(
        TidalMonitorConfig config,
        bool withProbe,
        DateTimeOffset now,
        CancellationToken ct)
    {
        TidalProbeDto? probe = null;
        // The probe is only run when asked, so most passes cost just the failed-run query; a null
        // probe is sent as such.
        if (withProbe)
        {
            var p = await _client.ProbeAsync(ct);
            probe = new TidalProbeDto
            {
                Reachable = p.Reachable,
                Authenticated = p.Authenticated,
                ApiPath = p.ApiPath,
                StatusCount = p.StatusCount,
                MasterConnected = p.MasterConnected,
                Detail = p.Detail
            };
        }

        TidalFailedRuns? query = null;
        string? queryError = null;
        // With no statuses chosen the query is never sent, and the report carries this reason as
        // its error.
        if (config.Statuses.Count == 0)
        {
            queryError = "No Tidal statuses are chosen to alert on.";
        }
        else
        {
            // A failed query is reported as text rather than thrown, so the watched runs below are
            // still read and sent. Cancellation still propagates.
            try { query = await _client.GetFailedRunsAsync(config.Statuses, withProbe, ct); }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                queryError = Truncate(e.Message);
            }
        }

        var runs = new List<TidalRunDto>();
        if (query is not null)
        {
            // The Agent's memory exactly spans one query: a run it keeps
            // being shown costs a single diagnosis call, ever.
            var current = query.Runs.Select(r => (r.Id, r.Reruns)).ToHashSet();
            // Keys are copied to a list first because the dictionary cannot be changed while its
            // keys are being enumerated.
            foreach (var k in _detail.Keys.Where(k => !current.Contains(k)).ToList())
            {
                _detail.Remove(k);
            }

            // Newest first, so no per-cycle cap ever strands a new failure
            // behind an old backlog.
            var enriched = 0;
            foreach (var run in query.Runs.OrderByDescending(r => r.Id))
            {
                var key = (run.Id, run.Reruns);
                // A run already diagnosed costs nothing; past the cap the remaining new runs wait
                // for a later pass. With 30 new runs, 25 are diagnosed now and 5 next time.
                if (_detail.ContainsKey(key) || enriched >= MaxEnrichPerCycle) continue;
                enriched++;
                // A rerun changes the occurrence count, so the same run id is diagnosed again
                // after each rerun. A diagnosis that fails leaves the run undiagnosed, to be tried
                // again next pass; the report still goes out.
                try { _detail[key] = await _client.GetRunDetailAsync(run.Id, ct); }
                catch (Exception e) when (e is not OperationCanceledException) { }
            }

            // Runs left undiagnosed by the cap are still reported, with Enriched false.
            runs = query.Runs.Select(Dto).ToList();
        }

        var watched = new List<TidalRunDto>();
        // Duplicates are dropped before the cap, so at most 50 distinct ids are read per pass. Ids
        // that are not numbers are ignored silently.
        foreach (var id in config.WatchRuns.Distinct().Take(50))
        {
            if (!long.TryParse(id, out var n)) continue;
            try
            {
                var run = await _client.GetRunAsync(n, ct);
                // Watched runs are never diagnosed and a run Tidal does not return is left out.
                if (run is not null) watched.Add(ToDto(run, null));
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // A run that cannot be read is skipped: the others must
                // still be reported.
            }
        }

        return new TidalReport
        {
            AgentVersion = ConnectorVersion.Current,
            SampledAtUtc = now,
            Query = new TidalQueryResultDto
            {
                Ok = query is not null,
                Error = query is null ? queryError ?? "Tidal returned nothing." : null,
                Total = query?.Runs.Count,
                Mode = query?.QueryMode
            },
            Runs = runs,
            Watched = watched,
            Probe = probe
        };
    }

    /// <summary>
    /// Ids are formatted with the invariant culture so the portal always sees plain digits.
    /// </summary>
    internal static TidalRunDto ToDto(TidalJobRun r, TidalRunDetail? d) => new()
    {
        RunId = r.Id.ToString(CultureInfo.InvariantCulture),
        Reruns = r.Reruns,
        JobId = r.JobId?.ToString(CultureInfo.InvariantCulture),
        Name = r.Name,
        Path = TidalPaths.Of(r.FullPath, r.ParentName, r.Name),
        Status = r.StatusName,
        ExitCode = r.ExitCode,
        AgentName = r.AgentName,
        Owner = r.OwnerName,
        Critical = r.Critical,
        StatusTime = r.StatusChangeTime,
        ProductionDate = r.ProductionDate,
        Enriched = d is not null,
        Message = d?.Message,
        HasOutput = d?.HasOutput ?? false
    };

    private TidalRunDto Dto(TidalJobRun r) =>
        ToDto(r, _detail.GetValueOrDefault((r.Id, r.Reruns)));

    private static string Truncate(string s) =>
        s.Length <= MaxErrorLength ? s : s[..MaxErrorLength];
}
