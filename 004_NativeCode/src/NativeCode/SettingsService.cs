/*
 * Exposes settings to the JavaScript layer through COM and stores them in two places: integer
 * preferences under a per-user registry key, matched by name prefix, and other flags through
 * Backend.SharedSettingsFile. Setters that affect a running agent persist the value first, then
 * forward it over the pipe through JalriraNativeUIService, which must already be initialized for
 * the live update. Their returned bool reports only whether persistence succeeded. Registry work
 * runs on a thread-pool task, and each registry method catches its own exceptions.
 */
using Backend;
using log4net;
using Microsoft.Win32;
using NativeServices;

namespace NativeCode;

// This is a class that will be exposed to the JavaScript layer.
// It must be public, and decorate with these attributes.
[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
[System.Runtime.InteropServices.ComVisible(true)]
public class SettingsService : NativeServices.ISettingsService
{
    private static readonly ILog _log = LogManager.GetLogger("WinSystemUI");

    /// <summary>
    /// Relative to HKEY_CURRENT_USER; none of these methods create it, so when it is absent every
    /// read and write here reports missing or failure.
    /// </summary>
    private string subKey = @"Software\Melvodex\Jalrira";

    private const string companyName = "Melvodex";
    private const string productName = "Jalrira";

    public async Task<int> GetPlayerPrefInt(string keyName)
    {
        return await Task.Run(() =>
        {
            // -1 stands for both "absent" and "error", so a stored -1 cannot be told apart from a
            // missing value.
            int keyValue = -1;
            try
            {
                // Opened writable even though this only reads, so a key that can be read but not
                // written makes this return -1.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subKey, true))
                {
                    if (key != null)
                    {
                        // Get all value names
                        string[] valueNames = key.GetValueNames();

                        foreach (var valueName in valueNames)
                        {
                            // Get each value
                            object value = key.GetValue(valueName);

                            // Prefix match: for keyName "6dof", a value named "6dofX" also
                            // matches, and with several matches the last one read wins.
                            if (valueName.StartsWith(keyName))
                            {
                                // Throws InvalidCastException when the value is not a DWORD, which
                                // the catch turns into -1.
                                keyValue = (int)value;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Info($"Exception while trying to set OnboardingComplete in PlayerPrefs: {ex.Message}");
                keyValue = -1;
            }

            return keyValue;
        });
    }

    public async Task<bool> PlayerPrefHasKey(string keyName)
    {
        return await Task.Run(() =>
        {
            bool exists = false;
            try
            {
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(subKey, true))
                {
                    if (key != null)
                    {
                        // Get all value names
                        string[] valueNames = key.GetValueNames();

                        foreach (var valueName in valueNames)
                        {
                            // Get each value
                            object value = key.GetValue(valueName);

                            // Same prefix rule as GetPlayerPrefInt; the value read above plays no
                            // part in the decision.
                            if (valueName.StartsWith(keyName))
                            {
                                exists = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Info($"Exception while trying to set {keyName} in PlayerPrefs: {ex.Message}");
                exists = false;
            }

            return exists;
        });
    }

    public async Task<bool> SetPlayerPrefInt(string keyName, int keyValue, bool createIfMissing = false)
    {
        return await Task.Run(() =>
        {
            bool success = false;

            // Update old-fashioned Jalrira PlayerPrefs
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subKey, true))
                {
                    if (key != null)
                    {
                        // Get all value names
                        string[] valueNames = key.GetValueNames();

                        foreach (var valueName in valueNames)
                        {
                            // Get each value
                            object value = key.GetValue(valueName);

                            // Every value whose name starts with keyName is overwritten, not just
                            // the first, and each is written as a DWORD.
                            if (valueName.StartsWith(keyName))
                            {
                                key.SetValue(valueName, keyValue, RegistryValueKind.DWord);
                                success = true;
                            }
                        }

                        // Key doesn't exist yet - create it if requested
                        if (!success)
                        {
                            // Creates a value named exactly keyName; this branch runs only when
                            // the subkey exists, so a missing subkey still returns false.
                            if (createIfMissing)
                            {
                                key.SetValue(keyName, keyValue, RegistryValueKind.DWord);
                                success = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Info($"Exception while trying to set {keyName} in PlayerPrefs: {ex.Message}");
                success = false;
            }

            return success;
        });
    }

    public async Task<bool> SetTrackingMode(bool enable6Dof)
    {
        // 6dof lives in HKCU PlayerPrefs. Only update if the key already exists.
        // If it's not there yet, skip the write but still send the pipe command so a running
        // Jalrira receives the toggle immediately.
        bool persisted = await SetPlayerPrefInt("6dof", enable6Dof ? 1 : 0);
        // Without createIfMissing, the write fails when no 6dof value exists yet; the pipe command
        // is still sent.
        if (!persisted)
        {
            _log.Warn("SetTrackingMode: 6dof PlayerPref not persisted (key absent — Jalrira may not have run yet)");
        }
        // Its result is ignored; the caller learns only whether the registry write succeeded.
        await JalriraNativeUIService.SendSetTrackingMode(enable6Dof);
        return persisted;
    }

    public async Task<bool> SetWindowsScaling(int value)
    {
        // Unlike 6dof, the value is created if absent, so this fails only when the subkey is
        // missing or the write throws.
        bool persisted = await SetPlayerPrefInt("WindowsScaling", value, createIfMissing: true);
        if (!persisted)
        {
            _log.Warn("SetWindowsScaling: WindowsScaling PlayerPref not persisted");
        }
        await JalriraNativeUIService.SendSetWindowsScaling(value);
        return persisted;
    }

    // ------- "Run on glasses" (shared-settings-file backed) -------
    //
    // Thin forwarders to Backend.SharedSettingsFile.

    public async Task<bool> GetAutoRunOnGlasses()
    {
        return await SharedSettingsFile.GetAutoRunOnGlasses();
    }

    public async Task<bool> SetAutoRunOnGlasses(bool enabled)
    {
        return await SharedSettingsFile.SetAutoRunOnGlasses(enabled);
    }

    public async Task<bool> GetMinimizedWindowsOnQuit()
    {
        return await SharedSettingsFile.GetMinimizedWindowsOnQuit();
    }

    public async Task<bool> SetMinimizedWindowsOnQuit(bool enabled)
    {
        return await SharedSettingsFile.SetMinimizedWindowsOnQuit(enabled);
    }

    // ------- Jalrira layouts -------

    public async Task<bool> GetJalriraLayoutsAvailable()
    {
        return await SharedSettingsFile.GetJalriraLayoutsAvailable();
    }

    public async Task<bool> GetJalriraLayoutsEnabled()
    {
        return await SharedSettingsFile.GetJalriraLayoutsEnabled();
    }

    public async Task<bool> SetJalriraLayoutsEnabled(bool enabled)
    {
        // Persisted before forwarding; the return value reflects only the file write, not delivery
        // to the agent.
        bool persisted = await SharedSettingsFile.SetJalriraLayoutsEnabled(enabled);
        await JalriraNativeUIService.SendSetJalriraLayouts(enabled);
        return persisted;
    }

    /// <summary>
    /// Send a one-shot OpenEditor command to the running Jalrira agent. No file write —
    /// the editor is a session-only affordance from Settings.
    /// </summary>
    public async Task<bool> OpenJalriraLayoutEditor()
    {
        // Nothing is stored here, so the pipe result is the whole answer.
        return await JalriraNativeUIService.SendOpenLayoutEditor();
    }
}
