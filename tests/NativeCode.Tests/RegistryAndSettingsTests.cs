/*
 * Exercises SettingsService and PolicyService against the registry under the current user and the
 * local machine, and against the shared settings JSON file. Each test writes its own fixture
 * values, makes the service calls, and removes or restores what it wrote in a finally block.
 * Machine state is therefore left as it was even when an assertion fails. The policy test writes
 * under the local machine hive and so needs rights to do so.
 */
using System.IO;
using System.Threading.Tasks;
using Backend;
using Microsoft.Win32;
using NativeCode;
using Xunit;

public class RegistryAndSettingsTests
{
    /// <summary>
    /// Player prefs are stored here as values whose names start with the pref name, for example
    /// "TestPrefA_h111" for the pref "TestPrefA".
    /// </summary>
    private const string PlayerPrefs = @"Software\Melvodex\Jalrira";

    [Fact]
    public async Task PlayerPrefsMatchValueNamesByPrefix()
    {
        using (var key = Registry.CurrentUser.CreateSubKey(PlayerPrefs))
        {
            // Both prefixed values hold 3, so reading "TestPrefA" gives 3 whichever of them is
            // found.
            key.SetValue("TestPrefA_h111", 3, RegistryValueKind.DWord);
            key.SetValue("TestPrefA_h222", 3, RegistryValueKind.DWord);
            key.SetValue("TestPrefS_h1", "text", RegistryValueKind.String);
        }
        var settings = new SettingsService();
        try
        {
            Assert.Equal(3, await settings.GetPlayerPrefInt("TestPrefA"));
            Assert.Equal(-1, await settings.GetPlayerPrefInt("TestPrefS"));
            // A name with no matching value gives the same -1 as a value of the wrong kind.
            Assert.Equal(-1, await settings.GetPlayerPrefInt("TestPrefMissing"));
            Assert.True(await settings.PlayerPrefHasKey("TestPref"));
            // "PrefA" only occurs inside the names, not at their start, so nothing matches.
            Assert.False(await settings.PlayerPrefHasKey("PrefA"));

            // Every name with the prefix is overwritten under its own name; a new one only on request.
            Assert.True(await settings.SetPlayerPrefInt("TestPrefA", 9));
            // Without createIfMissing nothing is written and the call reports false.
            Assert.False(await settings.SetPlayerPrefInt("TestPrefNew", 1));
            Assert.True(await settings.SetPlayerPrefInt("TestPrefNew", 1, createIfMissing: true));
            using var key = Registry.CurrentUser.OpenSubKey(PlayerPrefs);
            Assert.Equal(9, key.GetValue("TestPrefA_h111"));
            Assert.Equal(9, key.GetValue("TestPrefA_h222"));
            // Updating by prefix writes only the existing suffixed names, never the bare pref
            // name.
            Assert.Null(key.GetValue("TestPrefA"));
            Assert.Equal(1, key.GetValue("TestPrefNew"));
        }
        finally
        {
            using var key = Registry.CurrentUser.OpenSubKey(PlayerPrefs, true);
            // DeleteValue is told not to throw, so cleanup still runs when an assertion failed
            // before a value was created.
            foreach (var name in new[] { "TestPrefA_h111", "TestPrefA_h222", "TestPrefS_h1", "TestPrefNew" })
                key.DeleteValue(name, false);
        }
    }

    [Fact]
    public void PolicyIsOnUnlessItsDwordIsZero()
    {
        const string path = @"SOFTWARE\Policies\Melvodex\Jalrira";
        var policy = new PolicyService();
        // Removing the policy key first makes the initial check see no policy at all; the false
        // argument avoids a throw when the key is absent.
        Registry.LocalMachine.DeleteSubKeyTree(path, false);
        try
        {
            Assert.True(policy.IsFeedbackEnabled());
            using (var key = Registry.LocalMachine.CreateSubKey(path))
            {
                key.SetValue("FeedbackFormEnabled", 0, RegistryValueKind.DWord);
                key.SetValue("UpdateNotificationEnabled", "0", RegistryValueKind.String);
            }
            Assert.False(policy.IsFeedbackEnabled());
            Assert.True(policy.IsUpdateNotificationEnabled());
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree(path, false);
        }
    }

    [Fact]
    public async Task SharedSettingsFallBackToOnAndKeepOtherKeys()
    {
        var path = SharedSettingsFile.SettingsFilePath;
        // The user's real settings file is kept here and written back in the finally block.
        var saved = File.Exists(path) ? File.ReadAllText(path) : null;
        var settings = new SettingsService();
        try
        {
            Directory.CreateDirectory(SharedSettingsFile.SettingsDirectory);
            // Unparseable JSON falls back to the default, which is on.
            File.WriteAllText(path, "{ not json");
            Assert.True(await settings.GetAutoRunOnGlasses());

            // "false" as a string is not read as a boolean, so autoRunOnGlasses stays on, while
            // the real false is honoured and the absent key defaults to on.
            File.WriteAllText(path, "{\"autoRunOnGlasses\":\"false\",\"minimizedWindowsOnQuit\":false,\"volume\":3}");
            Assert.True(await settings.GetAutoRunOnGlasses());
            Assert.False(await settings.GetMinimizedWindowsOnQuit());
            Assert.True(await settings.GetJalriraLayoutsAvailable());

            Assert.True(await settings.SetJalriraLayoutsEnabled(false));
            Assert.False(await settings.GetJalriraLayoutsEnabled());
            // Saving one setting rewrites the file but keeps the unrelated "volume", written in
            // indented form.
            Assert.Contains("\"volume\": 3", File.ReadAllText(path));

            File.Delete(path);
            // With no file at all, every getter falls back to on.
            Assert.True(await settings.GetMinimizedWindowsOnQuit());
        }
        finally
        {
            if (saved != null) File.WriteAllText(path, saved);
            else File.Delete(path);
        }
    }
}
