// Stand-in for ManagedShell's store-app catalogue (the ManagedShell package is not served here).
// Instead of asking Windows for the installed store apps, FetchApps reads them from a JSON file,
// %LocalAppData%\ManagedShell\StoreApps.json (~/.local/share/ManagedShell/StoreApps.json under
// Mono): an array of { "AppUserModelId", "DisplayName", "LargeIconPath" }. No file, no apps.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ManagedShell.UWPInterop
{
    public static class StoreAppHelper
    {
        public static readonly StoreAppList AppList = new StoreAppList();
    }

    public class StoreAppList : List<StoreApp>
    {
        public void FetchApps()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ManagedShell", "StoreApps.json");
            Clear();
            if (File.Exists(path))
            {
                AddRange(JsonConvert.DeserializeObject<List<StoreApp>>(File.ReadAllText(path)) ?? new List<StoreApp>());
            }
        }
    }

    public class StoreApp
    {
        public string AppUserModelId;
        public string DisplayName;
        public string LargeIconPath;
    }
}
