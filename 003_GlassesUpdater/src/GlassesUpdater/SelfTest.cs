/*
 * Runs table-driven checks with no device or package attached and turns them into one exit code.
 * Each version pair in Cases goes through both FirmwareVersion.Compare and the IsStrictUpgrade
 * gate, then each glass type in FamilyCases and ModelCases is mapped to a family and a model. A
 * last pass checks that the two mappings agree for every type that resolves to a model. Every
 * check adds to one shared pass or fail count and logs a PASS or FAIL line, and the run returns
 * SelfTestPassed only when no check failed.
 */
using GlassesUpdater.Firmware;
using GlassesUpdater.Native;

namespace GlassesUpdater;

/// <summary>
/// Unit checks for the version gate and the glass-family mapping, run
/// with no device and no package.
///
/// The two are kept apart on purpose: <see cref="FirmwareVersion"/> is generic
/// (any platform's version strings), while <see cref="GlassType"/> names the
/// platform's own partition and build ids.
/// </summary>
public static class SelfTest
{
    public static ExitCode Run()
    {
        var passed = 0;
        var failed = 0;

        // A case passes only if both the comparison and the gate are right: the gate must say yes
        // for Upgrade and no for Same, Downgrade and Unknown alike.
        foreach (var (device, bundle, expected, note) in Cases)
        {
            var actual = FirmwareVersion.Compare(device, bundle);
            var verdict = FirmwareVersion.IsStrictUpgrade(device, bundle);
            var okCompare = actual == expected;
            // For "1149" against "1148.bin" the table expects Downgrade, so the gate must return
            // false; a true here fails the case even though the comparison matched.
            var okGate = verdict == (expected == FirmwareVersion.Comparison.Upgrade);

            if (okCompare && okGate)
            {
                passed++;
                Log.Info($"PASS  device='{device}' bundle='{bundle}' -> {actual}  ({note})");
            }
            else
            {
                failed++;
                Log.Error(
                    $"FAIL  device='{device}' bundle='{bundle}' -> got {actual} (gate={verdict}), " +
                    $"expected {expected}  ({note})");
            }
        }

        foreach (var (type, expected, note) in FamilyCases)
        {
            // A null expected family matches only a null result, since string equality treats two
            // nulls as equal; GLASS_NONE relies on this.
            var actual = GlassTypeHelper.ToFamily(type);
            if (actual == expected)
            {
                passed++;
                Log.Info($"PASS  {type} -> family '{actual ?? "<null>"}'  ({note})");
            }
            else
            {
                failed++;
                Log.Error(
                    $"FAIL  {type} -> family '{actual ?? "<null>"}', " +
                    $"expected '{expected ?? "<null>"}'  ({note})");
            }
        }

        // The model table has the same null rules as the family table: a null expected value means
        // the type must not resolve to any model.
        foreach (var (type, expected, note) in ModelCases)
        {
            var actual = GlassModel.ToModel(type);
            if (actual == expected)
            {
                passed++;
                Log.Info($"PASS  {type} -> model '{actual ?? "<null>"}'  ({note})");
            }
            else
            {
                failed++;
                Log.Error(
                    $"FAIL  {type} -> model '{actual ?? "<null>"}', " +
                    $"expected '{expected ?? "<null>"}'  ({note})");
            }
        }

        // The two halves must agree: a resolved model has to file back under the family
        // its own device id names.
        foreach (var (type, model, _) in
                 ModelCases.Where(c => c.Expected is not null))
        {
            // Cases with a null model are filtered out above, so model is never null here. For
            // GLASS_GINA_KERNEL, whose family is "gina", the families returned for its model must
            // contain "gina".
            var families = GlassModel.FamiliesForModel(model!);
            var ownFamily = GlassTypeHelper.ToFamily(type);

            // A null own family counts as a failure even if families is empty, since a type with a
            // model must also have a family.
            if (ownFamily is not null && families.Contains(ownFamily))
            {
                passed++;
                Log.Info(
                    $"PASS  '{model}' <- families [{string.Join(", ", families)}]");
            }
            else
            {
                failed++;
                Log.Error(
                    $"FAIL  '{model}' resolves to families [{string.Join(", ", families)}], " +
                    $"which does not include '{ownFamily ?? "<null>"}'");
            }
        }

        // With the tables as written, a clean run counts 19 comparison, 12 family, 16 model and 13
        // agreement checks, reporting 60 passed.
        Log.Info($"Self-test: {passed} passed, {failed} failed.");
        return failed == 0 ? ExitCode.SelfTestPassed : ExitCode.UnexpectedError;
    }

    /// <summary>
    /// Bundle is a file name, so it may carry a trailing "_date" part and a ".bin" extension that
    /// Device does not have.
    /// </summary>
    private readonly record struct Case(string Device, string Bundle, FirmwareVersion.Comparison Expected, string Note);

    private readonly record struct FamilyCase(GlassType Type, string? Expected, string Note);

    private readonly record struct ModelCase(GlassType Type, string? Expected, string Note);

    /// <summary>
    /// Each entry pairs a glass type with the family name expected once its state suffixes are
    /// removed, such as "_KERNEL_IMU", "_UBOOT_ROM", "_A_ZONE" or "_RESERVE_1", while family tokens
    /// such as "air_honor" are kept.
    /// </summary>
    private static readonly FamilyCase[] FamilyCases =
    {
        new(GlassType.GLASS_NONE, null,                  "no device -> null"),
        new(GlassType.GLASS_GINA, "gina",                "bare family"),
        new(GlassType.GLASS_GINA_KERNEL, "gina",         "kernel suffix stripped"),
        new(GlassType.GLASS_GINA_KERNEL_IMU, "gina",     "two-token suffix stripped"),
        new(GlassType.GLASS_GINA_UBOOT_ROM, "gina",      "bootloader suffix stripped"),
        new(GlassType.GLASS_AIR_HONOR_IMU, "air_honor",  "multi-token family kept"),
        new(GlassType.GLASS_AIR_P55E_APP, "air_p55e",    "model-code family kept"),
        new(GlassType.GLASS_AIR, "air",                  "single-token family"),
        new(GlassType.GLASS_AIR_APP_IMU, "air",          "stacked state tokens stripped"),
        new(GlassType.GLASS_ELLA_A_ZONE, "ella",         "zone suffix stripped"),
        new(GlassType.GLASS_ELLA_RESERVE_1, "ella",      "reserve index stripped"),
        new(GlassType.ADAPTOR_CORE_PRO_BOOT, "adaptor_core_pro", "un-prefixed family"),
    };

    /// <summary>
    /// The entries for types with a null model, such as GLASS_VIDDA_KERNEL and ADAPTOR_CORE_PRO,
    /// check that an unmapped family or a non-glasses device gives no model rather than a guess.
    /// </summary>
    private static readonly ModelCase[] ModelCases =
    {
        new(GlassType.GLASS_NONE, null,                "no device -> null"),
        new(GlassType.GLASS_GINA_KERNEL, "One Pro",    "gina -> One Pro"),
        new(GlassType.GLASS_GINA, "One Pro",           "bare gina -> One Pro"),
        new(GlassType.GLASS_GINA_KERNEL_IMU, "One Pro","unmapped sub-state still resolves"),
        new(GlassType.GLASS_GINA_UBOOT, "One Pro",     "bootloader state still identifies"),
        new(GlassType.GLASS_GF_KERNEL, "One",          "gf -> One"),
        new(GlassType.GLASS_GS_KERNEL, "1S",           "gs -> 1S"),
        new(GlassType.GLASS_FLORA_KERNEL, "Ultra",     "flora -> Ultra"),
        new(GlassType.GLASS_HYLLA_KERNEL, "Aura",      "hylla -> Aura"),
        new(GlassType.GLASS_GLORY_KERNEL, "ROG XREAL R1","glory -> ROG XREAL R1"),
        new(GlassType.GLASS_ELLA_A_ZONE, "Light",      "ella -> Light"),
        new(GlassType.GLASS_AIR_APP, "Air",            "air -> Air"),
        new(GlassType.GLASS_AIR_P55_APP, "Air 2",      "air_p55 -> Air 2"),
        new(GlassType.GLASS_AIR_P55E_APP, "Air 2 Pro", "air_p55e -> Air 2 Pro"),
        new(GlassType.GLASS_VIDDA_KERNEL, null,        "unmapped family -> null"),
        new(GlassType.ADAPTOR_CORE_PRO, null,          "not a pair of glasses -> null"),
    };

    private static readonly Case[]
        Cases =
        {
            // ---- The gate itself (any platform's version strings) -------------------
            new("12.1.00.511", "12.1.00.512_20250612.bin", FirmwareVersion.Comparison.Upgrade,
                "MCU older -> upgrade"),
            new("12.1.00.512", "12.1.00.512_20250612.bin", FirmwareVersion.Comparison.Same,
                "MCU equal -> refuse"),
            new("12.1.00.513", "12.1.00.512_20250612.bin", FirmwareVersion.Comparison.Downgrade,
                "MCU newer -> refuse"),
            new("12.1.00.512", "12.1.01.000_20250612.bin", FirmwareVersion.Comparison.Upgrade,
                "MCU minor bump -> upgrade"),

            new("1147", "1148.bin", FirmwareVersion.Comparison.Upgrade,
                "DP older -> upgrade"),
            new("1148", "1148.bin", FirmwareVersion.Comparison.Same,
                "DP equal -> refuse"),
            new("1149", "1148.bin", FirmwareVersion.Comparison.Downgrade,
                "DP newer -> refuse"),

            new("09.A.00.000", "09.A.00.001_20230615.bin", FirmwareVersion.Comparison.Upgrade,
                "DSP older -> upgrade"),
            new("09.A.00.001", "09.A.00.001_20230615.bin", FirmwareVersion.Comparison.Same,
                "DSP equal -> refuse"),
            new("09.A.00.002", "09.A.00.001_20230615.bin", FirmwareVersion.Comparison.Downgrade,
                "DSP newer -> refuse"),
            new("09.9.00.001", "09.A.00.001_20230615.bin", FirmwareVersion.Comparison.Upgrade,
                "DSP hex 9<A -> upgrade"),

            new("09.A.00.01", "09.A.00.001_20230615.bin", FirmwareVersion.Comparison.Same,
                "DSP zero-pad equal -> refuse"),
            new("1.2", "1.2.0.bin", FirmwareVersion.Comparison.Same,
                "short vs zero-extended -> equal"),

            // ---- A trailing timestamp group is part of the compare key. ----------
            new("1.7.0.20250925155123", "1.7.0.20250925155123", FirmwareVersion.Comparison.Same,
                "One Pro app equal -> refuse"),
            new("1.7.0.20250925155123", "1.7.0.20250925155124", FirmwareVersion.Comparison.Upgrade,
                "One Pro app newer timestamp -> upgrade"),
            new("1.6.0.20250101000000", "1.7.0.20250925155123", FirmwareVersion.Comparison.Upgrade,
                "One Pro app minor bump -> upgrade"),
            new("1.8.0.20250101000000", "1.7.0.20250925155123", FirmwareVersion.Comparison.Downgrade,
                "One Pro app older major.minor -> refuse"),

            new("", "1148.bin", FirmwareVersion.Comparison.Unknown,
                "empty device -> unknown"),
            new("v?x", "1148.bin", FirmwareVersion.Comparison.Unknown,
                "unparseable device -> unknown"),
        };
}
