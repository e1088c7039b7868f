/*
 * Tests shortcut reading and the app listing, with the user folders moved into a per-test
 * temporary home. The constructor and Dispose run around each test: they redirect the user folders
 * and make sure the common Start Menu folder exists. WriteLnk builds binary shortcuts by hand and
 * WriteStoreApps writes a store app list. AppService combines both sources, and the tests check
 * which entries it keeps and in what order.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using IWshRuntimeLibrary;
using NativeCode;
using Xunit;

public class AppServiceTests : IDisposable
{
    private const string StartMenu = "Microsoft/Windows/Start Menu/Programs";
    private const string CommonTop = "/usr/share/Microsoft";
    /// <summary>
    /// A fresh folder name per instance keeps tests from sharing files.
    /// </summary>
    private readonly string _home = Path.Combine(Path.GetTempPath(), "AppServiceTests" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Field initializers run before the constructor creates the common folder. This therefore
    /// records whether the folder existed beforehand, and Dispose removes it only if it did not.
    /// </summary>
    private readonly bool _commonExisted = Directory.Exists(CommonTop);

    // Mono takes the user folders from XDG_CONFIG_HOME and XDG_DATA_HOME; the common Start Menu
    // folder (below /usr/share) only has to exist.
    public AppServiceTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_home, "share"));
        Directory.CreateDirectory(Path.Combine(_home, "config", StartMenu));
        Directory.CreateDirectory(Path.Combine(_home, "share", "ManagedShell"));
        Directory.CreateDirectory(Path.Combine("/usr/share", StartMenu));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Directory.Delete(_home, true);
        if (!_commonExisted)
        {
            Directory.Delete(CommonTop, true);
        }
    }

    // A Shell Link file: header, an empty ID list, LinkInfo with the local base path when a target
    // is given, then the name string and the arguments when given (Unicode string data).
    private string WriteLnk(string name, string target, string arguments = null)
    {
        var path = Path.Combine(_home, "config", StartMenu, name + ".lnk");
        using var w = new BinaryWriter(File.Create(path));
        w.Write(0x4C);
        w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        // The flag word gains one bit when a target is given and another when arguments are, so
        // only sections that are present are announced.
        w.Write(0x01 | 0x04 | 0x80 | (target != null ? 0x02 : 0) | (arguments != null ? 0x20 : 0));
        // The size (4 bytes), GUID (16) and flags (4) make 0x18 bytes, so this pads the header to
        // its 0x4C total.
        w.Write(new byte[0x4C - 0x18]);
        w.Write((ushort)2);
        w.Write((ushort)0);
        if (target != null)
        {
            var basePath = Encoding.Default.GetBytes(target + "\0");
            // The size is 0x1C for the first seven integers, 0x11 for the last four plus the zero
            // byte, then the base path and its closing zero byte. For /opt/tool/run.sh the path
            // takes 17 bytes, giving 28 + 17 + 17 + 1 = 63.
            w.Write(0x1C + 0x11 + basePath.Length + 1);
            foreach (var field in new[] { 0x1C, 1, 0x1C, 0x1C + 0x11, 0, 0x1C + 0x11 + basePath.Length, 0x11, 3, 0, 0x10 })
            {
                w.Write(field);
            }
            w.Write((byte)0);
            w.Write(basePath);
            w.Write((byte)0);
        }
        // Lengths count UTF-16 characters, not bytes. The description is written every time, the
        // arguments only when given.
        foreach (var text in new[] { "description", arguments }.Where(t => t != null))
        {
            w.Write((ushort)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
        w.Write(0);
        return path;
    }

    /// <summary>
    /// The second app has no DisplayName, so the listing must fall back to its AppUserModelId.
    /// </summary>
    private void WriteStoreApps() => File.WriteAllText(Path.Combine(_home, "share", "ManagedShell", "StoreApps.json"),
        "[{\"AppUserModelId\":\"Contoso.Notes!App\",\"DisplayName\":\"Notes\"},{\"AppUserModelId\":\"Contoso.Clock!App\"}]");

    [Fact]
    public void ShortcutReaderGivesTheLocalTargetAndArguments()
    {
        var withTarget = (WshShortcut)new WshShell().CreateShortcut(WriteLnk("Tool", "/opt/tool/run.sh", "--go \"fast\""));
        Assert.Equal("/opt/tool/run.sh", withTarget.TargetPath);
        Assert.Equal("--go \"fast\"", withTarget.Arguments);

        var noTarget = (WshShortcut)new WshShell().CreateShortcut(WriteLnk("Empty", null));
        // A shortcut without a target section reads as empty strings, not null.
        Assert.Equal("", noTarget.TargetPath);
        Assert.Equal("", noTarget.Arguments);
    }

    [Fact]
    public void InactiveServiceListsNothing()
    {
        // The target exists and a store list is present, yet an inactive service returns nothing.
        WriteLnk("Tool", typeof(AppServiceTests).Assembly.Location);
        WriteStoreApps();
        Assert.Empty(new AppService(false).GetAppShortcuts());
    }

    [Fact]
    public void ActiveServiceListsShortcutsThenStoreApps()
    {
        var target = typeof(AppServiceTests).Assembly.Location;
        WriteLnk("Tool", target, "--go");
        WriteLnk("Gone", "/opt/missing/app.exe");
        WriteLnk("Empty", null);
        WriteStoreApps();

        var shortcuts = new AppService(true).GetAppShortcuts();
        var names = shortcuts.Select(s => s.Name).ToList();
        // Store apps come last, in file order. The one without a display name is named and
        // launched by its id.
        Assert.Equal(new[] { "Notes", "Contoso.Clock!App" }, names.Skip(names.Count - 2));
        Assert.Equal("explorer.exe shell:appsFolder\\Contoso.Clock!App", shortcuts.Last().Target);
        // A shortcut with no target is left out. One whose target is missing stays, with an empty
        // icon path.
        Assert.DoesNotContain("Empty", names);
        var tool = shortcuts.Single(s => s.Name == "Tool");
        Assert.Equal((target, "--go"), (tool.Target, tool.Arguments));
        // An existing target yields an icon file on disk.
        Assert.True(File.Exists(tool.IconPath));
        Assert.Equal("", shortcuts.Single(s => s.Name == "Gone").IconPath);
    }
}
