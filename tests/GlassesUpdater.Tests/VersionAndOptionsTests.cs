/*
 * Checks firmware version comparison, option parsing and the built-in self test, none of which
 * needs a device.
 */
using GlassesUpdater;
using GlassesUpdater.Firmware;
using Xunit;
using static GlassesUpdater.Firmware.FirmwareVersion.Comparison;

public class VersionAndOptionsTests
{
    [Fact]
    public void SelfTestCasesAllPass() => Assert.Equal(ExitCode.SelfTestPassed, SelfTest.Run());

    /// <summary>
    /// The bundle side is a file name whose version may be followed by a _date suffix and .bin. In
    /// the second case the device group has one more hex digit, so it is larger and the bundle is a
    /// downgrade.
    /// </summary>
    [Theory]
    [InlineData("09.a.00.001", "09.A.00.001_20230615.bin", Same)]                // hex digits in either case
    [InlineData("1.FFFFFFFFFFFFFFFFF", "1.10000000000000000.bin", Downgrade)]   // groups wider than 64 bits
    [InlineData("1.2", "1..2.bin", Unknown)]                                    // an empty group
    [InlineData("1.2", "", Unknown)]                                            // an empty bundle side
    public void CompareRules(string device, string bundle, FirmwareVersion.Comparison expected)
        => Assert.Equal(expected, FirmwareVersion.Compare(device, bundle));

    /// <summary>
    /// Empty arguments, a flag before the mode, an unknown mode or an unknown flag each make Parse
    /// return null.
    /// </summary>
    [Theory]
    [InlineData]
    [InlineData("--commit", "auto")]
    [InlineData("update")]
    [InlineData("check", "--bogus")]
    public void UsageErrorsGiveNoOptions(params string[] args) => Assert.Null(UpdaterOptions.Parse(args));

    [Fact]
    public void FlagsApplyInOrder()
    {
        // The mode matches regardless of case, the later --dry-run cancels --commit, and a zero
        // poll interval comes out as 1000.
        var o = UpdaterOptions.Parse(["AUTO", "--commit", "--dry-run", "--bundle", "b", "--poll-interval-ms", "0"])!;
        Assert.Equal((UpdaterMode.Auto, false, "b", 1000), (o.Mode, o.Commit, o.BundleDir, o.PollIntervalMs));
        Assert.True(UpdaterOptions.Parse(["--json", "x", "--help"])!.ShowHelp);
    }
}
