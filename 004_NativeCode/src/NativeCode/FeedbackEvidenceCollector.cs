/*
 * Gathers three kinds of evidence into files at paths the caller gives: recent System event log
 * entries, the screen layout and the signed driver list. Each writer builds its whole text in
 * memory before writing, so a failure while reading the source writes nothing. Any exception is
 * logged at Info level under the WinSystemUI logger and turned into false.
 */
using System.Diagnostics;
using System.Management;
using System.Text;
using System.Text.Json;
using log4net;

namespace NativeCode
{
    /// <summary>
    /// Writes the evidence files added to a feedback bundle. Each writer returns false, and never
    /// throws, where the platform can't give its evidence.
    /// </summary>
    public static class FeedbackEvidenceCollector
    {
        private static readonly ILog _log = LogManager.GetLogger("WinSystemUI");
        /// <summary>
        /// Entries generated more than two days before the call are not taken.
        /// </summary>
        private static readonly TimeSpan SystemEventsWindow = TimeSpan.FromDays(2);
        /// <summary>
        /// Caps the event extract at 500 lines, even when more entries fall inside the window.
        /// </summary>
        private const int MaxSystemEvents = 500;

        /// <summary>Recent entries of the System event log, newest last, one JSON object a line.</summary>
        public static bool TryWriteSystemEventsExtract(string path)
        {
            try
            {
                if (!EventLog.Exists("System")) return false;
                using var log = new EventLog("System");
                // An empty log gives false and no file. If the newest entry is already older than
                // the window, the loop ends at once, and an empty file is written with true
                // returned.
                if (log.Entries.Count == 0) return false;
                var since = DateTime.Now - SystemEventsWindow;
                var lines = new List<string>();
                // Walks back from the last entry and stops at the first entry older than the
                // window, or once 500 lines are kept.
                for (int i = log.Entries.Count - 1; i >= 0 && lines.Count < MaxSystemEvents; i--)
                {
                    var e = log.Entries[i];
                    if (e.TimeGenerated < since) break;
                    // eventId keeps only the low 16 bits of InstanceId: an InstanceId of
                    // 0x40001B9C gives 0x1B9C, which is 7068.
                    lines.Add(JsonSerializer.Serialize(new
                    {
                        time = e.TimeGenerated.ToString("o"),
                        level = e.EntryType.ToString(),
                        source = e.Source,
                        eventId = e.InstanceId & 0xFFFF,
                        message = e.Message
                    }));
                }
                // Lines were gathered newest first; reversing them puts the oldest first in the
                // file.
                lines.Reverse();
                File.WriteAllLines(path, lines, new UTF8Encoding(false));
                return true;
            }
            catch (Exception ex)
            {
                _log.Info($"System events not collected: {ex.Message}");
                return false;
            }
        }

        /// <summary>The screens' layout as text: one line a screen with its bounds and work area.</summary>
        public static bool TryWriteDisplayTopology(string path)
        {
            try
            {
                var screens = System.Windows.Forms.Screen.AllScreens;
                // No screens gives false and writes no file.
                if (screens.Length == 0) return false;
                var text = new StringBuilder();
                text.AppendLine($"screens: {screens.Length}");
                foreach (var s in screens)
                {
                    // Each line gives origin then size, for example: primary=False bounds=-1920,0
                    // 1920x1080 for a screen left of the primary.
                    text.AppendLine($"{s.DeviceName} primary={s.Primary} bounds={s.Bounds.X},{s.Bounds.Y} {s.Bounds.Width}x{s.Bounds.Height} " +
                                    $"workArea={s.WorkingArea.X},{s.WorkingArea.Y} {s.WorkingArea.Width}x{s.WorkingArea.Height} bpp={s.BitsPerPixel}");
                }
                File.WriteAllText(path, text.ToString());
                return true;
            }
            catch (Exception ex)
            {
                _log.Info($"Display topology not collected: {ex.Message}");
                return false;
            }
        }

        /// <summary>The installed signed drivers, one JSON object a line.</summary>
        public static bool TryWriteInstalledDrivers(string path)
        {
            try
            {
                var lines = new List<string>();
                // Only six properties of WMI's Win32_PnPSignedDriver class are asked for, and the
                // searcher is disposed before the file is written.
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT DeviceName, DeviceClass, DriverVersion, DriverDate, Manufacturer, InfName FROM Win32_PnPSignedDriver"))
                {
                    foreach (ManagementObject d in searcher.Get())
                    {
                        // A property that WMI leaves null stays null in the JSON through the ?.
                        // operator.
                        lines.Add(JsonSerializer.Serialize(new
                        {
                            device = d["DeviceName"]?.ToString(),
                            deviceClass = d["DeviceClass"]?.ToString(),
                            version = d["DriverVersion"]?.ToString(),
                            date = d["DriverDate"]?.ToString(),
                            manufacturer = d["Manufacturer"]?.ToString(),
                            inf = d["InfName"]?.ToString()
                        }));
                    }
                }
                // Unlike the event extract, an empty query result still writes an empty file and
                // returns true.
                File.WriteAllLines(path, lines, new UTF8Encoding(false));
                return true;
            }
            catch (Exception ex)
            {
                _log.Info($"Installed drivers not collected: {ex.Message}");
                return false;
            }
        }
    }
}
