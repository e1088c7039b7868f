using GlassesUpdater;
using GlassesUpdater.Update;

/// <summary>
/// GlassesUpdater — the helper that applies a packaged firmware
/// bundle to the paired glasses.
///
///   - PROCESS-PER-RUN. Each run performs one action and keeps no state
///     between runs.
///   - RESULTS VIA EXIT CODE. The numeric code is the whole result channel —
///     see the ExitCode enum. Console lines are diagnostics only.
///   - Every diagnostic is mirrored to the updater's log file.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        // A null result means the arguments could not be parsed, so the help text goes to stderr
        // and the run exits with InvalidArguments. The log is never initialised on this path.
        var options = UpdaterOptions.Parse(args);
        if (options is null)
        {
            Console.Error.WriteLine();
            Console.Error.WriteLine(UpdaterOptions.HelpText);
            return (int)ExitCode.InvalidArguments;
        }

        // Help is answered before Log.Init, so asking for help creates no log directory or file.
        if (options.ShowHelp)
        {
            Console.WriteLine(UpdaterOptions.HelpText);
            return (int)ExitCode.Success;
        }

        Log.Init(options.LogDir);
        Log.Info($"GlassesUpdater start: mode={options.Mode} commit={options.Commit} " +
                 $"bundle='{options.BundleDir}'");

        // The warning is only a diagnostic. The run still goes on in the requested mode.
        if (!string.IsNullOrEmpty(options.JsonPath) && options.Mode != UpdaterMode.Check)
        {
            Log.Warn($"--json is only written by 'check' mode; ignoring it for mode={options.Mode}.");
        }

        // The self-test returns before any StatusWriter exists, so it never touches the status
        // file.
        if (options.Mode == UpdaterMode.SelfTest)
        {
            var selfTestResult = SelfTest.Run();
            Log.Result(selfTestResult);
            return (int)selfTestResult;
        }

        // The status file is the progress channel (see StatusWriter) —
        // bring it up before any other work so an early failure still reports.
        var status = new StatusWriter(options.StatusFile, options.Mode, options.Commit);
        status.Write(phase: "starting", progress: 0);

        var runner = new UpdateRunner(options, status);
        ExitCode result;
        // The sleep block is held only for committed Auto, Recovery and Force runs. Check mode and
        // dry runs never hold it.
        bool holdSleepBlock = options.Commit &&
                              options.Mode is UpdaterMode.Auto or UpdaterMode.Recovery or UpdaterMode.Force;
        try
        {
            if (holdSleepBlock)
            {
                // A committed flash must not be interrupted by sleep/standby,
                // so a process-wide sleep block is held while it runs.
                Log.Warn("Committed flash: acquiring process-wide sleep block.");
                // The using block releases the sleep block even if RunAsync throws, before the
                // catch below logs the exception.
                using (GlassesUpdater.Native.PowerGuard.Acquire())
                {
                    result = runner.RunAsync().GetAwaiter().GetResult();
                }
            }
            else
            {
                result = runner.RunAsync().GetAwaiter().GetResult();
            }
        }
        catch (Exception ex)
        {
            // Any exception is turned into UnexpectedError, so the process still ends with a
            // defined exit code and a terminal status line.
            Log.Error($"Unhandled exception: {ex}");
            result = ExitCode.UnexpectedError;
        }

        Log.Result(result);
        // Progress is reported as 100 only on Success. Every other result, including failure after
        // partial progress, reports 0.
        status.Write(phase: "done", progress: result == ExitCode.Success ? 100 : 0, terminal: result);
        return (int)result;
    }
}
