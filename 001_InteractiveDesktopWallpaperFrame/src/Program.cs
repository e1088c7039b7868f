using System;
using System.IO;
using System.Windows.Forms;

namespace InteractiveDesktopWallpaperFramework
{
    public static class Program
    {
        /// <summary>
        /// Opens the configuration editor on the JSON file named as the first argument, else on
        /// config.json in the InteractiveWallpaper folder under the user's application data.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            string configPath = args.Length > 0 ? args[0] : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "InteractiveWallpaper", "config.json");

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ConfigurationEditor(new InteractiveWallpaper(configPath)));
        }
    }
}
