/*
 * Builds the list of launchable apps for a COM caller: Start Menu .lnk shortcuts from the per-user
 * and all-users Programs folders, plus Store apps, each turned into an AppShortcut with a name,
 * target, arguments and icon path. Shortcut icons are pulled from the target executable and cached
 * as PNG files in an Icons folder under the storage folder, keyed by shortcut name. The
 * constructor's isActive flag gates GetAppShortcuts, which SaveShortcutsToStorage bypasses
 * temporarily to write the full list as JSON into the same storage folder. Launch starts whatever
 * target string an entry carries, including the explorer.exe form produced for Store apps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using log4net;
using ManagedShell.UWPInterop;
using Newtonsoft.Json;
using NativeServices;
using Backend;

namespace NativeCode;

[ClassInterface(ClassInterfaceType.AutoDual)]
[ComVisible(true)]
public class AppService : IAppService
{
    private static readonly ILog _log = LogManager.GetLogger("WinSystemUI");

    /// <summary>
    /// Static but assigned in every constructor, so the most recently built AppService decides
    /// which client all instances share.
    /// </summary>
    private static CommunicationService _client;
    private const string SERVICE_PIPE = "JalriraCommandPipe";
    /// <summary>
    /// When false, GetAppShortcuts returns an empty array without touching the file system.
    /// </summary>
    private bool _isActive;

    public AppService(bool isActive)
    {
        _client = new CommunicationService(SERVICE_PIPE);
        _isActive = isActive;
    }

    public void Launch(string targetPath)
    {
        _log.Info("Launching: " + targetPath);
        string fileName;
        var arguments = "";
        // Only targets with this exact prefix are split, at the first space: "explorer.exe
        // shell:appsFolder\X" gives file name "explorer.exe" and arguments "shell:appsFolder\X",
        // the form GetStoreAppsAndIcons builds. Any other string, spaces included, is passed whole
        // as the file name.
        if (targetPath.StartsWith("explorer.exe "))
        {
            var split = targetPath.Split(new[] { ' ' }, 2);
            fileName = split[0];
            arguments = split[1];
        }
        else
        {
            fileName = targetPath;
        }

        var process = new Process
        {
            StartInfo = { FileName = fileName, Arguments = arguments, UseShellExecute = true }
        };
        process.Start();
    }

    public IAppShortcut[] GetAppShortcuts()
    {
        _log.Info("Getting app shortcuts");
        if (!_isActive)
        {
            _log.Info("AppService is not active");
            return Array.Empty<IAppShortcut>();
        }

        var storageFolder = GetStorageFolder();
        var list = GetAllShortcutsPaths().Select(path =>
        {
            string target = "";
            string name = "";
            string iconPath = "";
            string arguments = "";
            try
            {
                // A shortcut with no target is dropped from the list; an exception instead still
                // yields an entry carrying whatever values were set before it.
                if (!GetLnkTargetPath(path, out target, out name, out arguments))
                {
                    _log.Warn("Failed to get target path for shortcut: " + target);
                    return null;
                }
                iconPath = ExtractIconFile(name, target, storageFolder);
            }
            catch (Exception ex)
            {
                _log.Error("Error processing shortcut ", ex);
            }
            return new AppShortcut
            {
                Name = name,
                Target = target,
                IconPath = iconPath,
                Arguments = arguments
            };
        }).Where(shortcut => shortcut != null).ToList();

        // Store apps come after the .lnk shortcuts, so desktop entries keep the lower indices.
        list.AddRange(GetStoreAppsAndIcons());

        var index = 0;
        // Copies the List<AppShortcut> into an IAppShortcut[], the element type the COM interface
        // returns.
        var array = new IAppShortcut[list.Count];
        foreach (var shortcut in list)
        {
            array[index] = shortcut;
            index++;
        }

        return array;
    }

    private static List<AppShortcut> GetStoreAppsAndIcons()
    {
        _log.Info("Getting store apps and icons");
        
        var storeDataFolder = GetStorageFolder();
        var appShortcuts = new List<AppShortcut>();
        // Load store apps
        StoreAppHelper.AppList.FetchApps();
        var appList = StoreAppHelper.AppList.ToList();

        var iconsFolder = Path.Combine(storeDataFolder, "Icons");

        if (!Directory.Exists(iconsFolder))
        {
            _log.Info("Creating icons directory: " + iconsFolder);
            Directory.CreateDirectory(iconsFolder);
        }

        foreach (var app in appList)
        {
            try
            {
                var target = $"explorer.exe shell:appsFolder\\{app.AppUserModelId}";

                var shortcut = new AppShortcut
                {
                    Name = app.DisplayName,
                    Target = target,
                    IconPath = app.LargeIconPath,
                    Arguments = ""
                };

                // An app without a display name is listed under its AppUserModelId so the entry
                // still has a visible name.
                if (string.IsNullOrEmpty(app.DisplayName))
                {
                    shortcut.Name = app.AppUserModelId;
                }
                appShortcuts.Add(shortcut);
            }
            catch (Exception ex)
            {
                _log.Error("Error processing store app: " + app.DisplayName, ex);
            }
        }

        _log.Info("Returning store apps and icons");
        return appShortcuts;
    }


    public string ExtractIconFile(string shortcutName, string shortcutTarget, string storageFolder)
    {
        // Targets that are not existing files, such as folders or URLs, get no icon and an empty
        // path.
        if (!File.Exists(shortcutTarget))
        {
            return string.Empty;
        }

        var iconsFolder = Path.Combine(storageFolder, "Icons");

        if (!Directory.Exists(iconsFolder))
        {
            _log.Info("Creating icons directory: " + iconsFolder);
            Directory.CreateDirectory(iconsFolder);
        }

        // The icon file is named after the shortcut, e.g. "Paint" becomes Icons\Paint.png;
        // ChangeExtension swaps only the last dotted part, so "Tool 1.2" becomes "Tool 1.png".
        var newPath = Path.ChangeExtension(Path.Combine(iconsFolder, shortcutName), ".png");

        // An existing PNG is reused as is, so shortcuts sharing a name share one icon and a
        // changed target does not refresh it.
        if (File.Exists(newPath))
        {
            return newPath;
        }

        using var icon = Icon.ExtractAssociatedIcon(shortcutTarget);
        if (icon is null)
        {
            return string.Empty;
        }

        using Bitmap bitmap = icon.ToBitmap();

        _log.Info("Saving icon to: " + newPath);
        bitmap.Save(newPath, System.Drawing.Imaging.ImageFormat.Png);
        return newPath;
    }

    public static string GetStorageFolder()
    {
        // LocalApplicationData ends in AppData\Local, so stepping up with ".." and into LocalLow
        // puts the folder at AppData\LocalLow\Melvodex\temp; it is created on first use.
        var cactusFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"..","LocalLow","Melvodex","temp"
        );
        
        if (!Directory.Exists(cactusFolder))
        {
            Directory.CreateDirectory(cactusFolder);
        }

        return cactusFolder;
    }

    private static List<string> GetAllShortcutsPaths()
    {
        // Searches every subfolder of the user's Programs folder and then the all-users one; the
        // same shortcut in both appears twice.
        var list = Directory.GetFiles(ProgramsFolder(Environment.SpecialFolder.Programs, Environment.SpecialFolder.ApplicationData), "*.lnk",
            SearchOption.AllDirectories).ToList();
        list.AddRange(Directory.GetFiles(ProgramsFolder(Environment.SpecialFolder.CommonPrograms, Environment.SpecialFolder.CommonApplicationData), "*.lnk",
            SearchOption.AllDirectories));
        return list;
    }

    /// <summary>
    /// Where the platform names no such folder (Mono gives ""), the Start Menu Programs folder below
    /// the given application data folder, where Windows keeps it.
    /// </summary>
    private static string ProgramsFolder(Environment.SpecialFolder programs, Environment.SpecialFolder applicationData)
    {
        var folder = Environment.GetFolderPath(programs);
        return folder != "" ? folder : Path.Combine(Environment.GetFolderPath(applicationData), "Microsoft", "Windows", "Start Menu", "Programs");
    }

    private bool GetLnkTargetPath(string lnkFilePath, out string target, out string name, out string arguments)
    {
        var isValidTarget = true;
        IWshRuntimeLibrary.IWshShell wshShell = new IWshRuntimeLibrary.WshShell();
        // CreateShortcut on an existing .lnk path opens it for reading through the Windows Script
        // Host COM object; nothing is written.
        IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)wshShell.CreateShortcut(lnkFilePath);
        target = shortcut.TargetPath;
        arguments = shortcut.Arguments;

        if (string.IsNullOrEmpty(target))
        {
            isValidTarget = false;
            name = "";
        }
        else
        {
            // The name comes from the .lnk file name, not its target, and is cleaned because
            // ExtractIconFile uses it as a file name.
            name = Path.GetFileNameWithoutExtension(lnkFilePath);
            name = RemoveInvalidPathCharacters(name);
        }

        return isValidTarget;
    }

    private static string RemoveInvalidPathCharacters(string path)
    {
        // Joins both invalid sets; characters that appear in both are just removed twice, which
        // changes nothing.
        var illegalCharacters = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());

        foreach (var illegalCharacter in illegalCharacters)
        {
            path = path.Replace(illegalCharacter.ToString(), "");
        }

        return path;
    }

    private static bool ContainsIllegalCharacters(string path)
    {
        foreach (var invalidPathChar in Path.GetInvalidPathChars())
        {
            if (path.Contains(invalidPathChar))
            {
                return true;
            }
        }

        return false;
    }

    public void SaveShortcutsToStorage()
    {
        // Save shortcuts in %LocalAppData%\..\LocalLow\melvodex\temp\shortcuts.json
        var wasActive = _isActive;
        // Forces the active flag on so the saved list is complete even for an inactive instance,
        // then restores the caller's setting.
        _isActive = true;
        var shortcuts = GetAppShortcuts();
        _isActive = wasActive;
        var shortcutsPath = Path.Combine(GetStorageFolder(), "shortcuts.json");
        try
        {
            // The array's AppShortcut objects are written with their four property names as JSON
            // keys, indented.
            var shortcutsJson = JsonConvert.SerializeObject(shortcuts, Formatting.Indented);
            File.WriteAllText(shortcutsPath, shortcutsJson);
        }
        catch (Exception ex)
        {
            _log.Error("Error saving shortcuts to storage", ex);
        }
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class AppShortcut : IAppShortcut
    {
        public string Name { get; set; }
        public string Target { get; set; }
        public string IconPath { get; set; }
        public string Arguments { get; set; }
    }
}
