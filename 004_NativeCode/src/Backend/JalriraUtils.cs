using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;
using log4net;

namespace Backend
{
    public class JalriraUtils
    {
        private static readonly ILog _log = LogManager.GetLogger("WinSystemUI");
        // Matches published app versions, e.g. "0.2.8" or "v1.4".
        private static readonly Regex _appVersionShaped = new Regex(@"^v?\d+(\.\d+)+$");

        public static string GetHostInfo()
        {
            string cpuName = string.Empty;
            ulong totalMemoryBytes = 0;
            string result = string.Empty;

            // On any WMI failure this logs the error and returns an empty string, not a partial
            // result.
            try
            {
                // Get CPU name using WMI
                using (ManagementObjectSearcher processorSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_Processor"))
                {
                    // Only the first processor's name is used, because the loop breaks after one
                    // result.
                    foreach (ManagementObject processor in processorSearcher.Get())
                    {
                        cpuName = processor["Name"].ToString();
                        break;
                    }
                }

                // Get total RAM using WMI
                using (ManagementObjectSearcher memorySearcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem"))
                {
                    foreach (ManagementObject obj in memorySearcher.Get())
                    {
                        // Only the first Win32_ComputerSystem entry is read. If no entry is
                        // returned, the total stays 0 and the text reads "0GB RAM".
                        totalMemoryBytes = Convert.ToUInt64(obj["TotalPhysicalMemory"]);
                        break;
                    }
                }


                // The divisions turn the raw value into a whole number and truncate it. For
                // example, 17179869184 / 1024 / 1024 = 16384, and 16384 / 1000 = 16, so the text
                // reads "16GB RAM".
                int totalMemoryGBInt = (int)(totalMemoryBytes / 1024 / 1024 / 1000);
                result = $"{cpuName}, {totalMemoryGBInt}GB RAM";
            }
            catch (Exception ex)
            {
                _log.Info("Error getting host info: " + ex.Message);
            }

            return result;
        }

        public static string GetVersion()
        {
            // This path is relative to the process's current directory, not to this assembly. It
            // goes three levels up and matches any executable whose name starts with "Jalrira".
            string appPath = "..\\..\\..\\Jalrira*.exe";
            string version = "Not Found";

            try
            {
                string directory = Path.GetDirectoryName(appPath);
                string filenamePattern = Path.GetFileName(appPath);

                // If several files match, only the first one returned is used.
                string[] files = Directory.GetFiles(directory, filenamePattern);
                if (files.Length > 0)
                {
                    string versionString = FileVersionInfo.GetVersionInfo(files[0]).ProductVersion?.Trim();

                    // A product version is accepted as it stands only if it matches the published
                    // shape, such as "0.2.8" or "v1.4".
                    if (!string.IsNullOrEmpty(versionString) && _appVersionShaped.IsMatch(versionString))
                    {
                        version = versionString;
                    }
                    else
                    {
                        // Otherwise the version is read out of the
                        // executable's file name (Jalrira-<version>.exe) instead.
                        version = ParseVersionFromFileName(files[0]) ?? (string.IsNullOrEmpty(versionString) ? version : versionString);
                    }
                }
                else
                {
                    _log.Warn("Could not get version info from Jalrira in: '" + Path.GetDirectoryName(appPath) + "'");
                }
            }
            catch (Exception exception)
            {
                _log.Info("Error getting version: " + exception.Message);
            }

            return version;
        }

        /// <summary>
        /// Returns the text after "Jalrira-" in the file name, for example "1.4" from
        /// "Jalrira-1.4.exe". Returns null if there is no such prefix or nothing follows it.
        /// </summary>
        private static string ParseVersionFromFileName(string path)
        {
            string fileName = Path.GetFileNameWithoutExtension(path);
            const string prefix = "Jalrira-";
            // The prefix check ignores case. The length check keeps a bare "Jalrira-" from
            // yielding an empty version.
            if (fileName != null && fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && fileName.Length > prefix.Length)
            {
                return fileName.Substring(prefix.Length);
            }
            return null;
        }
    }
}
