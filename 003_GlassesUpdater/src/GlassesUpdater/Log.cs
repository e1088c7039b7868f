namespace GlassesUpdater;

/// <summary>
/// Static logger with a flat Log.Info / Log.Error / Log.Progress / Log.Warn /
/// Log.Result vocabulary: console plus one file.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();
    private static string? _logFilePath;

    public static void Init(string? logDir = null)
    {
        try
        {
            // This fallback directory is used only when no log directory was given.
            logDir ??= @"C:\ProgramData\Melvodex\Spacedog";
            Directory.CreateDirectory(logDir);

            _logFilePath = Path.Combine(logDir, "glasses-updater.log");
            var info = new FileInfo(_logFilePath);
            // The log is capped by deleting it once it passes 2 MiB (2 * 1024 * 1024 = 2,097,152
            // bytes). There is no rotation, so the earlier history is lost.
            if (info.Exists && info.Length > 2 * 1024 * 1024)
            {
                File.Delete(_logFilePath);
            }
        }
        catch
        {
            // Logging to a file is best-effort; console output still works.
            _logFilePath = null;
        }
    }

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message) => Write("ERROR", message);

    /// <summary>Machine-parsable progress line: "PROGRESS 42".</summary>
    public static void Progress(int percent) => Write("PROGRESS", percent.ToString());

    /// <summary>Machine-parsable result line: "RESULT 0 Success".</summary>
    public static void Result(ExitCode code) => Write("RESULT", $"{(int)code} {code}");

    private static void Write(string level, string message)
    {
        var line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff}Z [{level}] {message}";
        // The lock keeps lines from concurrent callers whole and in the same order on the console
        // and in the file.
        lock (Gate)
        {
            Console.Out.WriteLine(line);
            // Flushing each line lets a process reading stdout see PROGRESS and RESULT lines as
            // they happen.
            Console.Out.Flush();

            if (_logFilePath is not null)
            {
                try
                {
                    // The file is opened and appended on every call, so nothing stays open between
                    // lines.
                    File.AppendAllText(_logFilePath, line + Environment.NewLine, System.Text.Encoding.UTF8);
                }
                catch
                {
                    // best-effort
                }
            }
        }
    }
}
