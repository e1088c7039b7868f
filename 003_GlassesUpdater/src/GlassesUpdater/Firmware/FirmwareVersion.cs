using System.Text.RegularExpressions;

namespace GlassesUpdater.Firmware;

/// <summary>
/// Compares an on-device version string with a bundle firmware file name. The bundle side drops
/// ".bin" and a trailing "_YYYYMMDD" build date. Both sides are dot-separated groups compared
/// group by group as hexadecimal numbers of any length; missing trailing groups count as 0.
/// </summary>
public static class FirmwareVersion
{
    /// <summary>What flashing the bundle would be, seen from the device.</summary>
    public enum Comparison { Upgrade, Same, Downgrade, Unknown }

    private static readonly Regex BuildDate = new(@"_\d{8}$");

    public static Comparison Compare(string device, string bundleFile)
    {
        var bundle = bundleFile ?? "";
        if (bundle.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
            bundle = bundle[..^4];
        bundle = BuildDate.Replace(bundle, "");

        var d = Groups(device);
        var b = Groups(bundle);
        if (d is null || b is null) return Comparison.Unknown;

        for (int i = 0; i < Math.Max(d.Length, b.Length); i++)
        {
            int c = CompareGroup(i < d.Length ? d[i] : "", i < b.Length ? b[i] : "");
            if (c != 0) return c < 0 ? Comparison.Upgrade : Comparison.Downgrade;
        }
        return Comparison.Same;
    }

    public static bool IsStrictUpgrade(string device, string bundleFile)
        => Compare(device, bundleFile) == Comparison.Upgrade;

    /// <summary>The groups without leading zeros, upper case; null when empty or not hex.</summary>
    private static string[]? Groups(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return null;
        var groups = version.Trim().Split('.');
        for (int i = 0; i < groups.Length; i++)
        {
            if (groups[i].Length == 0 || !groups[i].All(Uri.IsHexDigit)) return null;
            groups[i] = groups[i].TrimStart('0').ToUpperInvariant();
        }
        return groups;
    }

    /// <summary>Compares two hex numbers without leading zeros: the longer one is larger.</summary>
    private static int CompareGroup(string a, string b)
        => a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
}
