using System.Text.RegularExpressions;

namespace GlassesUpdater.Native;

/// <summary>
/// Reads a <see cref="GlassType"/> name: the family is the name without GLASS_ and without the
/// trailing state tokens (IMU, VSYNC, ROM, BOOT, APP, UBOOT, KERNEL, zones, reserve indexes).
/// </summary>
public static class GlassTypeHelper
{
    private static readonly Regex Name = new(
        @"^(?:GLASS_)?(?<family>.+?)(?<states>(?:_(?:KERNEL|IMU|VSYNC|UBOOT|ROM|BOOT|APP|[AB]_ZONE|RESERVE_?\d+))*)$");

    /// <summary>The family codename in lower case, e.g. "gina"; null for no device or an unnamed value.</summary>
    public static string? ToFamily(GlassType type)
    {
        if (type == GlassType.GLASS_NONE || !Enum.IsDefined(type)) return null;
        return Name.Match(type.ToString()).Groups["family"].Value.ToLowerInvariant();
    }

    /// <summary>True in the bootloader states: UBOOT, UBOOT_ROM, BOOT and ROM.</summary>
    public static bool IsBootloader(GlassType type)
    {
        if (type == GlassType.GLASS_NONE || !Enum.IsDefined(type)) return false;
        var states = Name.Match(type.ToString()).Groups["states"].Value.Split('_');
        return states.Any(s => s is "UBOOT" or "BOOT" or "ROM");
    }
}
