/*
 * Keeps a single JSON status file up to date with the run's mode, commit flag, process id, phase,
 * progress and, at the end, the exit code. Each Write replaces the whole file with a new snapshot.
 */
using System.Text.Json;

namespace GlassesUpdater;

/// <summary>
/// Writes progress status to a JSON file at a configurable path.
/// </summary>
public sealed class StatusWriter
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = false };

    private readonly string? _path;
    private readonly string _mode;
    private readonly bool _commit;
    private readonly int _pid;

    public StatusWriter(string? path, UpdaterMode mode, bool commit)
    {
        _path = path;
        // Stored in lower case, so UpdaterMode.Check is written as "check".
        _mode = mode.ToString().ToLowerInvariant();
        _commit = commit;
        _pid = Environment.ProcessId;
    }

    public void Write(
        string phase,
        int progress,
        ExitCode? terminal = null,
        string? message = null)
    {
        // With no status path configured, every Write does nothing, so callers never need to check
        // for a path first.
        if (string.IsNullOrEmpty(_path)) return;
        try
        {
            var payload = new
            {
                mode = _mode,
                commit = _commit,
                pid = _pid,
                phase,
                progress,
                terminal = terminal is not null,
                exitCode = terminal is not null ? (int?)terminal.Value : null,
                exitCodeName = terminal?.ToString(),
                message,
                updatedUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            };
            var json = JsonSerializer.Serialize(payload, Options);
            // The JSON goes to a ".tmp" file beside the target first and is then moved over it, so
            // the target is never rewritten in place.
            var staging = _path + ".tmp";
            File.WriteAllText(staging, json);
            File.Move(staging, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            // A status failure is only logged, so it can never change the update's result.
            Log.Warn("StatusWriter failed: " + ex.Message);
        }
    }
}
