using log4net;
using Microsoft.Win32;

namespace NativeCode;

/// <summary>
/// Reads MDM (Mobile Device Management) policies from the Windows registry.
/// Policies are read from HKLM\SOFTWARE\Policies\Melvodex\Jalrira.
/// All policy reads default to enabled when the value is absent.
/// </summary>
[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
[System.Runtime.InteropServices.ComVisible(true)]
public class PolicyService : NativeServices.IPolicyService
{
    /// <summary>
    /// Shares the window's logger so policy read errors appear alongside the page's own log lines.
    /// </summary>
    private static readonly ILog _log = LogManager.GetLogger("WinSystemUI");

    /// <summary>
    /// Read under HKLM, so only machine-wide policy applies; a per-user copy under HKCU is not
    /// consulted.
    /// </summary>
    private const string PolicyRegistryPath = @"SOFTWARE\Policies\Melvodex\Jalrira";

    public bool IsFeedbackEnabled()
    {
        return IsPolicyEnabled("FeedbackFormEnabled");
    }

    public bool IsUpdateNotificationEnabled()
    {
        return IsPolicyEnabled("UpdateNotificationEnabled");
    }

    /// <summary>
    /// Fails open. A missing key, a missing value, a non-DWORD value or any read error all count as
    /// enabled. Only a DWORD equal to 0 disables the feature.
    /// </summary>
    private bool IsPolicyEnabled(string policyName)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(PolicyRegistryPath);
            if (key == null)
                return true; // No policies set → default enabled

            var value = key.GetValue(policyName);
            if (value == null)
                return true; // Policy not set → default enabled

            // DWORD policy value (0 = disabled, otherwise enabled)
            if (value is int intValue)
                return intValue != 0;

            // Values of other kinds, such as REG_SZ "0", are not interpreted and leave the feature
            // enabled.
            return true;
        }
        catch (Exception ex)
        {
            _log.Error($"Error reading policy '{policyName}'", ex);
            // Returning true keeps the feature available when the registry cannot be read,
            // matching the default for unset policies.
            return true; // On error, default to enabled
        }
    }
}
