/*
 * Persists the most recent ServiceWatchConfig as JSON in one file under the machine-wide
 * application data folder. Save creates the folder as needed and overwrites the file. Load returns
 * null when the file is missing or cannot be read or parsed. Errors in either method are only
 * logged at debug level and never thrown.
 */
using System.Text.Json;

using GarriRio.Cloud;

using Microsoft.Extensions.Logging;

namespace GarriRio.Health;

/// <summary>
/// The last watch list the cloud sent this connector, kept on disk under ProgramData.
/// </summary>
public sealed class WatchConfigCache
{
    private readonly ILogger<WatchConfigCache> _log;
    private readonly string _path;

    public WatchConfigCache(ILogger<WatchConfigCache> log)
    {
        _log = log;

        string root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SOLSANEX Incident Connector");

        _path = Path.Combine(root, "service-watch.json");
    }

    public ServiceWatchConfig? Load()
    {
        try
        {
            // A missing file, an unreadable file and bad JSON all end as null, so callers cannot
            // tell these cases apart.
            return !File.Exists(_path)
                ? null
                : JsonSerializer.Deserialize<ServiceWatchConfig>(File.ReadAllText(_path));
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Could not read cached watch config from {Path}.", _path);
            return null;
        }
    }

    public void Save(ServiceWatchConfig config)
    {
        try
        {
            // The folder may not exist on first use, so it is created before the write.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(config));
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Could not cache watch config to {Path}.", _path);
        }
    }
}
