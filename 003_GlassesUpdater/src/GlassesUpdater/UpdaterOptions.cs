using System;
using System.IO;
using System.Linq;

namespace GlassesUpdater;

/// <summary>Operating mode.</summary>
public enum UpdaterMode
{
    /// <summary>Read-only probe. Never flashes.</summary>
    Check,
    /// <summary>Offline version-comparator self-test. No hardware needed.</summary>
    SelfTest,
    /// <summary>Normal update: model gate + strict-upgrade version guard.</summary>
    Auto,
    /// <summary>Force reflash all (glasses in bootloader/UBOOT).</summary>
    Recovery,
    /// <summary>Repair/downgrade path: force reflash all, no version guard.</summary>
    Force
}

/// <summary>
/// Parsed command-line options. The flash is gated behind <see cref="Commit"/>:
/// without it, <see cref="UpdaterMode.Auto"/> / Recovery / Force DRY-RUN (they
/// walk the whole pipeline but stop right before NROTAStart). <see
/// cref="UpdaterMode.Check"/> and <see cref="UpdaterMode.SelfTest"/> never flash
/// regardless of <see cref="Commit"/>.
/// </summary>
public sealed class UpdaterOptions
{
    /// <summary>
    /// Defaults to Check, the first enum member, but Parse only ever returns a usable instance with
    /// a mode set from the first argument, or with ShowHelp set.
    /// </summary>
    public UpdaterMode Mode { get; private set; }

    /// <summary>When false (default), every path below this run is a dry run.</summary>
    public bool Commit { get; private set; }

    /// <summary>Root bundle directory: holds the model-map glasses.cfg + the firmware subdir. Defaults to one level above the exe dir.</summary>
    public string BundleDir { get; private set; } = "";

    /// <summary>Model string Jalrira intends for flashing: only used for a log line; the model gate itself is enforced upstream.</summary>
    public string? ExpectModel { get; private set; }

    /// <summary>On-device versions, for the auto-mode strict-upgrade guard. All optional; the guard is skipped (and says so in the log) when none are supplied.</summary>
    public string? DeviceMcu { get; private set; }
    public string? DeviceDp { get; private set; }
    public string? DeviceDsp { get; private set; }

    /// <summary>Opt-in: attempt Get_Glasses_FW_Version. Experimental, ABI unconfirmed -- may crash the tool, never the glasses. Off by default.</summary>
    public bool ProbeFwVersion { get; private set; }

    /// <summary>
    /// Stays at 1000 unless --poll-interval-ms gives a positive integer; ParseIntOr ignores zero,
    /// negative and non-numeric values.
    /// </summary>
    public int PollIntervalMs { get; private set; } = 1000;
    /// <summary>Flash time budget in MINUTES. On expiry the tool reports a timeout and exits; Spacedog never power-cycles.</summary>
    public int TimeoutMinutes { get; private set; } = 10;

    public string? LogDir { get; private set; }
    /// <summary>Optional path to write a JSON status file the supervisor polls: {phase, progress, result}.</summary>
    public string? StatusFile { get; private set; }
    /// <summary>`check` only: path to write a small machine-readable JSON probe result for the standalone updater UI. Never flashes.</summary>
    public string? JsonPath { get; private set; }
    public bool ShowHelp { get; private set; }

    /// <summary>
    /// Private so that Parse is the only way to build options and every instance has gone through
    /// its checks.
    /// </summary>
    private UpdaterOptions()
    {
    }

    /// <summary>
    /// Returns null for any usage error, after writing the reason to stderr. Returns a ShowHelp
    /// instance as soon as -h or --help is seen, so flags after it are never checked.
    /// </summary>
    public static UpdaterOptions? Parse(string[] args)
    {
        // An empty command line is a usage error rather than a silent default to check mode.
        if (args.Length == 0)
        {
            Console.Error.WriteLine("No mode given. Try --help.");
            return null;
        }

        var o = new UpdaterOptions();
        int i = 0;

        // First positional is the mode; everything else is --flag value.
        if (!args[0].StartsWith('-'))
        {
            // Mode names are matched case-insensitively, so "AUTO" and "auto" give the same mode.
            if (!TryParseMode(args[0], out var mode))
            {
                Console.Error.WriteLine("Unknown mode: " + args[0]);
                return null;
            }
            o.Mode = mode;
            i = 1;
        }
        else if (args.Any(a => a == "-h" || a == "--help"))
        {
            // Help without a mode is accepted only when the first argument is a flag. "--help"
            // anywhere in that case wins over the missing mode.
            o.ShowHelp = true;
            return o;
        }
        else
        {
            // Any other leading flag, such as "--commit auto", is rejected, because the mode must
            // come first.
            Console.Error.WriteLine("First argument must be a mode (check|selftest|auto|recovery|force).");
            return null;
        }

        // Flags are applied in order, so a later flag overrides an earlier one. For example,
        // "--commit --dry-run" ends with Commit false, and a repeated value flag keeps its last
        // value.
        while (i < args.Length)
        {
            var a = args[i];
            switch (a)
            {
                // Help given after a mode, as in "check --help", also stops parsing at once.
                case "-h" or "--help":
                    o.ShowHelp = true;
                    return o;
                case "--commit":
                    o.Commit = true;
                    break;
                case "--dry-run":
                    o.Commit = false;
                    break;
                case "--probe-fw-version":
                    o.ProbeFwVersion = true;
                    break;
                case "--bundle":
                    o.BundleDir = RequireValue(args, ref i, a) ?? "";
                    break;
                case "--expect-model":
                    o.ExpectModel = RequireValue(args, ref i, a);
                    break;
                case "--device-mcu":
                    o.DeviceMcu = RequireValue(args, ref i, a);
                    break;
                case "--device-dp":
                    o.DeviceDp = RequireValue(args, ref i, a);
                    break;
                case "--device-dsp":
                    o.DeviceDsp = RequireValue(args, ref i, a);
                    break;
                case "--poll-interval-ms":
                    o.PollIntervalMs = ParseIntOr(RequireValue(args, ref i, a), o.PollIntervalMs);
                    break;
                case "--timeout-min":
                    o.TimeoutMinutes = ParseIntOr(RequireValue(args, ref i, a), o.TimeoutMinutes);
                    break;
                case "--log-dir":
                    o.LogDir = RequireValue(args, ref i, a);
                    break;
                case "--status-file":
                    o.StatusFile = RequireValue(args, ref i, a);
                    break;
                case "--json":
                    o.JsonPath = RequireValue(args, ref i, a);
                    break;
                default:
                    Console.Error.WriteLine("Unknown argument: " + a);
                    return null;
            }
            // Advances past the flag itself. RequireValue has already stepped over any value it
            // consumed.
            i++;
        }
        // A trailing value flag with no value: RequireValue stepped i past the end.
        if (i > args.Length)
            return null;

        // Default bundle dir: one level above the exe dir.
        if (string.IsNullOrEmpty(o.BundleDir))
            o.BundleDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));

        return o;
    }

    /// <summary>
    /// The out value is set even on failure, as C# requires. Callers must check the return value
    /// and not the mode.
    /// </summary>
    private static bool TryParseMode(string s, out UpdaterMode mode)
    {
        switch (s.ToLowerInvariant())
        {
            case "check": mode = UpdaterMode.Check; return true;
            case "selftest": mode = UpdaterMode.SelfTest; return true;
            case "auto": mode = UpdaterMode.Auto; return true;
            case "recovery": mode = UpdaterMode.Recovery; return true;
            case "force": mode = UpdaterMode.Force; return true;
            default: mode = UpdaterMode.Check; return false;
        }
    }

    /// <summary>
    /// On success, moves i onto the value so the loop's i++ skips past it. On failure, moves i to
    /// the end, so the loop ends past it and Parse returns null.
    /// </summary>
    private static string? RequireValue(string[] args, ref int i, string flag)
    {
        if (i + 1 >= args.Length)
        {
            Console.Error.WriteLine(flag + " requires a value.");
            i = args.Length;
            return null;
        }
        return args[++i];
    }

    /// <summary>
    /// Only a positive integer replaces the fallback. "0", "-5" and "abc" all keep the current
    /// value, so an explicit zero poll interval or timeout cannot be set.
    /// </summary>
    private static int ParseIntOr(string? s, int fallback)
        => int.TryParse(s, out var v) && v > 0 ? v : fallback;

    public static string HelpText => """
        GlassesUpdater - standalone XREAL glasses firmware updater.

        USAGE:
          GlassesUpdater <mode> [options]

        MODES:
          check       Read-only probe: glass type, SKU, needed/total counts. NEVER flashes.
          selftest    Offline version-comparator self-test. No hardware needed.
          auto        Normal update (model gate + strict-upgrade version guard).
          recovery    Force reflash all (glasses stuck in bootloader).
          force       Repair/downgrade: force reflash all, no version guard.

        SAFETY:
          The irreversible flash runs ONLY when --commit is given. Without it,
          auto/recovery/force run as a DRY RUN: full pipeline, but stop right
          before NROTAStart and log exactly what they would flash. 'check' and
          'selftest' never flash regardless of --commit.

        OPTIONS:
          --commit                 Arm the flash. REQUIRED to actually write firmware.
          --dry-run                Explicit dry run (default when --commit is absent).
          --bundle <dir>           Bundle ROOT (== Jalrira streamingAssetsPath): holds the
                                   model-map glasses.cfg + the firmware subdir (Firmware/ with
                                   the component manifest + .bin). Default: parent of the exe dir.
          --expect-model <name>    Canonical model string from Jalrira for the model check.
          --device-mcu <ver>       On-device MCU version (from Jalrira) for the version guard.
          --device-dp  <ver>       On-device DP version.
          --device-dsp <ver>       On-device DSP version.
          --probe-fw-version       EXPERIMENTAL, opt-in: attempt Get_Glasses_FW_Version
                                   (ABI unconfirmed; may crash the tool, never the glasses).
          --poll-interval-ms <n>   Progress poll interval (default 1000).
          --timeout-min <n>        Flash time budget in minutes (default 10).
          --log-dir <dir>          Log directory (default C:\ProgramData\Melvodex\Spacedog).
          --status-file <path>     Write a JSON status file (phase/progress/result) for the supervisor.
          --json <path>            'check' only: write a machine-readable device probe (glass type,
                                   family codename, bootloader state, SKU, needed/total counts).
                                   Consumed by the standalone updater UI. Still never flashes.
          -h, --help               Show this help.
        """;
}
