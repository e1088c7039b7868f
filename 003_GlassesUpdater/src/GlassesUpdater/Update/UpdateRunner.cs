using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GlassesUpdater.Firmware;
using GlassesUpdater.Native;

namespace GlassesUpdater.Update;

/// <summary>
/// Pure DTO for <c>check --json</c>. Decoupled from <c>UpdateRunner</c> so the
/// serialized shape is testable without a device or native DLL.
/// <see cref="Write"/> is best-effort: it logs on failure and never throws, so
/// it can never change a <c>check</c> run's exit code or mask its real result.
/// </summary>
/// <param name="GlassType">raw <see cref="GlassesUpdater.Native.GlassType"/> enum name.</param>
/// <param name="GlassTypeValue">raw int value of the same enum.</param>
/// <param name="Model">normalized model string via <see cref="GlassesUpdater.Native.GlassModel.ToModel"/>.</param>
/// <param name="Family">product-line codename via <see cref="GlassesUpdater.Native.GlassTypeHelper.ToFamily"/>.</param>
/// <param name="Connected">true for any non-None <see cref="GlassesUpdater.Native.GlassType"/>.</param>
/// <param name="IsBootloader">true when the device is in the UBOOT/bootloader state.</param>
/// <param name="Sku">raw SKU string from <c>NativeOta.GetCurrentGlassSku</c>; empty when unavailable.</param>
/// <param name="Ok">the native detection call's own success flag.</param>
/// <param name="TotalCount">count of firmware components available on this device.</param>
/// <param name="NeededCount">count of those components the glasses actually need updated.</param>
/// <param name="BundleDir">the firmware bundle root (<c>--bundle</c>).</param>
public sealed record DeviceProbe(string GlassType, int GlassTypeValue, string Model, string Family, bool Connected, bool IsBootloader, string Sku, bool Ok, int TotalCount, int NeededCount, string BundleDir)
{
    /// <summary>
    /// Shared and never mutated, so one instance serves every Write call.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// Never throws. Any I/O or serialization failure is logged as a warning and swallowed.
    /// </summary>
    public void Write(string path)
    {
        try
        {
            // Anonymous type with camelCase names, so the JSON keys stay the same if the record's
            // properties are renamed. Adding or renaming a key here changes the file the UI reads.
            var payload = new
            {
                glassType = GlassType,
                glassTypeValue = GlassTypeValue,
                model = Model,
                family = Family,
                connected = Connected,
                isBootloader = IsBootloader,
                sku = Sku,
                ok = Ok,
                totalCount = TotalCount,
                neededCount = NeededCount,
                bundleDir = BundleDir,
                timestampUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            };
            // Writing to a sibling .tmp file and then moving it over the target means a reader
            // never sees a half-written file. The move replaces any earlier probe.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(payload, Options));
            File.Move(tmp, path, overwrite: true);
            Log.Info("Wrote device probe JSON: " + path);
        }
        catch (Exception e)
        {
            Log.Warn("Failed to write device probe JSON '" + path + "': " + e.Message);
        }
    }
}

/// <summary>
/// Executes the update pipeline. Every native call goes through NativeOta;
/// this class adds the things the DLL deliberately doesn't: version guard,
/// commit gate, timeout.
/// </summary>
public sealed class UpdateRunner
{
    private readonly UpdaterOptions _opts;
    private readonly StatusWriter _status;

    public UpdateRunner(UpdaterOptions opts, StatusWriter status)
    {
        _opts = opts;
        _status = status;
    }

    /// <summary>
    /// SelfTest and any unknown mode fall through to BadArguments here, so the self-test must be
    /// dispatched before this runner is used.
    /// </summary>
    public Task<ExitCode> RunAsync() => _opts.Mode switch
    {
        UpdaterMode.Check => Task.FromResult(RunCheck()),
        UpdaterMode.Auto or UpdaterMode.Recovery or UpdaterMode.Force => RunFlashPipelineAsync(),
        _ => Task.FromResult(ExitCode.BadArguments),
    };

    // ---------------- check (read-only) ----------------

    private ExitCode RunCheck()
    {
        Log.Info("=== check (read-only) ===");
        var ota = new NativeOta();

        var glass = ota.GetCurrentGlass();
        Log.Info($"GetCurrentGlass = {glass} (int {(int)glass})");
        if (glass == GlassType.GLASS_NONE)
        {
            Log.Warn("No glasses connected.");
            // The probe file is still written when no glasses are connected, with Connected false
            // and zero counts, so the UI gets a result instead of a stale file.
            WriteProbe(glass, "", new NativeOta.CheckResult(false, 0, 0));
            return ExitCode.NoDevice;
        }
        // A bootloader state is only logged at this point. The SKU and OTA probes still run so the
        // report is complete, and the distinct exit code is returned at the end.
        if (GlassTypeHelper.IsBootloader(glass))
            Log.Warn($"Glasses are in a bootloader/UBOOT state ({glass}). Recovery would be required.");

        var sku = ota.GetCurrentGlassSku();
        Log.Info("SKU = " + sku);

        if (_opts.ProbeFwVersion)
        {
            // Experimental, opt-in only. ABI unconfirmed; may crash THIS tool,
            // never the glasses (no write/start function is ever invoked here).
            Log.Warn("[EXPERIMENTAL] Probing Get_Glasses_FW_Version...");
            // Can return null when the version was not captured, so the log line substitutes a
            // hint.
            var fw = ota.ProbeFwVersionUnsafe();
            Log.Info("Get_Glasses_FW_Version = " + (fw ?? "<not captured to buffer; see the DLL's 'version is : ...' line in the console output above>"));
        }

        // The OTA path must be set before CheckOta, because the counts depend on the bundle it
        // points to.
        ota.SetOtaPath(_opts.BundleDir);
        var check = ota.CheckOta();
        Log.Info("Bundle: " + _opts.BundleDir);
        Log.Info($"OTA needed count = {check.NeededCount}, total = {check.TotalCount}, probeOk = {check.Ok}");
        WriteProbe(glass, sku, check);
        if (GlassTypeHelper.IsBootloader(glass))
            return ExitCode.BootloaderState;
        // Exit codes in order of precedence: bootloader first, then Success when something needs
        // updating, otherwise NoUpdateNeeded.
        return check.NeedsUpdate ? ExitCode.Success : ExitCode.NoUpdateNeeded;
    }

    private void WriteProbe(GlassType glass, string sku, NativeOta.CheckResult check)
    {
        // The JSON probe is opt-in. Without --json nothing is written.
        if (string.IsNullOrEmpty(_opts.JsonPath)) return;
        var probe = new DeviceProbe(
            GlassType: glass.ToString(),
            GlassTypeValue: (int)glass,
            Model: GlassModel.ToModel(glass),
            Family: GlassTypeHelper.ToFamily(glass),
            Connected: glass != GlassType.GLASS_NONE,
            IsBootloader: GlassTypeHelper.IsBootloader(glass),
            Sku: sku,
            Ok: check.Ok,
            TotalCount: check.TotalCount,
            NeededCount: check.NeededCount,
            BundleDir: _opts.BundleDir
        );
        probe.Write(_opts.JsonPath);
    }

    // ---------------- flash pipelines ----------------

    private async Task<ExitCode> RunFlashPipelineAsync()
    {
        // recovery and force are the same pipeline: force reflash every
        // component regardless of version. They differ only in INTENT (log
        // tag).
        bool force = _opts.Mode != UpdaterMode.Auto;
        Log.Info($"=== {_opts.Mode} (commit={_opts.Commit}, force={force}) ===");

        // The bundle config is loaded before any device call, so a bad bundle fails fast with
        // BundleInvalid without touching the glasses.
        var cfg = GlassesConfig.Load(_opts.BundleDir);
        if (cfg is null) return ExitCode.BundleInvalid;

        var ota = new NativeOta();
        ota.SetOtaPath(_opts.BundleDir);
        var glass = ota.GetCurrentGlass();
        Log.Info($"GetCurrentGlass = {glass} (int {(int)glass})");

        if (glass == GlassType.GLASS_NONE)
        {
            Log.Error("No glasses connected - cannot update.");
            return ExitCode.NoDevice;
        }
        bool bootloader = GlassTypeHelper.IsBootloader(glass);
        // Auto never proceeds on bootloader-state glasses. Only recovery and force continue past
        // this point.
        if (bootloader && _opts.Mode == UpdaterMode.Auto)
        {
            // auto must NOT use the recovery/force flow. Defer to recovery.
            Log.Error($"Glasses in bootloader/UBOOT state ({glass}); auto-update deferring to recovery.");
            return ExitCode.BootloaderState;
        }
        if (bootloader)
            Log.Warn($"Glasses in bootloader/UBOOT state ({glass}); proceeding with {_opts.Mode}.");

        Log.Info("SKU = " + ota.GetCurrentGlassSku());

        // Model correctness is NOT enforced by this tool - it is enforced
        // upstream by Jalrira before handoff; here it is only logged.
        if (!string.IsNullOrWhiteSpace(_opts.ExpectModel))
            Log.Info($"Model gate: Jalrira expects '{_opts.ExpectModel}', connected raw GlassType={glass}. " + "Model match was authoritatively verified by Jalrira before handoff.");
        else if (_opts.Mode == UpdaterMode.Auto)
            Log.Warn("No --expect-model supplied; relying on Jalrira's upstream model gate.");

        var check = ota.CheckOta();
        Log.Info($"OTA needed count = {check.NeededCount}, total = {check.TotalCount}, probeOk = {check.Ok}");

        // Auto mode refuses in this order: a failed detection first, then the per-component
        // version guard, then no work to do. Each of these returns before the commit gate.
        if (_opts.Mode == UpdaterMode.Auto)
        {
            if (!check.Ok)
            {
                Log.Error("OTA detection failed; refusing to flash.");
                return ExitCode.UnexpectedError;
            }
            var guard = RunVersionGuard(cfg);
            if (guard is not null) return guard.Value;
            if (!check.NeedsUpdate)
            {
                Log.Info("No components need updating.");
                return ExitCode.NoUpdateNeeded;
            }
        }
        else
        {
            Log.Info($"{_opts.Mode}: version guard intentionally SKIPPED (force reflash all).");
        }

        // The plan is built before the gate so the dry run and the commit log the same text.
        string plan = DescribeFlashPlan(cfg, force);

        if (!_opts.Commit)
        {
            // THE safety gate. Nothing at or below it executes without --commit.
            Log.Warn("[DRY-RUN] --commit not supplied; NOT flashing.");
            // The dry run still acquires and releases the power guard, so a failure there shows up
            // before a real flash is armed.
            using (PowerGuard.Acquire()) { Log.Info("[DRY-RUN] Sleep-block acquire/release validated."); }
            Log.Warn($"[DRY-RUN] Would call NROTAStart(force={force}) -> {plan}");
            return ExitCode.DryRunCompleted;
        }

        Log.Warn($"[COMMIT] Arming flash: NROTAStart(force={force}) -> {plan}");
        return await ExecuteFlashAsync(ota, force);
    }

    /// <summary>
    /// Auto mode: allow only strict upgrade (bundle > device) per component.
    /// Returns a non-null error code to REFUSE, null to allow. If no device
    /// version is supplied at all, the guard is SKIPPED with a warning and the
    /// native needed-count is relied on instead.
    /// </summary>
    private ExitCode? RunVersionGuard(GlassesConfig cfg)
    {
        bool haveAny =
            !string.IsNullOrWhiteSpace(_opts.DeviceMcu) ||
            !string.IsNullOrWhiteSpace(_opts.DeviceDp) ||
            !string.IsNullOrWhiteSpace(_opts.DeviceDsp);

        if (!haveAny)
        {
            Log.Warn("Version guard SKIPPED: no on-device versions supplied (--device-mcu/--device-dp/--device-dsp). Relying on native needed-count.");
            return null;
        }

        // Only components the native check marks as needing an update are compared. Components
        // that will not flash are never refused.
        foreach (var c in cfg.Components())
        {
            if (!c.NeedUpdate) continue; // only guard components that will actually flash
            // Any component name other than mcu, dp or dsp maps to null and is refused below once
            // the guard is active.
            string? dev = c.Name switch
            {
                "mcu" => _opts.DeviceMcu,
                "dp" => _opts.DeviceDp,
                "dsp" => _opts.DeviceDsp,
                _ => null
            };
            // When at least one device version is supplied, every to-be-flashed component needs
            // its own version. A partial set fails closed rather than skipping that component.
            if (string.IsNullOrWhiteSpace(dev))
            {
                Log.Error($"Version guard active but no on-device version for to-be-flashed component '{c.Name}' - refusing (conservative).");
                return ExitCode.VersionGuardRefused;
            }
            // The device version is compared against the bundle file name. Equal versions and
            // downgrades both count as refusals, because only a strict Upgrade passes.
            var cmp = FirmwareVersion.Compare(dev, c.FileName);
            if (cmp != FirmwareVersion.Comparison.Upgrade)
            {
                Log.Error($"Version guard REFUSED for '{c.Name}': device='{dev}' " +
                          $"bundle='{c.FileName}' -> {cmp} (not a strict upgrade).");
                return ExitCode.VersionGuardRefused;
            }
            Log.Info($"Version guard OK for '{c.Name}': device='{dev}' " +
                     $"bundle='{c.FileName}' -> Upgrade.");
        }
        return null;
    }

    /// <summary>
    /// Describes which components a flash would write: all of them when
    /// forced, otherwise only those that need an update.
    /// </summary>
    private static string DescribeFlashPlan(GlassesConfig cfg, bool force)
    {
        // Forced modes list every component, because they reflash everything. Auto lists only
        // those with NeedUpdate.
        var selected = (force
                ? cfg.Components()
                : cfg.Components().Where(c => c.NeedUpdate))
            .Select(c => $"{c.Name}={c.FileName}");
        string fileList = string.Join(", ", selected);
        return force
            ? "ALL components [" + fileList + "]"
            : "components [" + fileList + "]";
    }

    private async Task<ExitCode> ExecuteFlashAsync(NativeOta ota, bool force)
    {
        // The native flash starts immediately. The timeout clock starts only after this call
        // returns.
        var flash = ota.StartOta(force);
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(_opts.TimeoutMinutes));

        // Starting at int.MinValue guarantees the first progress reading is always reported,
        // including 0.
        int lastReported = int.MinValue;
        // Poll until the native flash finishes or the time budget expires.
        while (!flash.IsCompleted)
        {
            int p = ota.OtaProgress;
            if (p < 0)
            {
                Log.Error("Flash reported failure (negative progress).");
                break; // the task's result is evaluated below
            }
            if (p != lastReported)
            {
                // Out-of-range values are clamped only for display and the status file.
                // lastReported keeps the raw value so a change is still detected.
                int clamped = Math.Clamp(p, 0, 100);
                Log.Progress(clamped);
                _status.Write("flashing", clamped);
                lastReported = p;
            }
            if (timeout.IsCancellationRequested)
            {
                Log.Error($"Flash exceeded {_opts.TimeoutMinutes} min budget without completing. " +
                          $"Reporting timeout; Spacedog must NOT power-cycle - recovery runs next boot.");
                // On timeout the method returns without awaiting the flash task, and the tool
                // never power-cycles the glasses.
                return ExitCode.Timeout;
            }
            // The delay is cancelled by the same token when the budget expires, so a long poll
            // interval does not delay the timeout report.
            try { await Task.Delay(_opts.PollIntervalMs, timeout.Token); }
            catch (OperationCanceledException) { /* budget expiry rechecked at top of loop */ }
        }

        NativeMethods.OTAResult result;
        try { result = await flash; }
        catch (Exception ex)
        {
            Log.Error("Flash task threw: " + ex.Message);
            return ExitCode.OtaFailed;
        }

        // Success needs both the default (zero) result value and a non-negative final progress.
        // Either one alone is reported as OtaFailed.
        if (result == default && ota.OtaProgress >= 0)
        {
            Log.Progress(100);
            Log.Info($"Flash completed successfully (result={result}, progress={ota.OtaProgress}).");
            return ExitCode.Success;
        }
        Log.Error($"Flash failed (result={result}, progress={ota.OtaProgress}).");
        return ExitCode.OtaFailed;
    }
}
