using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace InteractiveDesktopWallpaperFramework
{
    /// <summary>
    /// The wallpaper whose settings the ConfigurationEditor edits. Its configuration is one JSON
    /// object kept in a file; a file that does not exist yet reads as an empty object, so the
    /// editor keeps its defaults until the first save writes the file.
    /// </summary>
    public class InteractiveWallpaper
    {
        private readonly string configPath;
        private JObject configuration = new JObject();

        public InteractiveWallpaper(string configPath)
        {
            this.configPath = Path.GetFullPath(configPath);
        }

        /// <summary>
        /// Reads the configuration file and returns it as a dynamic JSON object whose settings are
        /// read by key; a key that is absent reads as null.
        /// </summary>
        public dynamic GetCurrentConfiguration()
        {
            configuration = ReadConfiguration();
            return configuration;
        }

        /// <summary>
        /// Stores one setting and writes the whole configuration back to the file.
        /// </summary>
        public Task UpdateConfigurationValue(string key, object value)
        {
            configuration[key] = JToken.FromObject(value);
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));
            File.WriteAllText(configPath, configuration.ToString(Formatting.Indented));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads the file again, so an edit made to it outside the editor replaces what is held.
        /// </summary>
        public Task ReloadConfiguration()
        {
            configuration = ReadConfiguration();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The wallpaper here draws no web view, so there are no developer tools to open.
        /// </summary>
        public void OpenDevTools()
        {
            throw new NotSupportedException("this wallpaper has no web view, so there are no dev tools");
        }

        private JObject ReadConfiguration()
        {
            return File.Exists(configPath) ? JObject.Parse(File.ReadAllText(configPath)) : new JObject();
        }
    }
}
