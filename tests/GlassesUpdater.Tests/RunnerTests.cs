/*
 * Runs the updater end to end against a device whose state lives in a text file, then checks the
 * exit code and whether the recorded mcu version changed. Run builds the bundle and points the
 * device at the state file through the native environment. It parses the options with the bundle
 * folder and a 100 ms poll interval appended, runs synchronously, and returns the result with the
 * final state text.
 */
using System.Runtime.InteropServices;
using GlassesUpdater;
using GlassesUpdater.Update;
using Xunit;

/// <summary>UpdateRunner against the device stand-in (stubs/nr_glasses_api), one bundle with one mcu component.</summary>
public class RunnerTests
{
    // The stand-in reads the native environment, which Environment.SetEnvironmentVariable leaves alone.
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    private static (ExitCode, string) Run(int type, string deviceMcu, string args, bool validBundle = true)
    {
        var dir = Directory.CreateTempSubdirectory("gu-test").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "Firmware"));
        // Leaving out glasses.cfg is what makes the bundle invalid for
        // BadBundleIsRefusedBeforeTheDevice.
        if (validBundle) File.WriteAllText(Path.Combine(dir, "glasses.cfg"), "gina=One Pro\n");
        File.WriteAllText(Path.Combine(dir, "Firmware", "manifest.txt"), "mcu 2.0_20250101.bin 0\n");
        File.WriteAllText(Path.Combine(dir, "Firmware", "2.0_20250101.bin"), "fw");
        var state = Path.Combine(dir, "state.txt");
        // The device reports type as its kind (0 gives NoDevice, 40 the bootloader case) and mcu
        // as its current version. A flash rewrites the mcu line.
        File.WriteAllText(state, $"type={type}\nmcu={deviceMcu}\n");
        setenv("NR_GLASSES_STATE", state, 1);

        var opts = UpdaterOptions.Parse([.. args.Split(' ', StringSplitOptions.RemoveEmptyEntries), "--bundle", dir, "--poll-interval-ms", "100"])!;
        var result = new UpdateRunner(opts, new StatusWriter(null, opts.Mode, opts.Commit)).RunAsync().GetAwaiter().GetResult();
        var after = File.ReadAllText(state);
        Directory.Delete(dir, true);
        return (result, after);
    }

    /// <summary>
    /// Each case must leave the mcu line untouched. A device already at the bundle's 2.0 needs no
    /// update, recovery without --commit stops after a dry run, and a --device-mcu of 2.0 for a
    /// device at 1.0 is refused.
    /// </summary>
    [Theory]
    [InlineData(0, "1.0", "auto --commit", ExitCode.NoDevice)]
    [InlineData(40, "1.0", "auto --commit", ExitCode.BootloaderState)]              // GLASS_GINA_UBOOT
    [InlineData(41, "1.0", "auto --commit --device-mcu 2.0", ExitCode.VersionGuardRefused)]
    [InlineData(41, "1.0", "auto --commit --device-dp 1", ExitCode.VersionGuardRefused)] // no mcu version given
    [InlineData(41, "2.0", "auto --commit", ExitCode.NoUpdateNeeded)]
    [InlineData(41, "1.0", "recovery", ExitCode.DryRunCompleted)]
    public void RefusalsFlashNothing(int type, string deviceMcu, string args, ExitCode expected)
    {
        var (result, state) = Run(type, deviceMcu, args);
        Assert.Equal(expected, result);
        Assert.Contains($"mcu={deviceMcu}\n", state);
    }

    [Fact]
    public void BadBundleIsRefusedBeforeTheDevice()
        => Assert.Equal(ExitCode.BundleInvalid, Run(41, "1.0", "auto --commit", validBundle: false).Item1);

    [Fact]
    public void StrictUpgradeFlashes()
    {
        var (result, state) = Run(41, "1.0", "auto --commit --device-mcu 1.0");
        Assert.Equal(ExitCode.Success, result);
        // After the flash the device reports the bundle's 2.0.
        Assert.Contains("mcu=2.0\n", state);
    }
}
